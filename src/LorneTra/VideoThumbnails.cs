/*
 * Produces small PNG thumbnails for local video files and caches them on disk, keyed by a hash of
 * each file's full path, length and last write time. The app side (Load) returns a cached image
 * when one exists; otherwise, under a one-slot semaphore, it sends a JSON request line to a hidden
 * child process started with "--thumbnail-server" and waits for a one-line numeric answer. The
 * child runs RunServer, which renders a frame with LibVLC into a 160x90 buffer and writes the PNG
 * through a temporary file. Failures are remembered for five minutes, the child is replaced after
 * 64 jobs or on errors, and the cache is trimmed to the newest 1024 images at most once a minute.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;

namespace LorneTra;

public static class VideoThumbnails
{
    /// <summary>
    /// Serializes all use of worker, workerJobs, Failed and lastTrim, so only one request is in
    /// flight to the child; the protocol pairs each written line with the next line read.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Maps a cache path to the UTC time before which that file is not rendered again.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Failed = [];
    private static Process? worker;
    private static DateTime lastTrim;
    private static int workerStarts;
    private static int workerJobs;
    /// <summary>
    /// Incremented with Interlocked inside the gate but may be read from any thread, hence the
    /// volatile read.
    /// </summary>
    public static int WorkerStarts => Volatile.Read(ref workerStarts);

    static VideoThumbnails() =>
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StopWorker();

    private static void StopWorker()
    {
        // Exchange detaches the process first, so a concurrent or later call (such as the
        // ProcessExit handler) sees null and does nothing; Kill(true) ends the whole process tree.
        var old = Interlocked.Exchange(ref worker, null);
        if (old == null) return;
        try
        {
            if (!old.HasExited) old.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
        finally { old.Dispose(); }
    }

    private static BitmapImage ReadCached(string cached)
    {
        using var stream = File.OpenRead(cached);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the using can close the file at once;
        // Freeze lets the bitmap built on a pool thread be used from the UI thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LorneTra", "VideoThumbnails");

    public static string CachePath(string path)
    {
        var file = new FileInfo(path);
        // Editing a video changes its length or write time and so its hash, giving it a fresh
        // thumbnail; Convert.ToHexString yields 64 uppercase hex characters, which the trim
        // pattern expects.
        var key = $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(Folder, hash + ".png");
    }

    public static Task<ImageSource?> Load(string path, CancellationToken token) =>
        Task.Run(() => LoadCore(path, token), token);

    private static async Task<ImageSource?> LoadCore(string path, CancellationToken token)
    {
        if (Imports.IsWeb(path) || MediaFiles.Kind(path) != "Video") return null;
        token.ThrowIfCancellationRequested();
        try
        {
            var cached = CachePath(path);
            // This first read happens outside the gate so already cached thumbnails never wait
            // behind a render in progress.
            if (File.Exists(cached)) return ReadCached(cached);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FormatException)
        {
            DiagnosticLog.Write("thumbnail.cache-unreadable", exception: ex);
        }
        await Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var cached = CachePath(path);
            Directory.CreateDirectory(Folder);
            // This is checked again under the gate because an earlier holder may have just written
            // this image. An image that still cannot be decoded is deleted and rendered again.
            if (File.Exists(cached))
                try { return ReadCached(cached); }
                catch (Exception ex) when (ex is NotSupportedException or FormatException) { File.Delete(cached); }
            if (Failed.TryGetValue(cached, out var until) && until > DateTime.UtcNow) return null;
            await BackgroundWork.YieldToPlayback(token).ConfigureAwait(false);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 10-second deadline spans both attempts together and is separate from the
            // caller's token.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            // A null answer means the child's output closed; that, or an IOException, discards the
            // worker and retries once with a new one, while any answer line ends the loop.
            for (var attempt = 0; attempt < 2; attempt++)
            try
            {
                // The child is recycled after 64 jobs even when it has not failed.
                if (worker == null || worker.HasExited || workerJobs >= 64)
                {
                    StopWorker();
                    // Starts the application's own executable in server mode, with stdin and
                    // stdout redirected for the line protocol.
                    worker = Process.Start(new ProcessStartInfo(Path.ChangeExtension(typeof(App).Assembly.Location, ".exe"))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        ArgumentList = { "--thumbnail-server" }
                    })!;
                    workerJobs = 0;
                    Interlocked.Increment(ref workerStarts);
                }
                // The request is a JSON array of the source's full path and the target cache path;
                // the server quits on lines over 8192 characters, so longer requests are refused
                // here.
                var request = JsonSerializer.Serialize(new[] { Path.GetFullPath(path), cached });
                if (request.Length > 8192) return null;
                await worker.StandardInput.WriteLineAsync(request.AsMemory(), deadline.Token).ConfigureAwait(false);
                await worker.StandardInput.FlushAsync(deadline.Token).ConfigureAwait(false);
                var answer = await worker.StandardOutput.ReadLineAsync(deadline.Token).ConfigureAwait(false);
                workerJobs++;
                if (answer == null) StopWorker();
                else
                {
                    // Any code other than "0" also discards the worker, though the loop still
                    // ends.
                    if (answer != "0") StopWorker();
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                StopWorker();
                // Caller cancellation is rethrown; a deadline timeout instead falls through to the
                // failure handling below.
                if (token.IsCancellationRequested) throw;
                break;
            }
            catch (IOException)
            {
                StopWorker();
            }
            // Success is judged by whether the image now exists, not by the returned code.
            if (!File.Exists(cached))
            {
                // Clearing everything at 256 entries keeps the failure map bounded.
                if (Failed.Count >= 256) Failed.Clear();
                Failed[cached] = DateTime.UtcNow.AddMinutes(5);
                DiagnosticLog.Write("thumbnail.failed", MediaFiles.FromFile(path));
                return null;
            }
            if (DateTime.UtcNow - lastTrim > TimeSpan.FromMinutes(1))
            {
                lastTrim = DateTime.UtcNow;
                // Only files named like cache hashes are considered; the newest 1024 by write time
                // stay, and files that cannot be deleted are skipped.
                foreach (var old in new DirectoryInfo(Folder).EnumerateFiles("*.png")
                             .Where(x => System.Text.RegularExpressions.Regex.IsMatch(x.Name, "^[A-F0-9]{64}\\.png$"))
                             .OrderByDescending(x => x.LastWriteTimeUtc).Skip(1024))
                    try { old.Delete(); }
                    catch (IOException) { }
            }
            return ReadCached(cached);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            DiagnosticLog.Write("thumbnail.error", exception: ex);
            return null;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Renders one thumbnail with its own engine and returns the same codes as the server.
    /// </summary>
    public static int RunWorker(string path, string output)
    {
        using var vlc = CreateEngine();
        return RenderThumbnail(vlc, path, output);
    }

    private static LibVLC CreateEngine()
    {
        Core.Initialize();
        // Software decoding on a single thread into memory, with audio, subtitles and on-screen
        // text turned off.
        return new LibVLC("--avcodec-hw=none", "--avcodec-threads=1", "--vout=vmem", "--no-audio", "--no-spu",
            "--no-osd", "--no-video-title-show", "--no-metadata-network-access", "--quiet");
    }

    public static int RunServer()
    {
        using var vlc = CreateEngine();
        while (true)
        {
            string? line;
            try
            {
                // If no request arrives within 45 seconds the server exits with 0; the client
                // starts a new one when its next request finds the process gone.
                line = Task.Run(Console.In.ReadLine).WaitAsync(TimeSpan.FromSeconds(45)).GetAwaiter().GetResult();
            }
            catch (TimeoutException)
            {
                return 0;
            }
            if (line == null) return 0;
            // Oversized or malformed requests end the server with code 2 without an answer, which
            // the client reads as a closed stream.
            if (line.Length > 8192) return 2;
            var request = JsonSerializer.Deserialize<string[]>(line);
            if (request?.Length != 2) return 2;
            int code;
            // Codes sent back: 0 rendered, 2 rejected input, 3 no frame within 6 seconds, 4 any
            // exception.
            try { code = RenderThumbnail(vlc, request[0], request[1]); }
            catch (Exception) { code = 4; }
            Console.Out.WriteLine(code);
            Console.Out.Flush();
        }
    }

    private static int RenderThumbnail(LibVLC vlc, string path, string output)
    {
        // The output must equal this file's own cache path, compared case-insensitively, so the
        // server writes only to that slot.
        if (Imports.IsWeb(path) || !File.Exists(path) || MediaFiles.Kind(path) != "Video"
            || !string.Equals(Path.GetFullPath(output), CachePath(path), StringComparison.OrdinalIgnoreCase))
            return 2;
        // Four bytes per pixel: stride is 640 bytes and the buffer 640 × 90 = 57,600 bytes.
        const int width = 160, height = 90, stride = width * 4;
        var player = new LibVLCSharp.Shared.MediaPlayer(vlc) { EnableHardwareDecoding = false };
        using var media = new Media(vlc, path, FromType.FromPath);
        var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(stride * height);
        var pixels = new byte[stride * height];
        using var ready = new ManualResetEventSlim();
        try
        {
            player.SetVideoFormat("RV32", width, height, stride);
            player.SetVideoCallbacks(
                (opaque, planes) =>
                {
                    // Every frame is decoded into the same unmanaged buffer, given as the single
                    // plane.
                    System.Runtime.InteropServices.Marshal.WriteIntPtr(planes, buffer);
                    return IntPtr.Zero;
                },
                null,
                (opaque, picture) =>
                {
                    // Only the first displayed frame is copied; once ready is set, later frames
                    // are ignored.
                    if (!ready.IsSet)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(buffer, pixels, 0, pixels.Length);
                        ready.Set();
                    }
                });
            if (!player.Play(media) || !ready.Wait(TimeSpan.FromSeconds(6))) return 3;
            player.Stop();
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, stride);
            bitmap.Freeze();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            Directory.CreateDirectory(Folder);
            // Writing to a per-process temporary file and then moving it over the target keeps a
            // partly written PNG off the cache path.
            var temp = output + "." + Environment.ProcessId + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    encoder.Save(stream);
                File.Move(temp, output, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return 0;
        }
        finally
        {
            // Stop repeats here to cover the early returns; the buffer is freed only after the
            // player has stopped and been disposed.
            player.Stop();
            player.Dispose();
            System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
        }
    }
}
