using System.Net.Http;

namespace LorneTra.Tests;

public sealed class ImportTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("lornetra-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task LocalPlaylistImports()
    {
        string file = Path.Combine(folder, "list.m3u");
        File.WriteAllText(file, "#EXTM3U\n#EXTINF:-1 tvg-id=\"news.uk\" group-title=\"A,B\",World News\nhttps://tv.example/news.m3u8\nclips/local.mp4\n" + new Uri(Path.Combine(folder, "media", "song.mp3")).AbsoluteUri + "\n");
        var entries = Imports.Playlist(await Imports.Read(file, CancellationToken.None), file);
        Assert.Equal(3, entries.Count);
        Assert.Equal(new MediaEntry("World News", "https://tv.example/news.m3u8", "Live TV", "A,B", "news.uk"), entries[0]);
        Assert.Equal(new MediaEntry("local.mp4", Path.Combine(folder, "clips", "local.mp4"), "Video", "", ""), entries[1]);
        Assert.Equal(Path.Combine(folder, "media", "song.mp3"), entries[2].Source);
    }

    [Fact]
    public void WebPlaylistResolvesAgainstItsAddressAndHlsIsOneStream()
    {
        Assert.Equal("https://tv.example/live/ch1.m3u8", Assert.Single(Imports.Playlist("#EXTM3U\nch1.m3u8\n", "https://tv.example/live/list.m3u")).Source);
        var hls = Assert.Single(Imports.Playlist("#EXTM3U\n#EXT-X-VERSION:3\nseg1.ts\n", "https://tv.example/master.m3u8"));
        Assert.Equal(("HLS stream", "https://tv.example/master.m3u8"), (hls.Title, hls.Source));
    }

    [Fact]
    public async Task WebImportReadsTheBodyAndRefusesADeclaredOversize()
    {
        using (var server = LocalServer.Text("#EXTM3U\n"))
            Assert.Equal("#EXTM3U\n", await Imports.Read(server.Address + "list.m3u", CancellationToken.None));
        using var large = new LocalServer(async context =>
        {
            context.Response.ContentLength64 = Imports.Limit + 1L;
            await context.Response.OutputStream.WriteAsync(new byte[16]);
            await context.Response.OutputStream.FlushAsync();
            await Task.Delay(2000);
            context.Response.Abort();
        });
        await Assert.ThrowsAsync<InvalidDataException>(() => Imports.Read(large.Address, CancellationToken.None));
    }

    [Fact]
    public async Task ImportRefusesRelativePathsAndLargeFiles()
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => Imports.Read("list.m3u", CancellationToken.None));
        string file = Path.Combine(folder, "huge.m3u");
        using (var stream = File.Create(file)) stream.SetLength(Imports.Limit + 1L);
        await Assert.ThrowsAsync<InvalidDataException>(() => Imports.Read(file, CancellationToken.None));
    }

    [Fact]
    public void PodcastKeepsWebEnclosuresUnderTheChannelTitle()
    {
        var entries = Imports.Podcast("<rss><channel><title>Show</title>" +
            "<item><title>One</title><enclosure url=\"https://cdn.example/1.mp3\"/></item>" +
            "<item><title>Local</title><enclosure url=\"file:///c/2.mp3\"/></item>" +
            "<item><title>None</title></item></channel></rss>");
        Assert.Equal(new MediaEntry("One", "https://cdn.example/1.mp3", "Podcast", "Show", ""), Assert.Single(entries));
    }

    [Fact]
    public void GuideKeepsValidProgrammesAndReadsOffsets()
    {
        var guide = Imports.Guide("<tv><programme channel=\"c\" start=\"20240101120000 +0100\" stop=\"20240101130000 +0100\"><title>Kept</title></programme>" +
            "<programme channel=\"c\" start=\"20240101130000 +0000\" stop=\"20240101130000 +0000\"><title>Empty</title></programme></tv>");
        Assert.Equal("Kept", Assert.Single(guide).Title);
        Assert.True(Imports.ParseDate("20240101120000 +0100", out var start));
        Assert.Equal(new DateTimeOffset(2024, 1, 1, 11, 0, 0, TimeSpan.Zero), start.ToUniversalTime());
        Assert.True(Imports.ParseDate("20240101120000", out var plain));
        Assert.Equal((TimeSpan.Zero, 12), (plain.Offset, plain.Hour));
    }

    [Fact]
    public void FeedUpsertReplacesBySourceAndKind()
    {
        var feeds = new List<FeedSubscription> { new("Old", "https://f.example/rss", "podcast"), new("Guide", "https://f.example/rss", "TV guide"), new("Other", "https://o.example", "podcast") };
        var result = Subscriptions.Upsert(feeds, new("New", "https://f.example/rss", "podcast"));
        Assert.Equal(["Guide", "Other", "New"], result.Select(x => x.Title));
        Assert.Equal(3, feeds.Count);
    }

    private const string Stations = """
        [{"name":"Resolved","url":"https://r.example/pls","url_resolved":"https://r.example/live","country":"Norway","tags":"jazz"},
         {"name":"Plain","url":"http://p.example/stream","url_resolved":"","country":"","tags":""},
         {"name":"Other","url":"rtsp://o.example/stream","url_resolved":""}]
        """;

    [Fact]
    public async Task RadioSearchKeepsWebStations()
    {
        string? query = null;
        using var server = new LocalServer(async context =>
        {
            query = context.Request.Url!.PathAndQuery;
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(Stations));
        });
        RadioDirectory.Server = server.Address;
        var results = await RadioDirectory.Search("jazz fm", CancellationToken.None);
        Assert.StartsWith("/json/stations/search?name=jazz%20fm", query);
        Assert.Equal([new("Resolved", "https://r.example/live", "Radio", "Norway · jazz", ""), new MediaEntry("Plain", "http://p.example/stream", "Radio", "", "")], results);
    }

    [Fact]
    public async Task RadioSearchFailsOnAServerError()
    {
        using var server = LocalServer.Text("down", 500);
        RadioDirectory.Server = server.Address;
        await Assert.ThrowsAsync<HttpRequestException>(() => RadioDirectory.Search("x", CancellationToken.None));
    }

    [Fact]
    public void OnlinePlayerLinksResolveToOfficialEmbeds()
    {
        Assert.Equal("https://player.vimeo.com/video/76979871", EmbeddedProviders.Resolve("https://vimeo.com/76979871")?.AbsoluteUri);
        Assert.Equal("https://w.soundcloud.com/player/?url=https%3A%2F%2Fsoundcloud.com%2Fartist%2Fsets%2Fmix", EmbeddedProviders.Resolve(" https://www.soundcloud.com/artist/sets/mix ")?.AbsoluteUri);
        Assert.Equal("https://www.mixcloud.com/widget/iframe/?feed=%2Fcreator%2Fshow%2F", EmbeddedProviders.Resolve("https://www.mixcloud.com/creator/show/")?.AbsoluteUri);
        Assert.Null(EmbeddedProviders.Resolve("http://vimeo.com/76979871"));
        Assert.Null(EmbeddedProviders.Resolve("https://example.com/creator/show"));
        Assert.Null(EmbeddedProviders.Resolve("https://vimeo.com/channels/staff"));
    }
}
