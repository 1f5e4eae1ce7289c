/*
 * Holds the data shapes for library items, timed guide programmes and user state. MediaEntry turns
 * its optional size, duration and modified time into one display line. UserState groups settings,
 * lists and counters, and each one starts at a default, so a new instance can be used without
 * further setup.
 */
using System;

namespace LorneTra;

/// <summary>A library item is file metadata only.</summary>
public sealed record MediaEntry(string Title, string Source, string Kind, string Group = "", string ChannelId = "")
{
    /// <summary>Absent for HTTP streams and for items whose metadata could not be read.</summary>
    public long? SizeBytes { get; set; }
    /// <summary>
    /// Like SizeBytes, null means the length is unknown. FileDetails then shows "Duration unknown",
    /// or "Image" when Kind is "Photo".
    /// </summary>
    public long? DurationMs { get; set; }
    public DateTime? ModifiedUtc { get; set; }

    /// <summary>
    /// This value is computed from the other properties, so it is kept out of JSON output. A local
    /// file with a size, a 65,000 ms duration and no modified date gives its formatted size, its
    /// formatted time and "Date unknown", joined with " · ". Any web source gets the fixed
    /// live/online text instead.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FileDetails => !Imports.IsWeb(Source)
        ? $"{(SizeBytes is { } size ? LibraryOrganization.FormatSize(size) : "Size unknown")} · {(DurationMs is { } length ? MainWindow.FormatTime(length) : Kind == "Photo" ? "Image" : "Duration unknown")} · {(ModifiedUtc is { } modified ? modified.ToLocalTime().ToString("yyyy-MM-dd") : "Date unknown")}"
        : "Live / online · size and duration vary";

    /// <summary>
    /// A blank or whitespace Group leaves only Kind, so "Video" with Group "News" becomes "Video ·
    /// News".
    /// </summary>
    public string Detail => string.IsNullOrWhiteSpace(Group) ? Kind : Kind + " · " + Group;
}

/// <summary>One timed programme on a channel.</summary>
public sealed record GuideEntry(string ChannelId, string Title, DateTimeOffset Start, DateTimeOffset End,
    string Description);

/// <summary>Persisted preferences, library, queue, and playback state.</summary>
public sealed class UserState
{
    public string Palette { get; set; } = "Aurora";
    public string Material { get; set; } = "Glass";
    public string Shape { get; set; } = "Rounded";
    public string Background { get; set; } = "Space stars";
    public double Scale { get; set; } = 1;
    public bool ChromeTrim { get; set; }
    public bool PauseWhenTucked { get; set; }
    public bool ReducedMotion { get; set; }
    public string CustomAccent { get; set; } = "";
    public string CustomSurface { get; set; } = "";
    public string CustomText { get; set; } = "";
    public double BackgroundContrast { get; set; } = 1;
    public double BackgroundSpeed { get; set; } = 1;
    public string VisualizerStyle { get; set; } = "Analog VU";
    public double AnalyzerSensitivity { get; set; } = 2;
    public double AnalyzerSpeed { get; set; } = 1;
    public bool AnalyzerStereo { get; set; } = true;
    public bool AnalyzerPeakHold { get; set; } = true;
    public double SlideSeconds { get; set; } = 6;
    public double CarouselSeconds { get; set; } = 8;
    public int Volume { get; set; } = 75;
    public bool Resume { get; set; } = true;
    public bool ContinuousPlayback { get; set; } = true;
    public string VideoAccelerationMode { get; set; } = "Software decoding";
    public List<MediaEntry> Library { get; set; } = new();
    public List<string> LibraryFolders { get; set; } = new();
    public string LibrarySort { get; set; } = "Added order";
    public bool LibrarySortDescending { get; set; }
    /// <summary>
    /// A const is a static compile-time value, so it is not part of the instance state and a JSON
    /// serializer does not write it.
    /// </summary>
    public const int LibraryLimit = 100000;
    public List<MediaEntry> Queue { get; set; } = new();
    public List<string> Favorites { get; set; } = new();
    public Dictionary<string, long> Positions { get; set; } = new();
    public bool Shuffle { get; set; }
    public bool Repeat { get; set; }
    public List<GuideEntry> Guide { get; set; } = new();
    public string EqualizerPreset { get; set; } = "Off";
    public List<FeedSubscription> Feeds { get; set; } = new();
    public int StarterCatalogVersion { get; set; }
    public int CommunityCatalogVersion { get; set; }
}
