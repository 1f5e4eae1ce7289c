/*
 * Serves one local client over a current-user named pipe, where each request and reply is a JSON
 * body behind a four-byte length. Tracks marker files so that the next start can detect a session
 * that ended without clearing its marker. Decodes images with Magick.NET into frozen BGRA bitmaps
 * under input, pixel and size limits, and caches the results under a 96 MB budget that evicts the
 * least recently used first. Decodes run one at a time behind a semaphore, while cache hits skip
 * it.
 */
using System.Net.Http;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using ImageMagick;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorneTra;

/// <summary>
/// When a request omits the geometry or Vertical fields, they take these defaults of zero and
/// false.
/// </summary>
public sealed record BridgeRequest(string Command, double X = 0, double Y = 0, double Width = 0, double Height = 0, bool Vertical = false);
public sealed record BridgeReply(string Title, bool Tucked, byte[] Preview);

public sealed class DockBridge : IDisposable
{
    private readonly NamedPipeServerStream pipe;
    private readonly CancellationTokenSource stop = new();
    public DockBridge(string token, Func<BridgeRequest, Task<BridgeReply>> handle, Action disconnected)
    {
        // With one allowed instance only a single client can connect, and CurrentUserOnly
        // restricts it to the same user account.
        pipe = new NamedPipeServerStream("LorneTra-" + token, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        // The background loop serves exactly one connection; once it ends through an error or
        // cancellation, no further client is accepted.
        _ = Task.Run(async () =>
        {
            try
            {
                await pipe.WaitForConnectionAsync(stop.Token);
                while (!stop.IsCancellationRequested)
                {
                    var header = new byte[4]; await pipe.ReadExactlyAsync(header, stop.Token);
                    // The length prefix is read in host byte order, and a body outside 2 to 4096
                    // bytes ends the session.
                    var n = BitConverter.ToInt32(header); if (n is < 2 or > 4096) throw new InvalidDataException("Invalid control frame");
                    var payload = new byte[n]; await pipe.ReadExactlyAsync(payload, stop.Token);
                    var request = JsonSerializer.Deserialize<BridgeRequest>(payload) ?? throw new InvalidDataException();
                    // Requests are handled strictly in turn: the next frame is not read until this
                    // reply has been written and flushed.
                    var reply = JsonSerializer.SerializeToUtf8Bytes(await handle(request));
                    await pipe.WriteAsync(BitConverter.GetBytes(reply.Length), stop.Token);
                    await pipe.WriteAsync(reply, stop.Token);
                    await pipe.FlushAsync(stop.Token);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException or JsonException)
            {
                // Disconnected is raised only when no stop was requested, so failures caused by
                // Dispose stay silent.
                if (!stop.IsCancellationRequested) disconnected();
            }
        });
    }
    /// <summary>
    /// Cancelling before disposing the pipe makes the resulting read-loop exceptions count as a
    /// requested stop.
    /// </summary>
    public void Dispose() { stop.Cancel(); pipe.Dispose(); }
}
/// <summary>
/// Each session holds an exclusively opened marker file, and a marker that no live handle holds
/// shows that an earlier session never reached Clear.
/// </summary>
public sealed class GpuRecoveryGuard : IDisposable
{
    private readonly string directory;
    private string? marker;
    private FileStream? lease;
    public bool RecoveryRequired { get; private set; }
    public GpuRecoveryGuard(string directory)
    {
        this.directory = Path.Combine(directory, "PlaybackRecovery");
        // If the folder cannot be created or listed, recovery is assumed.
        try
        {
            Directory.CreateDirectory(this.directory);
            foreach (var old in Directory.EnumerateFiles(this.directory, "gpu-*.session").Take(128))
            {
                // Opening with FileShare.None throws IOException while another instance still
                // holds that marker, so such a marker is skipped; a marker that opens sets the
                // recovery flag and is deleted.
                try { using (var probe = new FileStream(old, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { RecoveryRequired = true; } File.Delete(old); }
                catch (IOException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { RecoveryRequired = true; }
    }
    public bool Mark()
    {
        // Repeated calls while a lease is held succeed without creating a second marker.
        if (lease is not null) return true;
        try
        {
            marker = Path.Combine(directory, "gpu-" + Guid.NewGuid().ToString("N") + ".session");
            // CreateNew with a random name never reuses a file, and the open handle with
            // FileShare.None is what marks this session as alive; Flush(true) pushes the byte to
            // disk.
            lease = new FileStream(marker, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            lease.WriteByte(1); lease.Flush(true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Clear(); return false; }
    }
    public void Clear()
    {
        // The lease must be closed before deleting, because its own FileShare.None handle blocks
        // deletion; a failed delete leaves the marker to be seen as recovery on the next start.
        lease?.Dispose(); lease = null;
        if (marker is not null) { try { File.Delete(marker); } catch (IOException) { } catch (UnauthorizedAccessException) { } marker = null; }
    }
    public void Dispose() => Clear();
}

public sealed record PhotoFrame(BitmapSource Image, TimeSpan Delay);
public sealed record PhotoSequence(IReadOnlyList<PhotoFrame> Frames, bool Animated);

public static class ImageDecoder
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Recent orders keys from least to most recently used; Cache, Recent and cachedBytes change
    /// only under lock (Cache).
    /// </summary>
    private static readonly Dictionary<string, (PhotoSequence Image, long Bytes)> Cache = new();
    private static readonly LinkedList<string> Recent = new();
    private static long cachedBytes;
    public const long CacheBudget = 96 * 1024 * 1024;
    public static long CachedBytes { get { lock (Cache) return cachedBytes; } }
    /// <summary>
    /// This runs on the first Load. A missing policy.xml makes Lazy cache the exception, so every
    /// later Load fails as well.
    /// </summary>
    private static readonly Lazy<bool> Initialized = new(() =>
    {
        string policy = Path.Combine(AppContext.BaseDirectory, "ImagePolicy");
        if (!File.Exists(Path.Combine(policy, "policy.xml"))) throw new InvalidOperationException("Image decoder policy is missing.");
        var settings = ImageMagick.Configuration.ConfigurationFiles.Default;
        settings.Policy.Data = File.ReadAllText(Path.Combine(policy, "policy.xml"));
        MagickNET.Initialize(settings); return true;
    });
    /// <summary>
    /// Length and last-write ticks make an edited file produce a new key, and the poster flag keeps
    /// first-frame results apart from full decodes.
    /// </summary>
    private static string Key(string path, bool poster)
    {
        var info = new FileInfo(path);
        return $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{poster}";
    }
    private static PhotoSequence? Cached(string key)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue(key, out var entry)) return null;
            // A hit moves the key to the end of Recent, so it is evicted last.
            Recent.Remove(key); Recent.AddLast(key); return entry.Image;
        }
    }
    public static async Task<PhotoSequence> Load(string path, CancellationToken token, bool firstFrameOnly = false)
    {
        _ = Initialized.Value; token.ThrowIfCancellationRequested();
        string key = Key(path, firstFrameOnly); if (Cached(key) is { } cached) return cached;
        await Gate.WaitAsync(token);
        try
        {
            // The cache is checked again after the gate because the caller ahead may have just
            // decoded the same file.
            if (Cached(key) is { } nowCached) return nowCached;
            var result = await Task.Run(() => Decode(path, token, firstFrameOnly), token);
            token.ThrowIfCancellationRequested();
            // Size is estimated at four bytes per pixel per frame, so ten 960 by 540 frames give
            // 20,736,000 bytes.
            long bytes = result.Frames.Sum(f => (long)f.Image.PixelWidth * f.Image.PixelHeight * 4);
            // A result larger than the whole budget is returned uncached, and a changed key means
            // the file changed during the decode, so that result is not cached either.
            if (bytes <= CacheBudget && key == Key(path, firstFrameOnly)) lock (Cache)
            {
                // For example, with 90 MB cached and a 10 MB entry, the oldest entries are dropped
                // until at most 86 MB remain.
                while (cachedBytes + bytes > CacheBudget && Recent.First is { } oldest) { cachedBytes -= Cache[oldest.Value].Bytes; Cache.Remove(oldest.Value); Recent.RemoveFirst(); }
                Cache[key] = (result, bytes); Recent.AddLast(key); cachedBytes += bytes;
            }
            return result;
        }
        finally { Gate.Release(); }
    }

    private static PhotoSequence Decode(string path, CancellationToken token, bool firstFrameOnly)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 128L * 1024 * 1024) throw new InvalidDataException("Image exceeds the 128 MB input limit.");
        bool animatedContainer = Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(path).Equals(".webp", StringComparison.OrdinalIgnoreCase);
        try
        {
        using var images = new MagickImageCollection();
        // Only .gif and .webp read past the first frame, up to 120 frames; posters and other
        // formats read one.
        var settings = new MagickReadSettings { FrameCount = (uint)(animatedContainer && !firstFrameOnly ? 120 : 1) };
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // The format is forced for .ico and .tga, while other formats are left to detection from
        // the data.
        if (extension == ".ico") settings.Format = MagickFormat.Ico;
        if (extension == ".tga") settings.Format = MagickFormat.Tga;
        images.Read(stream, settings);
        if (images.Count == 0) throw new InvalidDataException("Image has no frames.");
        long pixels = 0;
        foreach (var image in images) pixels += (long)image.Width * image.Height;
        // The budget sums all frames, so 100 frames of 640 by 640 pixels (40,960,000 pixels) are
        // rejected.
        if (pixels > 40_000_000) throw new InvalidDataException("Decoded image exceeds the pixel budget.");
        // Coalescing expands partial frames to the full canvas, which can raise the total, and so
        // the total is checked a second time.
        if (animatedContainer && images.Count > 1) images.Coalesce();
        if (images.Sum(frame => (long)frame.Width * frame.Height) > 40_000_000)
            throw new InvalidDataException("Composited animation exceeds the pixel budget.");
        var frames = new List<PhotoFrame>();
        foreach (var image in images)
        {
            token.ThrowIfCancellationRequested(); image.AutoOrient();
            // The longest side is limited to 640 pixels for posters, 960 for animation frames and
            // 2560 for single images.
            uint maximum = (uint)(firstFrameOnly ? 640 : images.Count > 1 ? 960 : 2560);
            if (image.Width > maximum || image.Height > maximum) image.Thumbnail(maximum, maximum);
            using var pixelData = image.GetPixels();
            byte[] bgra = pixelData.ToByteArray(PixelMapping.BGRA) ?? throw new InvalidDataException("Image pixels were unavailable.");
            // Checked arithmetic makes an overflowing stride throw instead of wrapping.
            var frame = BitmapSource.Create((int)image.Width, (int)image.Height, 96, 96, PixelFormats.Bgra32, null, bgra, checked((int)image.Width * 4));
            // Freezing lets callers on other threads use a bitmap that was built on a worker
            // thread.
            frame.Freeze();
            // For example, a delay of 7 at 100 ticks per second gives 70 ms. Without a tick rate
            // the delay is 100 ms, and every result is clamped to between 20 ms and 10 seconds.
            double milliseconds = image.AnimationTicksPerSecond > 0 ? 1000.0 * image.AnimationDelay / image.AnimationTicksPerSecond : 100;
            frames.Add(new(frame, TimeSpan.FromMilliseconds(Math.Clamp(milliseconds, 20, 10_000))));
        }
        return new(frames, frames.Count > 1);
        }
        catch (MagickException error) { throw new InvalidDataException("Image could not be decoded within the supported format and resource limits.", error); }
    }
}
