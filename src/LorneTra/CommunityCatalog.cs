/*
 * Loads a fixed set of stations once from embedded JSON and merges them into a user's library,
 * skipping sources already present and stopping at the library limit.
 */
using System.Reflection;
using System.Text.Json;

namespace LorneTra;

public static class CommunityCatalog
{
    public static readonly MediaEntry[] Stations = Load();

    private static MediaEntry[] Load()
    {
        using var resource = typeof(CommunityCatalog).Assembly.GetManifestResourceStream("LorneTra.Assets.CommunityStations.json")!;
        return JsonSerializer.Deserialize<MediaEntry[]>(resource) ?? [];
    }

    public static int Add(UserState state, bool restore = false)
    {
        // This runs once unless restoring. An early return at the limit leaves the version
        // unchanged, so a later call resumes.
        if (!restore && state.CommunityCatalogVersion >= 2) return 0;
        var existing = state.Library.Select(x => x.Source).ToHashSet(StringComparer.Ordinal);
        int added = 0;
        foreach (MediaEntry item in Stations)
        {
            if (existing.Contains(item.Source)) continue;
            if (state.Library.Count >= UserState.LibraryLimit) return added;
            existing.Add(item.Source);
            state.Library.Add(item);
            added++;
        }
        state.CommunityCatalogVersion = Math.Max(2, state.CommunityCatalogVersion);
        return added;
    }
}
