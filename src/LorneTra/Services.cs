/*
 * Holds fixed catalogs of media websites and starter streams, plus small helpers that update user
 * data and pick player options. Services.All is a fixed list of sites, each of which formats its
 * own label and detail text. StarterCatalog.Add copies versioned starter stations into a UserState
 * library. It skips sources that are already there, stops at the library limit and records the
 * catalog version so that later calls add only newer stations. Subscriptions.Upsert replaces a
 * feed that has the same source and kind, and VideoAcceleration turns a mode name into option
 * strings.
 */
using System.Linq;
using System.Text.Json;

namespace LorneTra;

public sealed record MediaService(string Name, string Category, string Url, string Note)
{
    /// <summary>
    /// Joins the name and category with a spaced middle dot, for example "Vimeo  ·  Video".
    /// </summary>
    public string Label => Name + "  ·  " + Category;

    /// <summary>
    /// Every detail starts with the same fixed prefix, so callers see the note after it, for
    /// example "Opens website · Films and creator videos".
    /// </summary>
    public string Detail => "Opens website · " + Note;
}

public static class Services
{
    /// <summary>
    /// The order here is the order readers of this array get. The entries are grouped by category,
    /// and one "Radio" entry appears ahead of the "Video" group.
    /// </summary>
    public static readonly MediaService[] All =
    [
        new("Example Community Radio", "Radio", "https://radio.example/", "Your station"),
        new("YouTube", "Video", "https://www.youtube.com/", "Video, music and livestreams"),
        new("Vimeo", "Video", "https://vimeo.com/", "Films and creator videos"),
        new("Twitch", "Live", "https://www.twitch.tv/", "Live broadcasts"),
        new("Dailymotion", "Video", "https://www.dailymotion.com/", "Creator videos"),
        new("PeerTube", "Video", "https://joinpeertube.org/", "Discover independent video servers"),
        new("Internet Archive", "Library", "https://archive.org/", "Audio, video and image collections"),

        new("Spotify", "Music", "https://open.spotify.com/", "Account and plan restrictions apply"),
        new("Apple Music", "Music", "https://music.apple.com/", "Subscription may be required"),
        new("SoundCloud", "Music", "https://soundcloud.com/", "Independent music and audio"),
        new("TIDAL", "Music", "https://tidal.com/", "Subscription may be required"),
        new("Mixcloud", "Music", "https://www.mixcloud.com/", "DJ mixes and radio shows"),
        new("Jamendo", "Music", "https://www.jamendo.com/", "Independent music"),
        new("Bandcamp", "Music", "https://bandcamp.com/", "Artist stores and listening"),
        new("Audius", "Music", "https://audius.co/", "Independent music"),
        new("YouTube Music", "Music", "https://music.youtube.com/", "Account and plan restrictions apply"),
        new("Deezer", "Music", "https://www.deezer.com/", "Availability varies by region"),
        new("Amazon Music", "Music", "https://music.amazon.com/", "Account and plan restrictions apply"),
        new("Qobuz", "Music", "https://www.qobuz.com/", "Music streaming and store"),

        new("Radio Browser", "Radio", "https://www.radio-browser.info/", "Find station stream addresses"),
        new("TuneIn", "Radio", "https://tunein.com/", "Radio and podcasts"),
        new("iHeartRadio", "Radio", "https://www.iheart.com/", "Availability varies by region"),
        new("BBC Sounds", "Radio", "https://www.bbc.co.uk/sounds", "Availability varies by region"),
        new("Podcast Index", "Podcasts", "https://podcastindex.org/", "Find podcast RSS feeds"),

        new("Pluto TV", "TV", "https://pluto.tv/", "Ad-supported; region restrictions apply"),
        new("Tubi", "TV", "https://tubitv.com/", "Ad-supported; region restrictions apply"),
        new("Plex", "TV", "https://watch.plex.tv/", "Free and account-based viewing"),
        new("Roku Channel", "TV", "https://therokuchannel.roku.com/", "Availability varies by region"),
        new("Netflix", "TV", "https://www.netflix.com/", "Subscription required"),
        new("Prime Video", "TV", "https://www.primevideo.com/", "Account and plan restrictions apply"),
        new("Disney+", "TV", "https://www.disneyplus.com/", "Subscription required"),
        new("Hulu", "TV", "https://www.hulu.com/", "Subscription and region restrictions"),
        new("Peacock", "TV", "https://www.peacocktv.com/", "Account and region restrictions"),
        new("Paramount+", "TV", "https://www.paramountplus.com/", "Account and region restrictions"),
        new("Crunchyroll", "TV", "https://www.crunchyroll.com/", "Anime; plan restrictions apply"),

        new("Unsplash", "Photos", "https://unsplash.com/", "Photo licensing applies"),
        new("Pexels", "Photos", "https://www.pexels.com/", "Photos and stock video"),
        new("Pixabay", "Photos", "https://pixabay.com/", "Images, audio and video"),
        new("Flickr", "Photos", "https://www.flickr.com/", "Rights vary by photo"),
        new("Wikimedia Commons", "Photos", "https://commons.wikimedia.org/", "Check each item's license"),
        new("NASA Images", "Photos", "https://images.nasa.gov/", "NASA media library"),
        new("Openverse", "Photos", "https://openverse.org/", "Openly licensed media search"),
        new("Smithsonian Open Access", "Photos", "https://www.si.edu/openaccess", "Museum collections")
    ];
}

/// <summary>
/// IntroducedVersion defaults to 1, so any entry without an explicit number counts as version 1
/// when Add compares it with the stored catalog version.
/// </summary>
public sealed record StarterStation(MediaEntry Media, string SourcePage, int IntroducedVersion = 1);

public static class StarterCatalog
{
    /// <summary>
    /// Raise this whenever a station gets an IntroducedVersion above it. Otherwise states already
    /// at this value return early from Add and never receive that station unless restore is used.
    /// </summary>
    public const int CurrentVersion = 2;
    /// <summary>
    /// Only Media.Source takes part in duplicate checks. SourcePage is carried alongside and is not
    /// read by Add.
    /// </summary>
    public static readonly StarterStation[] Stations =
    [
        new(new("SomaFM · Boot Liquor", "https://ice2.somafm.com/bootliquor-320-mp3", "Radio", "americana", ""), "https://api.somafm.com/bootliquor320.pls", 2),
        new(new("SomaFM · Bossa Beyond", "https://ice2.somafm.com/bossa-256-mp3", "Radio", "bossanova / world", ""), "https://api.somafm.com/bossa256.pls", 2),
        new(new("SomaFM · Folk Forward", "https://ice2.somafm.com/folkfwd-128-mp3", "Radio", "folk / alternative", ""), "https://api.somafm.com/folkfwd.pls", 2),
        new(new("SomaFM · Heavyweight Reggae", "https://ice2.somafm.com/reggae-256-mp3", "Radio", "reggae", ""), "https://api.somafm.com/reggae256.pls", 2),
        new(new("SomaFM · Illinois Street Lounge", "https://ice2.somafm.com/illstreet-128-mp3", "Radio", "lounge", ""), "https://api.somafm.com/illstreet.pls", 2),
        new(new("SomaFM · Left Coast 70s", "https://ice2.somafm.com/seventies-320-mp3", "Radio", "70s / rock", ""), "https://api.somafm.com/seventies320.pls", 2),
        new(new("SomaFM · Lush", "https://ice2.somafm.com/lush-128-mp3", "Radio", "electronic", ""), "https://api.somafm.com/lush.pls", 2),
        new(new("SomaFM · Metal Detector", "https://ice2.somafm.com/metal-128-mp3", "Radio", "metal", ""), "https://api.somafm.com/metal.pls", 2),
        new(new("SomaFM · PopTron", "https://ice2.somafm.com/poptron-128-mp3", "Radio", "alternative", ""), "https://api.somafm.com/poptron.pls", 2),
        new(new("SomaFM · Seven Inch Soul", "https://ice2.somafm.com/7soul-128-mp3", "Radio", "oldies", ""), "https://api.somafm.com/7soul.pls", 2),
        new(new("SomaFM · Sonic Universe", "https://ice2.somafm.com/sonicuniverse-256-mp3", "Radio", "jazz", ""), "https://api.somafm.com/sonicuniverse256.pls", 2),
        new(new("SomaFM · Space Station Soma", "https://ice2.somafm.com/spacestation-320-mp3", "Radio", "electronic", ""), "https://api.somafm.com/spacestation320.pls", 2),
        new(new("SomaFM · Suburbs of Goa", "https://ice2.somafm.com/suburbsofgoa-128-mp3", "Radio", "world", ""), "https://api.somafm.com/suburbsofgoa.pls", 2),
        new(new("SomaFM · ThistleRadio", "https://ice2.somafm.com/thistle-128-mp3", "Radio", "celtic / world", ""), "https://api.somafm.com/thistle.pls", 2),
        new(new("SomaFM · The Trip", "https://ice2.somafm.com/thetrip-128-mp3", "Radio", "electronic", ""), "https://api.somafm.com/thetrip.pls", 2),
        new(new("SomaFM · Vaporwaves", "https://ice2.somafm.com/vaporwaves-128-mp3", "Radio", "electronic", ""), "https://api.somafm.com/vaporwaves.pls", 2),
        new(new("DW Español", "https://dwamdstream104.akamaized.net/hls/live/2015530/dwstream104/master.m3u8", "Live TV", "News / documentaries · Spanish", ""), "https://www.dw.com/es/live-tv/channel-spanish", 2),
        new(new("DW Arabic", "https://dwamdstream103.akamaized.net/hls/live/2015526/dwstream103/master.m3u8", "Live TV", "News / documentaries · Arabic", ""), "https://www.dw.com/ar/live-tv/channel-arabic", 2),
        new(new("SomaFM · Groove Salad", "https://ice5.somafm.com/groovesalad-128-mp3", "Radio", "Ambient / downtempo", ""), "https://somafm.com/groovesalad/directstreamlinks.html"),
        new(new("SomaFM · Drone Zone", "https://ice5.somafm.com/dronezone-128-mp3", "Radio", "Atmospheric ambient", ""), "https://somafm.com/dronezone/directstreamlinks.html"),
        new(new("SomaFM · Secret Agent", "https://ice5.somafm.com/secretagent-128-mp3", "Radio", "Lounge / downtempo", ""), "https://somafm.com/secretagent/directstreamlinks.html"),
        new(new("SomaFM · Indie Pop Rocks!", "https://ice5.somafm.com/indiepop-128-mp3", "Radio", "Indie pop / rock", ""), "https://somafm.com/indiepop/directstreamlinks.html"),
        new(new("SomaFM · DEF CON Radio", "https://ice5.somafm.com/defcon-128-mp3", "Radio", "Electronic", ""), "https://somafm.com/defcon/directstreamlinks.html"),
        new(new("SomaFM · Underground 80s", "https://ice5.somafm.com/u80s-128-mp3", "Radio", "1980s alternative", ""), "https://somafm.com/u80s/directstreamlinks.html"),
        new(new("DW English", "https://dwamdstream102.akamaized.net/hls/live/2015525/dwstream102/master.m3u8", "Live TV", "News / documentaries · English", ""), "https://www.dw.com/en/live-tv/channel-english")
    ];

    /// <summary>
    /// Returns how many stations were appended. Without restore, only stations newer than the
    /// state's stored version are considered. With restore, every starter station whose source is
    /// missing is re-added. Example: a state at version 1 whose library already holds the Boot
    /// Liquor stream gets the other version-2 entries, then its version becomes 2.
    /// </summary>
    public static int Add(UserState state, bool restore = false)
    {
        // A state already at or past CurrentVersion gets nothing on a normal call, which makes
        // repeated calls cheap and idempotent.
        if (!restore && state.StarterCatalogVersion >= CurrentVersion) return 0;
        // Ordinal comparison means two addresses differing only in letter case or a trailing slash
        // count as different sources and both can be added.
        var urls = state.Library.Select(x => x.Source).ToHashSet(StringComparer.Ordinal);
        var added = 0;
        // Version-1 stations pass this filter only for a state whose stored version is 0 or below,
        // or on restore.
        foreach (var station in Stations.Where(x => restore || x.IntroducedVersion > state.StarterCatalogVersion))
            if (!urls.Contains(station.Media.Source))
            {
                // Returning here skips the version update at the end. The state stays at its old
                // version, so a later call, once there is room, tries the remaining stations
                // again.
                if (state.Library.Count >= UserState.LibraryLimit) return added;
                // Adding to the set as well as the library stops a source that appears twice in
                // Stations from being added twice in one call.
                urls.Add(station.Media.Source);
                state.Library.Add(station.Media);
                added++;
            }
        // Max keeps a stored version higher than CurrentVersion from being lowered, including
        // after a restore.
        state.StarterCatalogVersion = Math.Max(state.StarterCatalogVersion, CurrentVersion);
        return added;
    }
}

/// <summary>
/// LastRefreshed is null until a value is supplied.
/// </summary>
public sealed record FeedSubscription(string Title, string Source, string Kind, DateTimeOffset? LastRefreshed = null);

public static class Subscriptions
{
    /// <summary>
    /// Builds a new list rather than changing the input. Any feed with both the same Source and
    /// Kind as value is dropped, and value goes at the end. Title and LastRefreshed play no part in
    /// matching. Example: feeds A(src1, Podcast) and B(src2, Podcast) with value A'(src1, Podcast)
    /// gives [B, A'], so the updated feed moves to the end.
    /// </summary>
    public static List<FeedSubscription> Upsert(IEnumerable<FeedSubscription> feeds, FeedSubscription value)
    {
        // Both comparisons are exact string equality, so sources that differ only in case count as
        // separate feeds.
        var result = feeds.Where(f => f.Source != value.Source || f.Kind != value.Kind).ToList();
        result.Add(value);
        return result;
    }
}

public static class VideoAcceleration
{
    public const string Preferred = "GPU preferred — automatic fallback";
    /// <summary>
    /// Preferred is listed first. Each entry here except "Software decoding" has its own case in
    /// Options.
    /// </summary>
    public static readonly string[] Modes = [Preferred, "Software decoding", "Automatic", "DirectX 11"];
    /// <summary>
    /// Matching is exact and case-sensitive. "Software decoding", and any other unmatched name
    /// including null, falls to the last case, which turns hardware decoding off. "Automatic
    /// (recommended)" is accepted here even though Modes does not list it. Preferred differs from
    /// "Automatic" only by also fixing the video output to direct3d11.
    /// </summary>
    public static string[] Options(string mode) => mode switch
    {
        "DirectX 11" => ["--vout=direct3d11", "--avcodec-hw=d3d11va"],
        Preferred => ["--avcodec-hw=any", "--vout=direct3d11"],
        "Automatic" or "Automatic (recommended)" => ["--avcodec-hw=any"],
        _ => ["--avcodec-hw=none", "--vout=wingdi"]
    };
}
