using System.IO;

namespace LorneTra;

/// <summary>Enumerates a folder off the UI thread, probes and reports new or changed items
/// in batches. Video files are probed as they are found (up to 100 000); music and photo
/// files fill the remaining capacity afterwards.</summary>
public static class IncrementalScan
{
    public static Task Run(string folder, IReadOnlyDictionary<string, (long? Size, DateTime? Modified)> known, Func<IReadOnlyList<MediaEntry>, Task> accept, CancellationToken token) => Task.Run(async () =>
    {
        var music = new List<string>(); var photos = new List<string>(); var batch = new List<MediaEntry>(); var videos = 0;
        // Reparse points are skipped so links and junctions cannot loop the recursion or scan a
        // tree twice.
        foreach (var path in Directory.EnumerateFiles(folder, "*", MediaFiles.ScanOptions))
        {
            token.ThrowIfCancellationRequested();
            var kind = MediaFiles.Kind(path);
            // The video counter keeps rising past the cap so the remaining capacity later reflects
            // every video found. Only the first 100 000 are probed.
            if (kind == "Video") { if(videos++<UserState.LibraryLimit)await probe(path); continue; }
            if (kind == "Music" && music.Count < UserState.LibraryLimit) music.Add(path); else if (kind == "Photo" && photos.Count < UserState.LibraryLimit) photos.Add(path);
        }
        // Remaining capacity after all videos — never negative, so a folder of
        // 100 000+ videos collects no music or photo files on top.
        foreach (var path in music.Concat(photos).Take(Math.Max(0, UserState.LibraryLimit - videos))) await probe(path);
        // Flush the last partial batch. Fewer than 128 changes would otherwise never be reported.
        if (batch.Count > 0) await accept(batch.ToArray()).ConfigureAwait(false);
        // Files whose size and modified time match the known values are skipped. Batches are
        // copied before hand-off because the list is cleared and reused.
        async Task probe(string path) { token.ThrowIfCancellationRequested(); await BackgroundWork.YieldToPlayback(token).ConfigureAwait(false); var entry = MediaFiles.FromFile(path); LibraryOrganization.ReadFileDetails(entry); if (known.TryGetValue(entry.Source, out var old) && old.Size == entry.SizeBytes && old.Modified == entry.ModifiedUtc) return; batch.Add(entry); if(batch.Count>=128){await accept(batch.ToArray()).ConfigureAwait(false);batch.Clear();} }
    }, token);
}
