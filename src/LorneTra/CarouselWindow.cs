/*
 * Shows local photos and videos as seven textured cards on an arc in a full-screen 3D viewport,
 * with the current entry in the center. Each move rebuilds the cards from cached posters, then
 * loads images asynchronously from the center outward, and drops any result once a newer rebuild
 * has started. A 33 ms timer does the rest on the UI thread: it eases cards into place,
 * auto-advances, starts the center video after the 0.4 s slide, steps animated photo frames and
 * copies decoded video frames into a bitmap. LibVLC decodes on its own thread, and a lock guards
 * each frame hand-off.
 */
using LibVLCSharp.Shared;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Point = System.Windows.Point;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace LorneTra;

public sealed class CarouselWindow : Window
{
    private readonly Viewport3D viewport = new();
    private readonly MediaEntry[] entries;
    private readonly TextBlock caption = new() { Foreground = Brushes.White, FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Slot runs from -3 to 3 relative to index; only slot 0 plays video or animation.
    /// </summary>
    private readonly List<(GeometryModel3D model, ImageBrush brush, int slot)> cards = [];
    /// <summary>
    /// Downscaled first frames keyed by path, case-insensitively, so rebuilt cards show an image at
    /// once instead of waiting for a reload.
    /// </summary>
    private readonly Dictionary<string, ImageSource> posters = new(StringComparer.OrdinalIgnoreCase);
    private PhotoSequence? animation;
    private int frame, index, generation;
    private double nextFrame, nextCycle, transitionStart, transitionOffset, seconds;
    private bool closed, automatic = true;
    private CancellationTokenSource load = new();
    private readonly int volume;
    private LibVLC? engine;
    private MediaPlayer? video;
    /// <summary>
    /// LibVLC decodes into this unmanaged buffer; pixels, fresh and videoImage are shared with
    /// LibVLC's thread and touched only under pixelLock.
    /// </summary>
    private nint buffer;
    private byte[]? pixels;
    private readonly object pixelLock = new();
    private bool fresh;
    private WriteableBitmap? videoImage;
    private (string source, ImageBrush brush)? pendingVideo;

    public CarouselWindow(IEnumerable<MediaEntry> items, double interval, Action<double> saveInterval, int volume = 75)
    {
        this.volume = Math.Clamp(volume, 0, 100);
        // The index arithmetic divides by the count, so an empty result must throw.
        entries = items.Where(x => x.Kind is "Photo" or "Video" && File.Exists(x.Source)).ToArray();
        if (entries.Length == 0) throw new ArgumentException("Add local images or videos to the library first.");
        // NaN or infinite intervals fall back to 8 seconds; finite ones are held to the slider's 1
        // to 120 range.
        seconds = double.IsFinite(interval) ? Math.Clamp(interval, 1, 120) : 8;
        Title = "DockWave • 3D carousel";
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;
        Background = new SolidColorBrush(Color.FromArgb(242, 2, 4, 9));
        AllowsTransparency = true;
        Grid root = new();
        Content = root;
        viewport.Camera = new PerspectiveCamera(new Point3D(0, 0, 9), new(0, 0, -1), new(0, 1, 0), 55);
        root.Children.Add(viewport);
        StackPanel controls = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(20) };
        Button(controls, "← Previous", () => Move(-1));
        CheckBox auto = new CheckBox { Content = "Auto-cycle", IsChecked = true, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        auto.Click += (_, _) => { automatic = auto.IsChecked == true; nextCycle = clock.Elapsed.TotalSeconds + this.seconds; };
        controls.Children.Add(auto);
        Button(controls, "Next →", () => Move(1));
        Slider slider = new Slider { Minimum = 1, Maximum = 120, Value = seconds, Width = 180, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seconds per carousel item" };
        TextBlock label = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Text = $"{seconds:0} seconds" };
        slider.ValueChanged += (_, _) => { this.seconds = slider.Value; label.Text = $"{this.seconds:0} seconds"; saveInterval(this.seconds); nextCycle = clock.Elapsed.TotalSeconds + this.seconds; };
        controls.Children.Add(slider);
        controls.Children.Add(label);
        Button(controls, "Close (Esc)", Close);
        root.Children.Add(controls);
        caption.VerticalAlignment = VerticalAlignment.Top;
        caption.Margin = new Thickness(30);
        root.Children.Add(caption);
        PreviewMouseWheel += (_, e) => { Move(e.Delta > 0 ? -1 : 1); e.Handled = true; };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); else if (e.Key == Key.Left) Move(-1); else if (e.Key == Key.Right) Move(1); };
        timer.Tick += (_, _) => Tick();
        Loaded += (_, _) => { Build(); timer.Start(); };
        // The timer and pending loads stop before StopFocus releases the player and its unmanaged
        // buffer.
        Closed += (_, _) => { closed = true; timer.Stop(); load.Cancel(); StopFocus(); load.Dispose(); };
    }

    private static void Button(Panel panel, string title, Action action)
    {
        Button button = new() { Content = title, Margin = new Thickness(5) };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
    }

    private void Move(int delta)
    {
        if (closed) return;
        // Adding the length keeps the result non-negative: with 5 entries, index 0 and delta -1
        // give (0 - 1 + 5) % 5 = 4.
        index = (index + delta + entries.Length) % entries.Length;
        // Position reads these to start the layout one slot back in the direction of travel and
        // ease it in.
        transitionOffset = delta;
        transitionStart = clock.Elapsed.TotalSeconds;
        Build();
    }

    /// <summary>
    /// Each call cancels the previous token and bumps generation, so an older Build resuming after
    /// an await stops at its version check instead of writing into the new cards.
    /// </summary>
    private async void Build()
    {
        int version = ++generation;
        load.Cancel();
        load.Dispose();
        load = new CancellationTokenSource();
        var token = load.Token;
        StopFocus();
        cards.Clear();
        viewport.Children.Clear();
        caption.Text = entries[index].Title;
        for (int slot = -3; slot <= 3; slot++)
        {
            ImageBrush brush = new() { Stretch = Stretch.Uniform };
            MeshGeometry3D mesh = new();
            mesh.Positions = [new(-1.65, -1, 0), new(1.65, -1, 0), new(1.65, 1, 0), new(-1.65, 1, 0)];
            mesh.TriangleIndices = [0, 1, 2, 0, 2, 3];
            mesh.TextureCoordinates = [new(0, 1), new(1, 1), new(1, 0), new(0, 0)];
            GeometryModel3D model = new(mesh, new EmissiveMaterial(brush)) { BackMaterial = new EmissiveMaterial(new SolidColorBrush(Color.FromRgb(12, 18, 28))) };
            // Four lengths cover slot -3 even with one entry: with 2 entries, index 0 and slot -3
            // give (0 - 3 + 8) % 2 = 1.
            var item = entries[(index + slot + entries.Length * 4) % entries.Length];
            if (posters.TryGetValue(item.Source, out var poster)) { brush.ImageSource = poster; Fit(model, poster); }
            viewport.Children.Add(new ModelVisual3D { Content = model });
            cards.Add((model, brush, slot));
        }
        Position();
        nextCycle = clock.Elapsed.TotalSeconds + seconds;
        // The center loads first, then slots ±1, ±2, ±3, over a snapshot array.
        foreach (var card in cards.OrderBy(c => Math.Abs(c.slot)).ToArray())
        {
            var item = entries[(index + card.slot + entries.Length * 4) % entries.Length];
            try
            {
                if (item.Kind == "Photo")
                {
                    // Side cards with a cached poster skip decoding; the center always decodes so
                    // its frame sequence is kept for animation.
                    if (card.slot != 0 && card.brush.ImageSource is not null) continue;
                    var sequence = await ImageDecoder.Load(item.Source, token, card.slot != 0);
                    // After each await, a close or a newer Build means these cards are gone, so
                    // the loop stops.
                    if (closed || generation != version) break;
                    card.brush.ImageSource = sequence.Frames[0].Image;
                    RememberPoster(item.Source, sequence.Frames[0].Image);
                    Fit(card.model, sequence.Frames[0].Image);
                    if (card.slot == 0) { animation = sequence; frame = 0; nextFrame = clock.Elapsed.TotalSeconds + sequence.Frames[0].Delay.TotalSeconds; nextCycle = clock.Elapsed.TotalSeconds + seconds; }
                }
                else if (card.slot == 0)
                {
                    // The video is only queued; Tick starts it once the slide has finished.
                    pendingVideo = (item.Source, card.brush);
                }
                else
                {
                    if (card.brush.ImageSource is not null) continue;
                    var image = await VideoThumbnails.Load(item.Source, token);
                    if (closed || generation != version) break;
                    card.brush.ImageSource = image;
                    if (image != null) { RememberPoster(item.Source, image); Fit(card.model, image); }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception error)
            {
                DiagnosticLog.Write("carousel.item-failed", exception: error);
                if (card.slot == 0) caption.Text = item.Title + " • unable to preview";
            }
        }
    }

    private void RememberPoster(string path, ImageSource image)
    {
        // At 14 posters, a new path evicts whichever key the dictionary enumerates first;
        // replacing an existing path evicts nothing.
        if (posters.Count >= 14 && !posters.ContainsKey(path)) posters.Remove(posters.Keys.First());
        if (image is BitmapSource source && Math.Max(source.PixelWidth, source.PixelHeight) > 640)
        {
            // The longest side becomes 640: a 1920 by 1080 image scales by 1/3 to 640 by 360.
            double scale = 640d / Math.Max(source.PixelWidth, source.PixelHeight);
            WriteableBitmap small = new(new TransformedBitmap(source, new ScaleTransform(scale, scale)));
            small.Freeze();
            image = small;
        }
        posters[path] = image;
    }

    private static void Fit(GeometryModel3D model, ImageSource image)
    {
        // The half-width is capped at 1.65 and the half-height follows, so height never exceeds 1:
        // 16:9 gives 1.65 by 0.93, 3:4 gives 0.75 by 1.
        double aspect = image.Width / Math.Max(1, image.Height);
        double width = Math.Min(1.65, aspect), height = width / aspect;
        MeshGeometry3D mesh = (MeshGeometry3D)model.Geometry;
        mesh.Positions = [new(-width, -height, 0), new(width, -height, 0), new(width, height, 0), new(-width, height, 0)];
    }

    private void Position()
    {
        // Progress goes from 0 to 1 over 0.4 s, and the offset decays as (1 - t)^3: halfway
        // through, Move(1) leaves a phase of 0.125 slot.
        double amount = Math.Clamp((clock.Elapsed.TotalSeconds - transitionStart) / 0.4, 0, 1);
        double phase = transitionOffset * Math.Pow(1 - amount, 3);
        foreach (var card in cards)
        {
            // Slots sit 0.72 rad apart on a circle of radius 4.3, with the center at the origin:
            // slot 1 lands at x 2.83, z -1.07.
            double angle = (card.slot + phase) * 0.72;
            Transform3DGroup transform = new();
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new(0, 1, 0), -angle * 180 / Math.PI)));
            transform.Children.Add(new TranslateTransform3D(4.3 * Math.Sin(angle), 0, 4.3 * (Math.Cos(angle) - 1)));
            card.model.Transform = transform;
        }
    }

    private void Tick()
    {
        Position();
        double now = clock.Elapsed.TotalSeconds;
        if (automatic && now >= nextCycle) { Move(1); return; }
        // Nothing below runs until the 0.4 s slide ends, the same length Position uses.
        if (now - transitionStart < .4) return;
        if (pendingVideo is { } pending)
        {
            // Cleared first so that a failing start is not retried on every tick.
            pendingVideo = null;
            try
            {
                StartVideo(pending.source, pending.brush);
                nextCycle = now + seconds;
            }
            catch (Exception error)
            {
                StopFocus();
                caption.Text = entries[index].Title + " • unable to play video";
                DiagnosticLog.Write("carousel.video-failed", exception: error);
            }
        }
        if (animation is { Animated: true } && now >= nextFrame)
        {
            frame = (frame + 1) % animation.Frames.Count;
            cards.First(c => c.slot == 0).brush.ImageSource = animation.Frames[frame].Image;
            nextFrame = now + animation.Frames[frame].Delay.TotalSeconds;
        }
        lock (pixelLock)
            if (fresh && pixels != null && videoImage != null)
            {
                // Stride is 960 pixels times 4 bytes, which is 3840.
                videoImage.WritePixels(new Int32Rect(0, 0, 960, 540), pixels, 3840, 0);
                fresh = false;
            }
    }

    private void StartVideo(string path, ImageBrush brush)
    {
        engine = new LibVLC("--avcodec-hw=none", "--vout=vmem", "--no-video-title-show");
        video = new MediaPlayer(engine) { Volume = volume };
        buffer = Marshal.AllocHGlobal(960 * 540 * 4);
        pixels = new byte[960 * 540 * 4];
        videoImage = new WriteableBitmap(960, 540, 96, 96, PixelFormats.Bgr32, null);
        brush.ImageSource = videoImage;
        // RV32 at 960 by 540 with a 3840-byte pitch matches the buffer and the Bgr32 bitmap, so
        // frames copy without conversion.
        video.SetVideoFormat("RV32", 960, 540, 960 * 4);
        // The lock callback hands LibVLC the buffer as plane 0; the display callback copies it
        // into pixels for Tick, and skips the copy once pixels is cleared.
        video.SetVideoCallbacks(
            (_, planes) => { Marshal.WriteIntPtr(planes, buffer); return IntPtr.Zero; },
            null,
            (_, _) => { lock (pixelLock) if (pixels != null) { Marshal.Copy(buffer, pixels, 0, pixels.Length); fresh = true; } });
        using var media = new Media(engine, path, FromType.FromPath);
        video.Play(media);
    }

    private void StopFocus()
    {
        pendingVideo = null;
        animation = null;
        // The player is stopped and disposed before the buffer is freed, so no callback can still
        // write into it.
        video?.Stop();
        video?.Dispose();
        video = null;
        engine?.Dispose();
        engine = null;
        if (buffer != 0) { Marshal.FreeHGlobal(buffer); buffer = 0; }
        lock (pixelLock) { pixels = null; fresh = false; videoImage = null; }
    }
}
