/*
 * Shows small previews for local media in WPF. MediaThumbnail reloads when its MediaPath changes
 * or when it is loaded, and it cancels the previous request each time. It sends videos to
 * VideoThumbnails and other files to ShellThumbnails. ShellThumbnails passes every image request
 * through one STA worker thread, which reads 80-by-80 previews from the Windows shell and keeps up
 * to 256 results in memory. A newer request always takes precedence over an older one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorneTra;

/// <summary>Reusable bounded thumbnail control that cancels work for replaced or unloaded media.</summary>
public sealed class MediaThumbnail : Image
{
    /// <summary>
    /// Setting the path, including setting it to null, runs Reload, which clears the old image
    /// first.
    /// </summary>
    public static readonly DependencyProperty MediaPathProperty =
        DependencyProperty.Register(nameof(MediaPath), typeof(string), typeof(MediaThumbnail), new PropertyMetadata(null, (d, _) => ((MediaThumbnail)d).Reload()));

    public string? MediaPath { get => (string?)GetValue(MediaPathProperty); set => SetValue(MediaPathProperty, value); }
    private CancellationTokenSource? request;

    public MediaThumbnail()
    {
        Loaded += (_, _) => Reload();
        Unloaded += (_, _) =>
        {
            request?.Cancel();
            request?.Dispose();
            request = null;
        };
    }

    private async void Reload()
    {
        request?.Cancel();
        request?.Dispose();
        request = null;
        Source = null;
        // Web sources and a control that is not loaded get no preview, so Source stays null.
        // Loaded calls Reload again later.
        if (!IsLoaded || string.IsNullOrEmpty(MediaPath) || Imports.IsWeb(MediaPath))
            return;

        // Capture/cancel against the value whose request has been registered; the dependency property and
        // this field must never see an inconsistent request for the same media path.
        var path = MediaPath;
        var pending = new CancellationTokenSource();
        request = pending;
        try
        {
            ImageSource? source = MediaFiles.Kind(path) == "Video"
                ? await VideoThumbnails.Load(path, pending.Token)
                : await ShellThumbnails.Load(path, pending.Token);
            // If MediaPath changed during the await, a newer Reload has replaced request. This
            // stale result is then dropped instead of overwriting the newer image.
            if (ReferenceEquals(request, pending))
                Source = source;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { DiagnosticLog.Write("thumbnail.control-failed", exception: exception); }
    }
}

/// <summary>Serialized Windows shell bridge for local image previews.</summary>
public static class ShellThumbnails
{
    /// <summary>
    /// TryAdd does not wait, so once 128 jobs are queued, further requests resolve to null instead
    /// of blocking the caller.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Job> Jobs = new(128);
    /// <summary>
    /// Only the worker thread touches Cache and CacheOrder, so they need no locking. Entries are
    /// evicted first-in first-out by insertion order, not by last use.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new();
    private static readonly Queue<string> CacheOrder = new();

    /// <summary>Loads an image preview on a dedicated STA worker and returns its result without blocking the caller.</summary>
    public static Task<ImageSource?> Load(string path, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // With asynchronous continuations, code that awaits this task does not run on the worker
        // thread when the worker sets the result.
        var completion = new TaskCompletionSource<ImageSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Video needs the dedicated keyframe path; never overload the pending image queue for such media.
        if (MediaFiles.Kind(path) == "Video")
            return Task.FromResult<ImageSource?>(null);
        if (!Jobs.TryAdd(new Job(path, token, completion)))
            return Task.FromResult<ImageSource?>(null);
        // WaitAsync lets the caller stop waiting when the token is cancelled, even while the job
        // is still queued. The worker later marks that job cancelled.
        return completion.Task.WaitAsync(token);
    }

    static ShellThumbnails()
    {
        var thread = new Thread(() =>
        {
            foreach (var job in Jobs.GetConsumingEnumerable())
            {
                if (job.Token.IsCancellationRequested)
                {
                    job.Completion.TrySetCanceled(job.Token);
                    continue;
                }
                try
                {
                    if (!Cache.TryGetValue(job.Path, out var value))
                    {
                        // If Read throws, these lines are skipped. Failures are therefore not
                        // cached, and the same path is tried again on the next request.
                        value = Read(job.Path);
                        Cache[job.Path] = value;
                        CacheOrder.Enqueue(job.Path);
                        while (CacheOrder.Count > 256)
                            Cache.Remove(CacheOrder.Dequeue());
                    }
                    job.Completion.TrySetResult(value);
                }
                catch (Exception)
                {
                    job.Completion.TrySetResult(null);
                }
            }
        }) { IsBackground = true, Name = "DockWave shell thumbnails" };
        // Shell image factories are used from a single-threaded COM apartment.
        thread.SetApartmentState(ApartmentState.STA);
        // Nothing calls CompleteAdding, so the loop runs for the life of the process. IsBackground
        // lets the process exit while it is still running.
        thread.Start();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint context, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    private static ImageSource Read(string path)
    {
        IShellItemImageFactory? factory = null;
        var bitmap = nint.Zero;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, nint.Zero, ref iid, out factory));
            // The first attempt uses flags 0. If it returns a failing HRESULT, any bitmap handle
            // is released and one retry uses flags 0x4. A failure on the retry is then thrown as
            // an exception.
            int result = factory.GetImage(new NativeSize { Width = 80, Height = 80 }, 0, out bitmap);
            if (result < 0)
            {
                if (bitmap != nint.Zero) { DeleteObject(bitmap); bitmap = nint.Zero; }
                result = factory.GetImage(new NativeSize { Width = 80, Height = 80 }, 0x4, out bitmap);
            }
            Marshal.ThrowExceptionForHR(result);
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, nint.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing lets the bitmap be used on the UI thread even though the worker created it.
            source.Freeze();
            return source;
        }
        finally
        {
            // The finally block frees the GDI bitmap and releases the COM factory on both success
            // and failure.
            if (bitmap != nint.Zero) DeleteObject(bitmap);
            if (factory != null) Marshal.ReleaseComObject(factory);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize
    {
        public int Width;
        public int Height;
    }

    private sealed record Job(string Path, CancellationToken Token, TaskCompletionSource<ImageSource?> Completion);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so Read can check the
        /// result and retry.
        /// </summary>
        [PreserveSig]
        int GetImage(NativeSize size, uint flags, out nint bitmap);
    }
}
