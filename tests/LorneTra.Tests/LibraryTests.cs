namespace LorneTra.Tests;

public sealed class LibraryTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("lornetra-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Write(string name, string text)
    {
        string path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task AddFolderReportsNewAndChangedMediaOnly()
    {
        Write("clip.mp4", "video!"); Write("song.mp3", "song"); Write(Path.Combine("sub", "photo.jpg"), "x"); Write("notes.txt", "not media");
        var found = new List<MediaEntry>();
        Task Accept(IReadOnlyList<MediaEntry> batch) { found.AddRange(batch); return Task.CompletedTask; }

        await IncrementalScan.Run(folder, new Dictionary<string, (long?, DateTime?)>(), Accept, CancellationToken.None);
        Assert.Equal(["clip.mp4:Video:6", "photo.jpg:Photo:1", "song.mp3:Music:4"], found.Select(x => $"{x.Title}:{x.Kind}:{x.SizeBytes}").Order());

        var known = found.ToDictionary(x => x.Source, x => (x.SizeBytes, x.ModifiedUtc));
        found.Clear();
        await IncrementalScan.Run(folder, known, Accept, CancellationToken.None);
        Assert.Empty(found);

        File.AppendAllText(Path.Combine(folder, "song.mp3"), " longer");
        await IncrementalScan.Run(folder, known, Accept, CancellationToken.None);
        Assert.Equal("song.mp3", Assert.Single(found).Title);
    }

    [Fact]
    public void DroppedFolderGivesItsMediaInPathOrder()
    {
        Write("b clip.mp4", "video!"); Write("a song.mp3", "song"); Write(Path.Combine("sub", "c photo.jpg"), "x"); Write("notes.txt", "text");
        var entries = MediaFiles.Scan(folder, CancellationToken.None);
        Assert.Equal(["a song.mp3", "b clip.mp4", "c photo.jpg"], entries.Select(x => x.Title));
        Assert.Equal(Path.Combine(folder, "sub", "c photo.jpg"), entries[2].Source);
        Assert.Equal(["Music", "Video", "Photo"], entries.Select(x => x.Kind));
    }

    [Fact]
    public void StateSurvivesSaveAndLoad()
    {
        var state = new UserState { Volume = 40 };
        state.Library.Add(new("Song", "/music/song.mp3", "Music") { SizeBytes = 1234, ModifiedUtc = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc) });
        state.Queue.Add(new("Radio", "https://radio.example/live", "Radio", "Jazz"));
        state.Favorites.Add("/music/song.mp3");
        state.Positions["/music/song.mp3"] = 61_000;
        state.Guide.Add(new("ch1", "News", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddHours(1), "Daily"));
        state.Feeds.Add(new("Feed", "https://feed.example/rss", "podcast"));
        new StateStore(folder).Save(state);

        var store = new StateStore(folder);
        var loaded = store.Load();
        Assert.Null(store.Warning);
        Assert.Equal(40, loaded.Volume);
        var song = Assert.Single(loaded.Library);
        Assert.Equal((1234L, new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc)), (song.SizeBytes!.Value, song.ModifiedUtc!.Value.ToUniversalTime()));
        Assert.Equal(state.Queue, loaded.Queue);
        Assert.Equal(state.Favorites, loaded.Favorites);
        Assert.Equal(61_000, loaded.Positions["/music/song.mp3"]);
        Assert.Equal(state.Guide, loaded.Guide);
        Assert.Equal(state.Feeds, loaded.Feeds);
    }

    [Fact]
    public void UnreadableStateGivesDefaultsAndAWarning()
    {
        Write("state.json", "{ not json");
        var store = new StateStore(folder);
        var state = store.Load();
        Assert.Empty(state.Library);
        Assert.Equal(75, state.Volume);
        Assert.Contains("could not be read", store.Warning);
    }

    [Fact]
    public void DiagnosticLogNamesMediaByIdOnly()
    {
        var media = new MediaEntry("Private", Path.Combine(folder, "secret-" + Guid.NewGuid() + ".mp4"), "Video");
        DiagnosticLog.Write("test.entry", media, new InvalidDataException("bad"));
        string log = File.ReadAllText(Path.Combine(DiagnosticLog.Folder, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log"));
        string line = log.Split('\n').Last(x => x.Contains(DiagnosticLog.MediaId(media.Source)));
        Assert.Contains("System.IO.InvalidDataException", line);
        Assert.DoesNotContain("secret-", log);
    }

    [Fact]
    public void StarterAndCommunityStationsSeedOnceAndRestore()
    {
        var state = new UserState();
        int added = StarterCatalog.Add(state, restore: false) + CommunityCatalog.Add(state, restore: false);
        Assert.Equal(StarterCatalog.Stations.Length + CommunityCatalog.Stations.Length, added);
        Assert.True(CommunityCatalog.Stations.Length > 0);
        Assert.Equal(state.Library.Count, state.Library.Select(x => x.Source).Distinct().Count());
        Assert.Equal(0, StarterCatalog.Add(state, restore: false) + CommunityCatalog.Add(state, restore: false));

        state.Library.RemoveAt(0); state.Library.RemoveAt(state.Library.Count - 1);
        Assert.Equal(2, StarterCatalog.Add(state, restore: true) + CommunityCatalog.Add(state, restore: true));

        var older = new UserState { StarterCatalogVersion = 1 };
        StarterCatalog.Add(older);
        Assert.Equal(StarterCatalog.Stations.Where(x => x.IntroducedVersion == 2).Select(x => x.Media), older.Library);
    }

    [Fact]
    public void SortingKeepsUnknownSizesLastAndBreaksTiesByTitle()
    {
        MediaEntry Item(string title, long? size) => new(title, "/m/" + title, "Video") { SizeBytes = size };
        var items = new[] { Item("b", 10), Item("d", null), Item("c", 99), Item("a", 10) };
        Assert.Equal("abcd", string.Concat(LibraryOrganization.Sort(items, "File size", false).Select(x => x.Title)));
        Assert.Equal("cabd", string.Concat(LibraryOrganization.Sort(items, "File size", true).Select(x => x.Title)));
        Assert.Equal("acdb", string.Concat(LibraryOrganization.Sort(items, "Added order", true).Select(x => x.Title)));
        Assert.Equal(("1.5 KB", "1 MB"), (LibraryOrganization.FormatSize(1536), LibraryOrganization.FormatSize(1_048_576)));
    }
}
