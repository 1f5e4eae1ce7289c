/*
 * Runs the main media window: it loads saved user state, builds a LibVLC player, and plays
 * library, queue, stream and photo items through Play, which saves the outgoing position,
 * increments playGeneration and either decodes a picture or hands media to the player. Tick runs
 * every 500 ms to update the timeline, apply a pending resume position and periodically remember
 * positions, and Advance picks the next item either from a snapshot of the library list or from
 * the queue. Every state change calls ScheduleSave, which batches writes through a two-second
 * timer into Save. In a dock session, bridge requests are marshalled onto the UI thread, the
 * window is shown or tucked with a height animation, and a timer captures PNG previews while
 * tucked. GPU trouble is handled by marking GPU playback in gpuGuard and, on a native error,
 * replacing the player with a software-decoding one. The closing flag and the lifetime token stop
 * async continuations from touching state after the window closes.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace LorneTra;

public partial class MainWindow : Window
{
    // Audio-only overlay; never changes media playback or decoding.
    private AudioAnalysis? audioAnalysis;

    // DockLite is optional sidecar, never mediaplayer dependency.
    private DockBridge? mediaBridge;
    /// <summary>
    /// Id is either a device index written as text, when the audio analyzer supplies the device
    /// list, or a LibVLC device identifier; the empty Id marks the Windows default entry.
    /// </summary>
    private record AudioDeviceChoice(string Name, string Id);

    /// <summary>
    /// Ticks only after ConfigureDockSession starts it, so a window that is not in a dock session
    /// never captures previews.
    /// </summary>
    private readonly DispatcherTimer previewTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// TakeSnapshot can only write to a file, so each process gets its own temporary PNG path; the
    /// Closed handler added in InitializeMediaExperience deletes it.
    /// </summary>
    private readonly string previewFile = Path.Combine(Path.GetTempPath(), "LorneTra-preview-" + Guid.NewGuid().ToString("N") + ".png");
    /// <summary>
    /// Holds the last successful preview; a failed capture leaves it as it was, and bridge replies
    /// include it only while tucked.
    /// </summary>
    private byte[] previewBytes = [];
    private bool tucked;
    /// <summary>
    /// Holds the text of the most recent preview failure so that the same failure repeated on every
    /// 250 ms tick is logged once.
    /// </summary>
    private string? previewFailure;
    /// <summary>
    /// Revision counter for drawer animations: each AnimateDrawer call increments it, and a
    /// Completed handler whose captured revision no longer matches does nothing, so an older open
    /// or close cannot finish over a newer one.
    /// </summary>
    private int drawerTransition;
    /// <summary>
    /// Set by OpenDrawer when the drawer has to open above its anchor; AnimateDrawer then also
    /// animates Top so the bottom edge stays still while the height changes.
    /// </summary>
    private bool drawerAbove;
    /// <summary>
    /// Non-null only while the modal carousel is open; OpenCarousel reactivates it instead of
    /// opening a second one, and bridge playback commands close it first.
    /// </summary>
    private CarouselWindow? activeCarousel;

    /// <summary>
    /// Opens a modal dialog with one import button per community catalog; each button imports into
    /// the library and records the catalog as a subscription so ManageSubscriptions can refresh it
    /// later.
    /// </summary>
    private async void BrowseCommunity(object sender, RoutedEventArgs e)
    {
        var window = new Window { Title = "More community TV", Owner = this, Width = 600, Height = 360, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Surface") };
        var panel = new StackPanel { Margin = new Thickness(20) };
        var help = new TextBlock { Text = "Community directories contain many public stream links. Unlike the checked starter stations, imported entries have not been individually playback-tested here. Links may be unavailable or region-restricted. No subscription or access restrictions are bypassed.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 4, 4, 16) };
        panel.Children.Add(help);
        // Each pair is a display title and a catalog address; the title also becomes the
        // subscription title.
        var sources = new[] { ("Free-TV international catalog", "https://raw.githubusercontent.com/Free-TV/IPTV/master/playlist.m3u8"), ("IPTV-org worldwide catalog", "https://iptv-org.github.io/iptv/index.m3u") };
        foreach (var (title, source) in sources)
        {
            var button = new Button { Content = "Import " + title };
            panel.Children.Add(button); // exact status remains visible here, not in the player status
            button.Click += async (_, _) =>
            {
                // The button stays disabled during the load so repeated clicks cannot start
                // parallel imports of the same catalog; the finally block enables it again after
                // success or failure.
                button.IsEnabled = false; help.Text = "Loading community catalog…";
                try
                {
                    var text = await Imports.Read(source, lifetime.Token);
                    var entries = await Task.Run(() => Imports.Playlist(text, source).Where(x => Uri.TryCreate(x.Source, UriKind.Absolute, out var u) && u.Scheme == "https" && string.IsNullOrEmpty(u.UserInfo) && !u.IsLoopback).Select(x => x with { Group = x.Group + " · Community / unverified" }).ToList(), lifetime.Token);
                    // The owner window may have closed during the awaits, and its Closed handler
                    // has already saved, so state is not changed after that.
                    if (closing) return;
                    // The count is taken before adding because AddToLibrary skips sources that are
                    // already present and stops at the library limit, so the difference is the
                    // number actually added.
                    int before = state.Library.Count; AddToLibrary(entries);
                    // The kind "community IPTV" is what ManageSubscriptions checks to apply the
                    // same https filter and unverified label when this catalog is refreshed.
                    state.Feeds = Subscriptions.Upsert(state.Feeds, new(title, source, "community IPTV", DateTimeOffset.UtcNow)); ScheduleSave();
                    help.Text = $"Added {state.Library.Count - before} entries without removing existing media. Browse Live TV and search by country or name. These additional links are not playback-verified.";
                }
                catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidDataException or HttpRequestException or ArgumentException) { help.Text = "The directory could not be loaded. Your library is unchanged."; }
                finally { button.IsEnabled = true; }
            };
        }
        // ShowDialog blocks this handler, but the dialog's own button handlers and their awaits
        // still run in the nested message loop.
        window.Content = panel; window.ShowDialog();
    }
    /// <summary>
    /// Called once from the constructor after the player exists; it creates the analyzer and builds
    /// the extra settings controls in code inside the settings page, so SettingsPage.Content must
    /// be a StackPanel.
    /// </summary>
    private void InitializeMediaExperience()
    {
        // If the analyzer cannot be created, the failure is only logged and audioAnalysis stays
        // null, which also makes AudioSettings list LibVLC output devices instead.
        try { audioAnalysis = new AudioAnalysis(player) { Volume = state.Volume / 100.0f }; Analyzer.Source = audioAnalysis; Analyzer.Playing = () => player.IsPlaying; }
        catch (Exception ex) { DiagnosticLog.Write("analyzer.init-failed", exception: ex); }
        var stack = (StackPanel)SettingsPage.Content;
        var recovery = new Button { Content = "Use software safe mode now", HorizontalAlignment = HorizontalAlignment.Left };
        recovery.Click += async (_, _) =>
        {
            // Setting the picker also raises AccelerationChanged, which saves the same value; the
            // saved mode governs the next start.
            state.VideoAccelerationMode = "Software decoding"; AccelerationPicker.SelectedItem = state.VideoAccelerationMode; ScheduleSave();
            // Only when GPU decoding is currently preferred is the player replaced now: with an
            // item loaded RetrySoftware replays it from its position, otherwise
            // UseSoftwarePlayback just swaps the player. When software decoding is already active
            // only the setting changes.
            if (gpuPreferred) { if (current != null) await RetrySoftware(); else UseSoftwarePlayback(); }
            Say("Software safe mode enabled and saved. GPU preference remains available in Settings.");
        };
        // Index 1 and then index 2 place the recovery button and the advanced panel directly after
        // the first child of the settings stack.
        stack.Children.Insert(1, recovery);
        var advanced = new StackPanel { Margin = new Thickness(0, 18, 0, 18) };
        stack.Children.Insert(2, advanced);
        void Heading(string text) => advanced.Children.Add(new TextBlock { Text = text, Margin = new Thickness(3, 12, 3, 4), TextWrapping = TextWrapping.Wrap });
        // Builds a labelled slider whose starting value is clamped into range; a non-finite stored
        // value such as NaN starts at the minimum. For example a stored sensitivity of 10 shows as
        // 6.
        void Slider(string label, double min, double max, double value, Action<double> save)
        {
            Heading(label);
            var item = new Slider { Minimum = min, Maximum = max, Value = double.IsFinite(value) ? Math.Clamp(value, min, max) : min, ToolTip = label };
            // Each change writes through save, reapplies the settings and restarts the save timer,
            // so a long drag produces one disk write two seconds after it stops.
            item.ValueChanged += (_, _) => { save(item.Value); ApplyExperience(); ScheduleSave(); };
            advanced.Children.Add(item);
        }
        Heading("AUDIO VISUALIZER • responds only to this player's audio");
        // A stored style that is not in AudioVisualizer.Styles falls back to "Analog VU".
        var styles = new ComboBox { ItemsSource = AudioVisualizer.Styles, SelectedItem = Array.IndexOf(AudioVisualizer.Styles, state.VisualizerStyle) >= 0 ? state.VisualizerStyle : "Analog VU" };
        styles.SelectionChanged += (_, _) => { state.VisualizerStyle = (string)styles.SelectedItem; ApplyExperience(); ScheduleSave(); };
        advanced.Children.Add(styles);
        Slider("Analyzer sensitivity", .25, 6, state.AnalyzerSensitivity, v => state.AnalyzerSensitivity = v);
        Slider("Needle / motion response", .25, 3, state.AnalyzerSpeed, v => state.AnalyzerSpeed = v);
        void Check(string name, bool initial, Action<bool> save)
        {
            var check = new CheckBox { Content = name, IsChecked = initial };
            check.Click += (_, _) => { save(check.IsChecked == true); ApplyExperience(); ScheduleSave(); };
            advanced.Children.Add(check);
        }
        Check("Separate stereo channels", state.AnalyzerStereo, v => state.AnalyzerStereo = v);
        Check("Peak hold", state.AnalyzerPeakHold, v => state.AnalyzerPeakHold = v);
        Slider("Animated background contrast", 0, 2, state.BackgroundContrast, v => state.BackgroundContrast = v);
        Slider("Background speed (0.1–4×)", .1, 4, state.BackgroundSpeed, v => state.BackgroundSpeed = v);
        Check("Chrome trim on buttons and panels", state.ChromeTrim, v => state.ChromeTrim = v);
        Slider("Slideshow seconds per image / GIF", 1, 120, state.SlideSeconds, v => state.SlideSeconds = v);
        Slider("3D carousel seconds per item", 1, 120, state.CarouselSeconds, v => state.CarouselSeconds = v);
        var carousel = new Button { Content = "Open 3D media carousel", ToolTip = "Images, animated GIFs and videos • mouse wheel to rotate" };
        carousel.Click += (_, _) => OpenCarousel(); advanced.Children.Add(carousel);
        var carouselTop = new Button { Content = "3D carousel" };
        carouselTop.Click += (_, _) => OpenCarousel();
        ((StackPanel)((ScrollViewer)NavigationPanel.Children[1]).Content).Children.Insert(2, carouselTop);
        Check("Pause when drawer is tucked away", state.PauseWhenTucked, v => state.PauseWhenTucked = v);
        Heading("CUSTOM COLORS • #RRGGBB; leave blank to use the palette");
        // Color boxes are validated when focus leaves rather than per keystroke; blank text is
        // stored to mean the palette colour, and invalid text is neither saved nor applied.
        void Color(string label, string initial, Action<string> save)
        {
            Heading(label);
            var box = new TextBox { Text = initial };
            box.LostFocus += (_, _) =>
            {
                if (box.Text.Length == 0 || Appearance.ValidColor(box.Text)) { save(box.Text); ApplyExperience(); ScheduleSave(); }
                else Say("Use a six-digit color such as #40DFFF.");
            };
            advanced.Children.Add(box);
        }
        Color("Accent / analyzer", state.CustomAccent, v => state.CustomAccent = v);
        Color("Window surface", state.CustomSurface, v => state.CustomSurface = v);
        Color("Text", state.CustomText, v => state.CustomText = v);
        // Applies the stored settings once so the analyzer and slide interval match them before
        // any control is touched.
        ApplyExperience();
        // The handler is attached here but previewTimer is started only in ConfigureDockSession.
        previewTimer.Tick += (_, _) => CapturePreview();
        // Removes the temporary snapshot on close; an IOException, for example from a locked file,
        // is ignored.
        Closed += (_, _) => { try { File.Delete(previewFile); } catch (IOException) { } };
    }
    /// <summary>
    /// Pushes the visual settings from state into the analyzer, the slideshow timer and the
    /// appearance resources; it runs after every setting change made in the advanced panel.
    /// </summary>
    private void ApplyExperience()
    {
        Analyzer.Mode = state.VisualizerStyle;
        Analyzer.Sensitivity = state.AnalyzerSensitivity;
        Analyzer.MotionSpeed = state.AnalyzerSpeed;
        Analyzer.Stereo = state.AnalyzerStereo;
        Analyzer.PeakHold = state.AnalyzerPeakHold;
        // The slideshow interval is clamped to 1–120 seconds and a non-finite value uses 6; for
        // example 0.5 becomes 1 second and 300 becomes 120.
        slideTimer.Interval = TimeSpan.FromSeconds(double.IsFinite(state.SlideSeconds) ? Math.Clamp(state.SlideSeconds, 1, 120) : 6);
        Appearance.Apply(state);
    }

    /// <summary>
    /// Puts the window into dock-drawer mode. The token must parse as a GUID written as 32 hex
    /// digits without dashes, otherwise ArgumentException is thrown before the window is changed.
    /// </summary>
    public void ConfigureDockSession(string token)
    {
        if (!Guid.TryParseExact(token, "N", out _)) throw new ArgumentException("Invalid dock session");
        Title = "DockWave • DockLite drawer"; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResizeWithGrip; WindowStartupLocation = WindowStartupLocation.Manual;
        var hide = new Button { Content = "Tuck into dock", ToolTip = "Keep playback running in DockLite's mini-screen" };
        hide.Click += (_, _) => TuckDrawer();
        ((StackPanel)HeaderBar.Children[1]).Children.Add(hide);
        // The first callback handles a bridge request; the whole handler runs through
        // Dispatcher.InvokeAsync because it touches WPF controls and the player, and the reply is
        // built after the command has run on the UI thread.
        mediaBridge = new DockBridge(token,
            async request => await Dispatcher.InvokeAsync(() =>
            {
                // The carousel is modal and paused playback; closing it first lets play, next and
                // previous act on the main player.
                if (request.Command is "toggle" or "play" or "next" or "previous") activeCarousel?.Close();
                switch (request.Command)
                {
                    // Toggle opens the drawer when it is tucked or hidden and tucks it otherwise;
                    // unknown commands fall through and only produce a reply.
                    case "toggle": if (tucked || !IsVisible) OpenDrawer(request); else TuckDrawer(); break;
                    case "show": OpenDrawer(request); break;
                    case "play": TogglePlayback(this, new RoutedEventArgs()); break;
                    case "next": Advance(1, false); break;
                    case "previous": Advance(-1, false); break;
                }
                // The reply carries the current title, the tucked flag and the preview bytes only
                // while tucked; otherwise an empty array is sent.
                return new BridgeReply(NowTitle.Text, tucked, tucked ? previewBytes : Array.Empty<byte>());
            }),
            () => Dispatcher.BeginInvoke(() => { if (!closing) { tucked = false; Show(); Activate(); } }));
        previewTimer.Start();
    }

    /// <summary>
    /// Runs on each previewTimer tick but does work only while tucked with an item loaded; audio
    /// kinds render the analyzer, photos are scaled from the displayed bitmap, and everything else
    /// uses a VLC snapshot.
    /// </summary>
    private void CapturePreview()
    {
        if (!tucked || current == null) return;
        try
        {
            if (current.Kind is "Music" or "Radio" or "Podcast") previewBytes = Png(Analyzer.RenderPreview());
            else if (current.Kind == "Photo")
            {
                if (Photo.Source is not BitmapSource photo) return;
                // The scale fits the photo inside 320×180 without enlarging it; for example
                // 1920×1080 gives min(1, min(0.1667, 0.1667)) ≈ 0.167, producing about 320×180,
                // while a 200×100 image keeps scale 1.
                double scale = Math.Min(1, Math.Min(320.0 / photo.PixelWidth, 180.0 / photo.PixelHeight));
                previewBytes = Png(new TransformedBitmap(photo, new ScaleTransform(scale, scale)));
            }
            else if (player.TakeSnapshot(0, previewFile, 320, 180)) previewBytes = File.ReadAllBytes(previewFile);
            else Failed("snapshot", null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or ArgumentException)
        { Failed(ex.GetType().Name + ": " + ex.Message, ex); }
        // Encodes one bitmap frame as PNG into memory and returns the bytes.
        static byte[] Png(BitmapSource image)
        {
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream(); encoder.Save(stream); return stream.ToArray();
        }
        // The last preview stays; each distinct failure is logged once.
        void Failed(string failure, Exception? ex)
        {
            // Only a failure text different from the last one is logged; the last good preview
            // stays in previewBytes.
            if (failure == previewFailure) return;
            previewFailure = failure; DiagnosticLog.Write("preview.failed", current, ex);
        }
    }

    /// <summary>
    /// Sets tucked first so CapturePreview starts producing previews and bridge replies carry them,
    /// then optionally pauses and animates the drawer closed.
    /// </summary>
    private void TuckDrawer()
    {
        tucked = true;
        // With the pause option, the player is paused only if it is playing, while both photo
        // timers are stopped either way.
        if (state.PauseWhenTucked) { if (player.IsPlaying) player.Pause(); slideTimer.Stop(); photoTimer.Stop(); }
        AnimateDrawer(false);
    }

    /// <summary>
    /// Opens the 3D carousel modally and, after it closes, resumes only the playback that was
    /// running before it opened.
    /// </summary>
    private void OpenCarousel()
    {
        if (activeCarousel != null) { activeCarousel.Activate(); return; }
        // Requires at least one photo or video entry whose source exists as a local file; web
        // entries fail File.Exists.
        if (!state.Library.Any(x => x.Kind is "Photo" or "Video" && File.Exists(x.Source)))
        { Say("Add local images or videos to the library first."); return; }
        bool wasPlaying = player.IsPlaying, wasPhotoTimer = photoTimer.IsEnabled, wasSlideshow = slideTimer.IsEnabled;
        // Snapshot of playGeneration: if anything starts a new item or stops playback while the
        // carousel is open, the generation changes and the old playback is not resumed.
        int generation = playGeneration;
        if (wasPlaying) player.Pause(); photoTimer.Stop(); slideTimer.Stop();
        // The callback saves a changed carousel interval straight into state, and the carousel
        // also receives the current volume.
        var window = new CarouselWindow(state.Library, state.CarouselSeconds, value => { state.CarouselSeconds = value; ScheduleSave(); }, state.Volume) { Owner = this };
        activeCarousel = window;
        try { window.ShowDialog(); }
        finally
        {
            activeCarousel = null;
            // Resumes only if the window is not closing, nothing else took over playback, and the
            // drawer is not tucked with pause-when-tucked enabled.
            if (!closing && generation == playGeneration && !(tucked && state.PauseWhenTucked))
            {
                if (wasPlaying) player.Play();
                if (wasPhotoTimer) photoTimer.Start();
                if (wasSlideshow) slideTimer.Start();
            }
        }
    }

    /// <summary>
    /// Shows the drawer next to the dock anchor described by the request. Removing the animations
    /// with null lets the new size and position act as base values, and the shell is returned to
    /// stretching.
    /// </summary>
    private void OpenDrawer(BridgeRequest request)
    {
        BeginAnimation(HeightProperty, null); BeginAnimation(TopProperty, null); Shell.Height = double.NaN; Shell.VerticalAlignment = VerticalAlignment.Stretch;
        tucked = false;
        var workArea = SystemParameters.WorkArea;
        // The drawer aims for 1100×720 and minimums of 880×600, each reduced to the work area size
        // on smaller screens.
        Width = Math.Min(1100, workArea.Width); Height = Math.Min(720, workArea.Height); MinWidth = Math.Min(880, workArea.Width); MinHeight = Math.Min(600, workArea.Height);
        // A non-finite anchor coordinate falls back to the top-left of the work area.
        double left = double.IsFinite(request.X) ? request.X : workArea.Left, top = double.IsFinite(request.Y) ? request.Y : workArea.Top;
        // On a vertical dock the drawer opens beside the anchor: to its right when the anchor is
        // in the left half, otherwise to its left. On a horizontal dock it lines up with the
        // anchor's left edge. Math.Max keeps the upper clamp bound no lower than the lower one.
        // Example: work area 0–1920, Width 1100, vertical anchor at x=1860 → right half → Left =
        // 760.
        Left = Math.Clamp(request.Vertical ? (left < workArea.Left + workArea.Width / 2 ? left + request.Width : left - Width) : left, workArea.Left, Math.Max(workArea.Left, workArea.Right - Width));
        // Above is chosen only on a horizontal dock whose drawer would overflow the bottom.
        // Example: bottom 1040, anchor top 980, anchor height 60, Height 720 → 1760 > 1040 →
        // above, so Top = 980 − 720 = 260.
        drawerAbove = !request.Vertical && top + request.Height + Height > workArea.Bottom;
        Top = Math.Clamp(request.Vertical ? top : drawerAbove ? top - Height : top + request.Height, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - Height));
        Show(); Activate(); AnimateDrawer(true);
    }

    /// <summary>
    /// Animates the window height between 1 and its full height over 280 ms, hiding the window when
    /// a closing animation completes; the Completed handler puts back the real height, top and
    /// minimum height.
    /// </summary>
    private void AnimateDrawer(bool opening)
    {
        int revision = ++drawerTransition;
        // With reduced motion, or before the window is loaded, there is no animation: tucking
        // hides immediately and opening just shows.
        if (state.ReducedMotion || !IsLoaded) { Clip = null; if (!opening) Hide(); return; }
        // Base values ignore running animations, so height and top are the settled size and
        // position set by OpenDrawer or by the last completed animation.
        double height = (double)GetAnimationBaseValue(HeightProperty), top = (double)GetAnimationBaseValue(TopProperty);
        double minimum = Math.Min(600, SystemParameters.WorkArea.Height);
        BeginAnimation(HeightProperty, null); BeginAnimation(TopProperty, null);
        Clip = null;
        // MinHeight is cleared so the height can shrink toward 1; the Completed handler restores
        // the work-area-limited minimum.
        MinHeight = 0;
        // The shell is fixed at full content height and top-aligned, so during the animation the
        // content is cut off instead of being laid out again on every frame.
        Shell.Height = Math.Max(1, height - Shell.Margin.Top - Shell.Margin.Bottom);
        Shell.VerticalAlignment = VerticalAlignment.Top;
        var animation = new DoubleAnimation(opening ? 1 : height, opening ? height : 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        animation.Completed += (_, _) =>
        {
            // A newer animation or a closing window makes this completion stale, so it does
            // nothing.
            if (revision != drawerTransition || closing) return;
            if (!opening) Hide(); BeginAnimation(HeightProperty, null); BeginAnimation(TopProperty, null);
            Height = height; Top = top; MinHeight = minimum; Shell.Height = double.NaN; Shell.VerticalAlignment = VerticalAlignment.Stretch;
        };
        // When the drawer sits above its anchor, Top moves in step with the height so the bottom
        // edge stays at top + height − 1; opening from a collapsed height of 1 starts Top there
        // and moves it up to top.
        if (drawerAbove) BeginAnimation(TopProperty, new DoubleAnimation(opening ? top + height - 1 : top, opening ? top : top + height - 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = animation.EasingFunction });
        BeginAnimation(HeightProperty, animation);
    }

    /// <summary>
    /// Creating the folder first means the shell can open it even before any log was written; an
    /// existing folder is left as it is.
    /// </summary>
    private void OpenLogs(object sender, RoutedEventArgs e)
    {
        try { Directory.CreateDirectory(DiagnosticLog.Folder); Process.Start(new ProcessStartInfo(DiagnosticLog.Folder) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { Say("Could not open the log folder."); }
    }

    /// <summary>
    /// Modal dialog that edits state.LibraryFolders and runs manual scans; the list shows array
    /// copies, so it is reassigned after each change to show the new contents.
    /// </summary>
    private void ManageLibraryFolders(object sender, RoutedEventArgs e)
    {
        var dialog = new Window { Title = "Library folders", Owner = this, Width = 720, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Surface") };
        var panel = new DockPanel { Margin = new Thickness(18) };
        var list = new ListBox { ItemsSource = state.LibraryFolders.ToArray() };
        var status = new TextBlock { Text = "Save folders, then scan for new media. Subfolders are included; inaccessible folders and links are skipped. Existing items and files are never removed. Scans are manual.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 4, 4, 12) };
        DockPanel.SetDock(status, Dock.Top); panel.Children.Add(status);
        var buttons = new WrapPanel(); DockPanel.SetDock(buttons, Dock.Bottom); panel.Children.Add(buttons);
        panel.Children.Add(list);
        var add = new Button { Content = "Add folder" }; var remove = new Button { Content = "Untrack folder" }; var selected = new Button { Content = "Scan selected" }; var all = new Button { Content = "Scan all folders" };
        var cancel = new Button { Content = "Cancel scan", IsEnabled = false };
        foreach (var button in new[] { add, remove, selected, all, cancel }) buttons.Children.Add(button);
        // scan is non-null while a scan runs and also blocks a second scan; closed tells a running
        // scan to stop updating, and closing the dialog cancels it.
        CancellationTokenSource? scan = null; bool closed = false;
        dialog.Closed += (_, _) => { closed = true; scan?.Cancel(); };
        add.Click += (_, _) =>
        {
            // The folder picker is owned by this dialog; returning early on anything but a
            // confirmed pick leaves the list unchanged.
            if (new OpenFolderDialog { Title = "Save a library folder" } is not { } pick || pick.ShowDialog(dialog) != true) return;
            // Duplicates are compared without regard to case, and adds beyond 500 folders are
            // silently ignored while the list is still refreshed and saved.
            if (!state.LibraryFolders.Contains(pick.FolderName, StringComparer.OrdinalIgnoreCase) && state.LibraryFolders.Count < 500) state.LibraryFolders.Add(pick.FolderName);
            list.ItemsSource = state.LibraryFolders.ToArray(); ScheduleSave();
        };
        // Untracking removes only the saved folder string; library entries found in it stay.
        remove.Click += (_, _) => { if (list.SelectedItem is string folder) { state.LibraryFolders.Remove(folder); list.ItemsSource = state.LibraryFolders.ToArray(); ScheduleSave(); status.Text = "Folder untracked. Its files and existing library items are unchanged."; } };
        cancel.Click += (_, _) => scan?.Cancel();
        // Scans the given folders one after another and reports how many new items appeared and
        // how many folders failed.
        async Task Scan(string[] folders)
        {
            if (scan != null || folders.Length == 0) return;
            // Linked to lifetime so closing the main window also cancels the scan.
            scan = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            foreach (var button in new[] { add, remove, selected, all }) button.IsEnabled = false; cancel.IsEnabled = true;
            int before = state.Library.Count, unavailable = 0;
            try
            {
                for (int i = 0; i < folders.Length; i++)
                {
                    status.Text = $"Scanning folder {i + 1} of {folders.Length}…"; DiagnosticLog.Write("scan.start", detail: DiagnosticLog.MediaId(folders[i]));
                    // A folder that throws an IO, access or argument error is counted and the loop
                    // moves on; cancellation is not caught here and leaves the loop. If the dialog
                    // or window closed during the scan the method returns, and the finally block
                    // still cleans up.
                    try { await ScanFolderIncrementally(folders[i], scan.Token); if (closed || closing) return; DiagnosticLog.Write("scan.complete", detail: $"library={state.Library.Count}"); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { unavailable++; DiagnosticLog.Write("scan.failed", exception: ex); }
                }
                status.Text = $"Scan complete: {state.Library.Count - before:N0} new items; {unavailable} folders unavailable. Videos are imported first. Library capacity: {UserState.LibraryLimit:N0}; existing media was preserved.";
            }
            catch (OperationCanceledException) { status.Text = "Scan cancelled. Completed batches are kept."; DiagnosticLog.Write("scan.cancelled"); }
            finally { scan.Dispose(); scan = null; foreach (var button in new[] { add, remove, selected, all }) button.IsEnabled = true; cancel.IsEnabled = false; }
        }
        selected.Click += async (_, _) => { if (list.SelectedItem is string folder) await Scan([folder]); };
        all.Click += async (_, _) => await Scan(state.LibraryFolders.ToArray());
        dialog.Content = panel; dialog.ShowDialog();
    }
    private void SortLibrary(object sender, RoutedEventArgs e)
    {
        // The ready check keeps control initialisation in the constructor from overwriting the
        // saved sort; the chosen mode and direction are stored, then the list is re-sorted.
        if (!ready) return; state.LibrarySort = LibrarySortPicker.SelectedItem as string ?? "Added order"; state.LibrarySortDescending = DescendingSort.IsChecked == true; Refresh(); ScheduleSave();
    }

    /// <summary>
    /// The same button starts and cancels: if a details scan is running, a click cancels it and
    /// returns.
    /// </summary>
    private async void ScanLibraryDetails(object sender, RoutedEventArgs e)
    {
        if (metadataScan != null) { metadataScan.Cancel(); return; }
        // Only local entries of the list as currently filtered and sorted are scanned, taken as a
        // snapshot so later filtering does not change the set.
        var items = LibraryList.Items.Cast<MediaEntry>().Where(x => !Imports.IsWeb(x.Source)).ToArray();
        metadataScan = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); var token = metadataScan.Token;
        ScanDetailsButton.Content = "Cancel details scan";
        try
        {
            Say($"Reading file sizes and dates for {items.Length:N0} items…");
            // File size and date reads run on the thread pool, checking cancellation before each
            // item.
            await Task.Run(() => { foreach (var item in items) { token.ThrowIfCancellationRequested(); LibraryOrganization.ReadFileDetails(item); } }, token);
            if (closing) return;
            Refresh(); ScheduleSave();
            // Duration is probed only for video and music items whose duration is still unknown.
            var candidates = items.Where(x => x.Kind is "Video" or "Music" && x.DurationMs == null).ToArray();
            for (int i = 0; i < candidates.Length; i++)
            {
                // Each probe waits for BackgroundWork.YieldToPlayback first, then gets a 1500 ms
                // local-only parse.
                token.ThrowIfCancellationRequested(); await BackgroundWork.YieldToPlayback(token);
                Say($"Reading duration {i+1:N0} of {candidates.Length:N0}… (Cancel details scan to stop)");
                var item = candidates[i];
                try { using var media = new Media(vlc, item.Source, FromType.FromPath); await media.Parse(MediaParseOptions.ParseLocal, 1500, token); if (media.Duration > 0) item.DurationMs = media.Duration; }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException) { DiagnosticLog.Write("metadata.duration-failed", item, ex); }
                // The list refreshes and saves at items 0, 25, 50 and so on, so progress shows
                // without a refresh per item.
                if (i % 25 == 0 && !closing) { Refresh(); ScheduleSave(); }
            }
            Say("Library details updated. Unknown durations may require an unsupported decoder or a longer probe.");
        }
        catch (OperationCanceledException) { if (!closing) Say("Details scan cancelled. Completed metadata has been kept."); }
        finally { metadataScan.Dispose(); metadataScan = null; if (!closing) { ScanDetailsButton.Content = "Scan size / duration"; Refresh(); ScheduleSave(); } }
    }
    /// <summary>
    /// The semaphore allows one folder scan at a time even when the dialog, AddFolder and other
    /// scans overlap; waiting for it also observes the token.
    /// </summary>
    private async Task ScanFolderIncrementally(string folder, CancellationToken token)
    {
        // Scans may overlap; one worker updates shared metadata at a time.
        await folderScanGate.WaitAsync(token);
        try { await ScanFolderBatches(folder, token); }
        finally { folderScanGate.Release(); }
    }

    /// <summary>
    /// Builds a case-insensitive map from local source path to its first library entry, and hands
    /// IncrementalScan.Run the known size and modification time of each path.
    /// </summary>
    private async Task ScanFolderBatches(string folder, CancellationToken token)
    {
        var existing = state.Library.Where(x => !Imports.IsWeb(x.Source)).GroupBy(x => x.Source, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        var previous = existing.ToDictionary(x => x.Key, x => (x.Value.SizeBytes, x.Value.ModifiedUtc), StringComparer.OrdinalIgnoreCase);
        // expectedCount detects library changes made by other code between batches; refresh
        // throttles list redraws.
        int expectedCount = state.Library.Count; var refresh = Stopwatch.StartNew();
        try
        {
            // Each batch is applied on the UI thread; the callback returns the dispatcher
            // operation's Task, which completes once the batch is in the library.
            await IncrementalScan.Run(folder, previous, batch => Dispatcher.InvokeAsync(() =>
            {
                if (closing || token.IsCancellationRequested) return;
                // Only the count is compared: if the library size differs from the size after the
                // last batch, the path map is rebuilt before matching.
                if (state.Library.Count != expectedCount) existing = state.Library.Where(x => !Imports.IsWeb(x.Source)).GroupBy(x => x.Source, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
                foreach (var item in batch)
                {
                    // A known path gets its new size and date, and its duration is cleared so a
                    // later details scan probes it again. An unknown path is added only while the
                    // library is under UserState.LibraryLimit; beyond that it is dropped.
                    if (existing.TryGetValue(item.Source, out var current)) { current.SizeBytes = item.SizeBytes; current.ModifiedUtc = item.ModifiedUtc; current.DurationMs = null; }
                    else if (state.Library.Count < UserState.LibraryLimit) { state.Library.Add(item); existing[item.Source] = item; }
                }
                expectedCount = state.Library.Count;
                // First batches appear promptly; refreshes after 250 ms keep scrolling and search smooth.
                if (refresh.ElapsedMilliseconds >= 250) { Refresh(); refresh.Restart(); }
                ScheduleSave();
            }).Task, token);
        }
        finally { if (!closing) { Refresh(); ScheduleSave(); } }
    }
    /// <summary>
    /// tracksLoading is true while RefreshTracks fills the track boxes, so their selection handlers
    /// do not send the same tracks back to the player.
    /// </summary>
    private bool tracksLoading;private bool fullscreen;
    private bool mini;
    /// <summary>
    /// normalBounds holds the window position and size from before mini mode so leaving it restores
    /// them.
    /// </summary>
    private Rect normalBounds;
    private WindowState oldWindowState;
    /// <summary>
    /// VLC raises these events off the UI thread, so each is queued onto the dispatcher. The
    /// ReferenceEquals check ignores events from a player that UseSoftwarePlayback replaced, and
    /// the state check ignores events that no longer match the player's current state.
    /// </summary>
    private void WirePlaybackEvents(MediaPlayer source)
    {
        // A natural end clears the GPU marker and advances with ended set, which also drops the
        // saved position.
        source.EndReached += (_, _) => Dispatcher.BeginInvoke(() => { if (!closing && ReferenceEquals(player, source) && source.State == VLCState.Ended) { gpuGuard.Clear(); Advance(1, true); } });
        source.EncounteredError += (_, _) => Dispatcher.BeginInvoke(async () =>
        {
            if (closing || !ReferenceEquals(player, source) || source.State != VLCState.Error) return;
            DiagnosticLog.Write("media.native-error", current);
            // While GPU decoding is preferred, an error on a non-audio, non-photo item is retried
            // once with software decoding; after the switch gpuPreferred is false, so a second
            // error shows the message.
            if (gpuPreferred && current?.Kind is not ("Photo" or "Music" or "Radio" or "Podcast")) { await RetrySoftware(); return; }
            gpuGuard.Clear(); pendingResume = 0; Say("Could not play this item. Check the file, stream address, connection, or required codec.");
        });
    }
    /// <summary>
    /// Replaces the player with one built on a new LibVLC that has hardware decoding off and GDI
    /// video output. Both are created before the old player is touched, so if creation throws the
    /// old player keeps running.
    /// </summary>
    private void UseSoftwarePlayback()
    {
        var fallback = new LibVLC("--no-video-title-show", "--no-media-library", "--no-metadata-network-access", "--avcodec-hw=none", "--vout=wingdi");
        MediaPlayer replacement;
        try { replacement = new MediaPlayer(fallback) { EnableHardwareDecoding = false }; }
        catch { fallback.Dispose(); throw; }
        gpuPreferred = false;
        // The analyzer is told to shut down before the player is stopped and disposed, and is
        // disposed after it, the same order the Closed handler uses.
        audioAnalysis?.BeginShutdown();
        Video.MediaPlayer = null; player.Stop(); player.Dispose(); audioAnalysis?.Dispose();
        fallbackVlc = fallback; fallbackVlc.Log += playbackDiagnostics.OnLog;
        player = replacement; Video.MediaPlayer = player;
        // Events, the equalizer, the volume and the speed were set on the old player, so all are
        // applied again to the new one.
        WirePlaybackEvents(player); ApplyEqualizer(); player.Volume = state.Volume;
        // The rate is reapplied only when the speed picker holds a double.
        if (Speed.SelectedItem is double rate) player.SetRate((float)rate);
        // The analyzer is recreated for the new player; if that fails it stays null and the
        // analyzer shows no source.
        audioAnalysis = null;
        Analyzer.Source = null;
        try
        {
            audioAnalysis = new AudioAnalysis(player) { Volume = state.Volume / 100.0f };
            Analyzer.Source = audioAnalysis;
            Analyzer.Playing = () => player.IsPlaying;
        }
        catch (Exception ex) { DiagnosticLog.Write("audio.analyzer-unavailable", exception: ex); }
        gpuGuard.Clear(); DiagnosticLog.Write("video.software-fallback", current);
    }
    /// <summary>
    /// Replays the current item in software, starting from the larger of an unapplied resume
    /// position and the current time. For example, a resume of 120000 ms that was never applied
    /// while the time is 0 restarts at 120000. pendingResume is set after Play because Play resets
    /// it from saved positions.
    /// </summary>
    private async Task RetrySoftware()
    {
        if (!gpuPreferred || current == null || closing) return;
        var item = current; long resume = Math.Max(pendingResume, Math.Max(0, player.Time));
        UseSoftwarePlayback(); await Play(item); pendingResume = resume;
        Say("GPU-preferred playback failed. Retrying with software decoding for this session.");
    }

    // Speculative disk work waits 400 ms and parallels playback.
    private async void PrefetchNextPhoto()
    {
        // NextIndex is asked for the non-shuffled next item, so with Shuffle on nothing is
        // prefetched.
        if (state.Shuffle || closing) return;
        // Uses the library snapshot in library mode and a copy of the queue otherwise.
        var playback = playingLibrary ? libraryPlayback : queue.ToArray();
        int next = PlaybackQueue.NextIndex(playback, playingLibrary ? libraryIndex : queueIndex, 1, false, state.Repeat);
        // Prefetch applies only when the next item exists and is a local photo.
        if (next < 0 || playback[next].Kind != "Photo" || Imports.IsWeb(playback[next].Source)) return;
        string file = playback[next].Source;
        // The previous prefetch is cancelled and released, so only the next photo's decode runs.
        prefetch?.Cancel(); prefetch?.Dispose();
        var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        prefetch = source; var token = source.Token;
        // The 400 ms delay lets quick presses of Next cancel the work before any disk access.
        // Files over 16777216 bytes (16 MiB) are skipped, and the decoded result is not kept here.
        try { await Task.Delay(400, token); await BackgroundWork.YieldToPlayback(token); if (new FileInfo(file).Length <= 16777216) await ImageDecoder.Load(file, token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { DiagnosticLog.Write("image.prefetch-skipped", exception: ex); }
    }
    /// <summary>
    /// Only saves the mode; the constructor reads it to build LibVLC, so it takes effect on the
    /// next start.
    /// </summary>
    private void AccelerationChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready) return;
        state.VideoAccelerationMode = AccelerationPicker.SelectedItem as string ?? VideoAcceleration.Modes[0];
        ScheduleSave(); Say("Video acceleration saved. Restart DockWave to apply. Use Software decoding if a GPU driver causes playback problems.");
    }
    private void RestoreStarterStations(object sender, RoutedEventArgs e)
    {
        // With restore set, both catalogs add back their stations; the sum of both counts is
        // reported.
        int added = StarterCatalog.Add(state, restore: true) + CommunityCatalog.Add(state, restore: true);
        Refresh(); ScheduleSave(); ShowPage("All");
        Say($"Added {added} missing stations. Includes community-sourced streams; availability and regional restrictions can change.");
    }
    /// <summary>
    /// Shows metadata for the selected library item, or the playing item when nothing is selected,
    /// using a local-only parse with a 5 second limit; stream entries are refused before anything
    /// is parsed.
    /// </summary>
    private async void MediaInformation(object sender, RoutedEventArgs e)
    {
        var entry = LibraryList.SelectedItem as MediaEntry ?? current;
        if (entry == null) { Say("Select a library item or start playback first."); return; }
        if (Imports.IsWeb(entry.Source)) { Say("Detailed metadata is available for local files; stream addresses are kept private."); return; }
        try
        {
            using var media = new Media(vlc, entry.Source, FromType.FromPath);
            await media.Parse(MediaParseOptions.ParseLocal, 5000, lifetime.Token);
            if (closing) return;
            // Duration goes through FormatTime, which turns a negative value into 00:00.
            var text = new StringBuilder().AppendLine(entry.Title).AppendLine("Duration: " + FormatTime(media.Duration));
            foreach (var meta in new[] { MetadataType.Artist, MetadataType.Album, MetadataType.Genre, MetadataType.Date, MetadataType.TrackNumber })
            {
                string value = media.Meta(meta); if (!string.IsNullOrWhiteSpace(value)) text.AppendLine(meta + ": " + value);
            }
            var window = new Window { Title = "Media information", Owner = this, Width = 540, Height = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Surface") };
            window.Content = new ScrollViewer { Content = new TextBlock { Text = text.ToString(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24), FontSize = 16 } };
            window.ShowDialog();
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidOperationException) { Say("Could not read this file's metadata."); }
    }
    /// <summary>
    /// The embedded player opens in its own non-modal window, and local playback is paused first so
    /// the two do not play together.
    /// </summary>
    private void OpenEmbedded(object sender, RoutedEventArgs e)
    {
        var input = Prompt("Official online player", "Paste a public Vimeo video, SoundCloud track/playlist, or Mixcloud show HTTPS link. Some items restrict embedding.");
        if (input == null) return;
        if (EmbeddedProviders.Resolve(input) is not { } target) { Say("Supported links: vimeo.com/video-id, soundcloud.com/artist/track, mixcloud.com/creator/show. Other services use the website directory."); return; }
        if (player.IsPlaying) player.Pause();
        new OnlinePlayer(target) { Owner = this }.Show();
    }
    /// <summary>
    /// Applies the saved equalizer preset by name; "Off", or a name that matches no LibVLC preset,
    /// removes the equalizer.
    /// </summary>
    private void ApplyEqualizer()
    {
        if (state.EqualizerPreset == "Off") { player.UnsetEqualizer(); return; }
        using var probe = new Equalizer();
        for (uint i = 0; i < probe.PresetCount; ++i)
            if (probe.PresetName(i) == state.EqualizerPreset) { using var preset = new Equalizer(i); player.SetEqualizer(preset); return; }
        player.UnsetEqualizer();
    }
    private void AudioSettings(object sender, RoutedEventArgs e)
    {
        var window = new Window { Title = "Sound settings", Owner = this, Width = 520, Height = 380, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Surface") };
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = "Make your music sound right", FontSize = 22 });
        panel.Children.Add(new TextBlock { Text = "Equalizer preset", Margin = new Thickness(4, 20, 4, 4) });
        using var equalizer = new Equalizer();
        // The list starts with "Off", which ApplyEqualizer treats specially, followed by every
        // LibVLC preset that has a name.
        var presets = new List<string> { "Off" }; for (uint i = 0; i < equalizer.PresetCount; ++i) if (equalizer.PresetName(i) is { } name) presets.Add(name);
        // The selection is set before the handler is attached, so opening the dialog does not save
        // anything.
        var eq = new ComboBox { ItemsSource = presets, SelectedItem = state.EqualizerPreset };
        eq.SelectionChanged += (_, _) => { state.EqualizerPreset = eq.SelectedItem as string ?? "Off"; ApplyEqualizer(); ScheduleSave(); };
        panel.Children.Add(eq);
        panel.Children.Add(new TextBlock { Text = "Audio output (start playback to discover devices)", Margin = new Thickness(4, 20, 4, 4) });
        // With the analyzer, devices are its own list, with each position as the Id; without it,
        // they are LibVLC's output devices with their identifiers.
        var devices = audioAnalysis != null
            ? AudioAnalysis.Devices.Select((name, i) => new AudioDeviceChoice(name, i.ToString())).ToList()
            : player.AudioOutputDeviceEnum.Select(d => new AudioDeviceChoice(d.Description, d.DeviceIdentifier)).ToList();
        // Windows default has an empty Id: the analyzer path fails to parse it and passes −1, and
        // the LibVLC path passes null.
        devices.Insert(0, new AudioDeviceChoice("Windows default", ""));
        // Index 0 is set before the handler is attached, so the dialog always opens on Windows
        // default without switching devices.
        var output = new ComboBox { ItemsSource = devices, DisplayMemberPath = nameof(AudioDeviceChoice.Name), SelectedIndex = 0 };
        output.SelectionChanged += (_, _) =>
        {
            if (output.SelectedItem is AudioDeviceChoice choice)
            {
                try
                {
                    if (audioAnalysis != null) audioAnalysis.SelectDevice(int.TryParse(choice.Id, out int deviceIndex) ? deviceIndex : -1);
                    else player.SetOutputDevice(string.IsNullOrEmpty(choice.Id) ? null : choice.Id, null);
                }
                catch (Exception ex) { DiagnosticLog.Write("audio.device-failed", exception: ex); Say("Could not switch audio output. Choose Windows default."); }
            }
        };
        panel.Children.Add(output);
        panel.Children.Add(new TextBlock { Text = "Equalizer is saved. Device selection applies to this session; Windows default is used on the next launch.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 18, 4, 4) });
        window.Content = panel; window.ShowDialog();
    }

    /// <summary>
    /// Modal dialog listing saved feeds; a feed can be refreshed or removed, and the list is
    /// reassigned from a copy after each change.
    /// </summary>
    private void ManageSubscriptions(object sender, RoutedEventArgs e)
    {
        var dialog = new Window { Title = "Feeds and subscriptions", Owner = this, Width = 680, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Surface") };
        var panel = new DockPanel { Margin = new Thickness(16) };
        var help = new TextBlock { Text = "Saved podcast, IPTV and guide sources. Refresh is manual; no background network activity.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 4, 4, 14) };
        DockPanel.SetDock(help, Dock.Top); panel.Children.Add(help);
        var buttons = new WrapPanel(); DockPanel.SetDock(buttons, Dock.Bottom); panel.Children.Add(buttons);
        var list = new ListBox { ItemsSource = state.Feeds.ToList(), DisplayMemberPath = nameof(FeedSubscription.Title) }; panel.Children.Add(list);
        var refresh = new Button { Content = "Refresh selected" }; var remove = new Button { Content = "Unsubscribe" };
        buttons.Children.Add(refresh); buttons.Children.Add(remove);
        // Unsubscribing removes only the source record; imported entries stay in the library.
        remove.Click += (_, _) => { if (list.SelectedItem is FeedSubscription feed) { state.Feeds.Remove(feed); list.ItemsSource = state.Feeds.ToList(); ScheduleSave(); help.Text = "Source removed. Imported media remains in your library."; } };
        refresh.Click += async (_, _) =>
        {
            if (list.SelectedItem is not FeedSubscription feed) return;
            refresh.IsEnabled = false; remove.IsEnabled = false; help.Text = "Refreshing…";
            try
            {
                var text = await Imports.Read(feed.Source, lifetime.Token);
                // A guide feed replaces both the in-memory guide and the saved guide.
                if (feed.Kind == "TV guide")
                {
                    guide = await Task.Run(() => Imports.Guide(text), lifetime.Token); state.Guide = guide;
                }
                else
                {
                    // The kind picks the parser: podcast feeds use the podcast parser, and every
                    // other non-guide feed uses the playlist parser, which also receives the feed
                    // address.
                    var entries = await Task.Run(() => feed.Kind == "podcast" ? Imports.Podcast(text) : Imports.Playlist(text, feed.Source), lifetime.Token);
                    // Community catalogs get the same https filter and unverified group suffix as
                    // BrowseCommunity.
                    if (feed.Kind == "community IPTV") entries = entries.Where(x => Uri.TryCreate(x.Source, UriKind.Absolute, out var u) && u.Scheme == "https" && string.IsNullOrEmpty(u.UserInfo) && !u.IsLoopback).Select(x => x with { Group = x.Group + " · Community / unverified" }).ToList();
                    AddToLibrary(entries);
                }
                // Upsert stores the feed again with the refresh time, so the list shows the new
                // record.
                state.Feeds = Subscriptions.Upsert(state.Feeds, feed with { LastRefreshed = DateTimeOffset.UtcNow });
                list.ItemsSource = state.Feeds.ToList(); ScheduleSave(); help.Text = "Refreshed successfully. Existing library entries were preserved.";
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidDataException or HttpRequestException or System.Xml.XmlException or ArgumentException or UnauthorizedAccessException) { help.Text = "Could not refresh. Your saved library has not been removed."; }
            finally { refresh.IsEnabled = true; remove.IsEnabled = true; }
        };
        dialog.Content = panel; dialog.ShowDialog();
    }
    /// <summary>
    /// Loaded once in the constructor; state is changed in place everywhere and written by Save.
    /// </summary>
    private readonly StateStore store;
    private readonly UserState state;
    /// <summary>
    /// The primary LibVLC keeps its acceleration options even after a software switch; metadata
    /// parsing uses it, and it is disposed only on close.
    /// </summary>
    private readonly LibVLC vlc;private readonly PlaybackDiagnostics playbackDiagnostics = new();
    private readonly TextBlock decoderStatus = new() { FontSize = 11, Opacity = .8, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Not readonly because UseSoftwarePlayback replaces it; handlers read the field each time, so
    /// they use whichever player is current.
    /// </summary>
    private MediaPlayer player;
    /// <summary>
    /// fallbackVlc is set after a software switch, and Play creates media on it when present so
    /// media and player share one LibVLC.
    /// </summary>
    private LibVLC? fallbackVlc;private readonly GpuRecoveryGuard gpuGuard;
    private bool gpuPreferred;
    /// <summary>
    /// Each holds the token source of the latest photo decode or prefetch so a newer request can
    /// cancel the older one.
    /// </summary>
    private CancellationTokenSource? imageOpen, prefetch;
    /// <summary>
    /// Bound to QueueList; every add shown here keeps it at 25000 items or fewer.
    /// </summary>
    private readonly ObservableCollection<MediaEntry> queue = [];
    /// <summary>
    /// Drives Tick every 500 ms; Tick uses the ticks counter to refresh tracks every 4 ticks while
    /// playing and to remember positions every 20 ticks, about every 10 seconds.
    /// </summary>
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Debounce timer: ScheduleSave restarts it, and its handler stops it before saving so each
    /// burst of changes writes once.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly DispatcherTimer slideTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// photoTimer has no fixed interval; each tick sets it to the delay of the frame just shown.
    /// </summary>
    private readonly DispatcherTimer photoTimer = new();
    private PhotoSequence? photoSequence;
    private int photoFrame;
    /// <summary>
    /// Cancelled in the Closed handler; imports, scans and parses link to it so they stop when the
    /// window closes.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private List<GuideEntry> guide = [];
    private string section = "Home";
    private MediaEntry? current;
    private int queueIndex = -1;
    /// <summary>
    /// Snapshot of the library list as displayed when PlaySelected ran, so later search or sort
    /// changes do not move libraryIndex.
    /// </summary>
    private MediaEntry[] libraryPlayback = [];
    private int libraryIndex = -1;
    /// <summary>
    /// ready stays false during construction so events raised by initial control values do not
    /// write state; seeking is true while the timeline is dragged so Tick does not move it; closing
    /// gates late async work.
    /// </summary>
    private bool playingLibrary, ready, seeking, closing; private CancellationTokenSource? metadataScan;
    private readonly SemaphoreSlim folderScanGate = new(1, 1);
    /// <summary>
    /// Position in milliseconds waiting to be applied once the media is seekable; 0 means none.
    /// </summary>
    private long pendingResume;
    /// <summary>
    /// playGeneration is incremented by Play and StopPlayback, and async photo loads and the
    /// carousel restore compare it to detect that newer playback took over.
    /// </summary>
    private int ticks, playGeneration;
    /// <summary>
    /// Zoom runs from 1 to 4 in steps of 0.25, and the angle is 0, 90, 180 or 270 degrees.
    /// </summary>
    private double photoZoom = 1, photoAngle;

    /// <summary>
    /// The order matters: state is loaded before the decoding mode is chosen, LibVLC is created
    /// from that mode before the player, controls are filled while ready is false, and ready is set
    /// last.
    /// </summary>
    public MainWindow(string[]? args = null, string? stateDirectory = null)
    {
        InitializeComponent();
        store = new StateStore(stateDirectory);
        state = store.Load();
        guide = state.Guide;
        ((StackPanel)NowTitle.Parent).Children.Insert(1, decoderStatus);
        // Starter stations are topped up on every start without restore; the count is shown when
        // the window loads.
        int starterCount = StarterCatalog.Add(state, restore: false) + CommunityCatalog.Add(state, restore: false);
        // The GPU marker lives in the state directory or, by default, a LorneTra folder under
        // local application data.
        gpuGuard = new(stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra"));
        // Software decoding is forced by --safe-mode or when the guard found a GPU session that
        // did not end cleanly; otherwise the saved mode is used.
        string requestedMode = (args?.Contains("--safe-mode") == true || gpuGuard.RecoveryRequired) ? "Software decoding" : state.VideoAccelerationMode;
        // GPU is preferred only for a known mode other than "Software decoding"; an unknown saved
        // string is not preferred.
        gpuPreferred = requestedMode != "Software decoding" && Array.IndexOf(VideoAcceleration.Modes, requestedMode) >= 0;
        // The native LibVLC libraries are initialised before any LibVLC object is created.
        Core.Initialize();
        vlc = new LibVLC(["--no-video-title-show", "--no-media-library", "--no-metadata-network-access", .. VideoAcceleration.Options(requestedMode)]);
        vlc.Log += playbackDiagnostics.OnLog;
        DiagnosticLog.Write("video.acceleration", detail: requestedMode);
        player = new MediaPlayer(vlc) { EnableHardwareDecoding = gpuPreferred };
        Video.MediaPlayer = player;
        ApplyEqualizer();
        InitializeMediaExperience();
        WirePlaybackEvents(player);
        QueueList.ItemsSource = queue;
        // The saved queue is restored up to 25000 items.
        foreach (var media in state.Queue.Take(25000)) queue.Add(media);
        PalettePicker.ItemsSource = Appearance.Palettes.Keys; PalettePicker.SelectedItem = state.Palette;
        MaterialPicker.ItemsSource = Appearance.Materials; MaterialPicker.SelectedItem = state.Material;
        ShapePicker.ItemsSource = Appearance.Shapes; ShapePicker.SelectedItem = state.Shape;
        BackgroundPicker.ItemsSource = Appearance.Backgrounds; BackgroundPicker.SelectedItem = state.Background;
        // The player's volume is set directly because VolumeChanged ignores changes while ready is
        // false.
        ScalePicker.Value = state.Scale; Volume.Value = state.Volume; player.Volume = state.Volume;
        MotionCheck.IsChecked = state.ReducedMotion; ResumeCheck.IsChecked = state.Resume;
        ShuffleCheck.IsChecked = state.Shuffle; RepeatCheck.IsChecked = state.Repeat; ContinuousCheck.IsChecked = state.ContinuousPlayback;
        AccelerationPicker.ItemsSource = VideoAcceleration.Modes;
        AccelerationPicker.SelectedItem = Array.IndexOf(VideoAcceleration.Modes, state.VideoAccelerationMode) >= 0
            ? state.VideoAccelerationMode : VideoAcceleration.Modes[0];
        LibrarySortPicker.ItemsSource = LibraryOrganization.SortModes;
        LibrarySortPicker.SelectedItem = Array.IndexOf(LibraryOrganization.SortModes, state.LibrarySort) >= 0 ? state.LibrarySort : "Added order";
        DescendingSort.IsChecked = state.LibrarySortDescending;
        // Speed choices run from half to double speed; 1.0 is selected while ready is false, so no
        // rate is sent yet.
        Speed.ItemsSource = new[] { .5, .75, 1.0, 1.25, 1.5, 2.0 }; Speed.SelectedItem = 1.0;
        ServiceList.ItemsSource = Services.All;
        // ready is set only after every control holds its saved value, then the appearance and
        // library list are drawn once.
        ready = true;ApplyAppearance();Refresh();
        SizeChanged += (_, _) => UpdatePlayerLayout();
        tick.Tick += (_, _) => Tick(); tick.Start();
        // One-shot: the timer stops itself and saves, and the next ScheduleSave starts it again.
        saveTimer.Tick += (_, _) => { saveTimer.Stop(); Save(); };
        slideTimer.Tick += (_, _) => Advance(1, false);
        // Steps through animated frames, wrapping with modulo, and uses each frame's own delay as
        // the next interval; for 3 frames the order is 0, 1, 2, 0. A non-animated sequence stops
        // the timer.
        photoTimer.Tick += (_, _) =>
        {
            if (photoSequence?.Animated != true) { photoTimer.Stop(); return; }
            photoFrame = (photoFrame + 1) % photoSequence.Frames.Count;
            Photo.Source = photoSequence.Frames[photoFrame].Image;
            photoTimer.Interval = photoSequence.Frames[photoFrame].Delay;
        };
        Closed += (_, _) => photoTimer.Stop();
        // Shutdown order: set closing and cancel all work first, stop timers, save the last
        // position synchronously, close the bridge, then stop the analyzer before disposing the
        // player, and dispose both LibVLCs after the player and the token source last.
        Closed += (_, _) =>
        {
            closing = true; lifetime.Cancel(); imageOpen?.Cancel(); prefetch?.Cancel();
            tick.Stop(); slideTimer.Stop(); saveTimer.Stop(); Remember(); Save();
            mediaBridge?.Dispose();
            previewTimer.Stop();
            audioAnalysis?.BeginShutdown(); Video.MediaPlayer = null; player.Dispose(); audioAnalysis?.Dispose(); fallbackVlc?.Dispose(); vlc.Dispose(); gpuGuard.Dispose(); lifetime.Dispose();
        };
        // Startup messages run in order, and each Say replaces the last; command-line paths that
        // exist as files are queued and played.
        Loaded += async (_, _) =>
        {
            if (starterCount > 0) { ScheduleSave(); Say($"Added {starterCount} free starter stations. Browse Radio and Live TV."); }
            if (store.Warning != null) Say(store.Warning);
            if (gpuGuard.RecoveryRequired) Say("Previous GPU playback did not close cleanly. Software safe mode is active for this session.");
            var entries = (args ?? []).Where(File.Exists).Select(MediaFiles.FromFile).ToList();
            if (entries.Count > 0) await EnqueueAndPlay(entries);
        };
    }

    /// <summary>
    /// The status bar shows one message, so each call replaces the previous one.
    /// </summary>
    private void Say(string text) => Status.Text = text;
    /// <summary>
    /// Each call restarts the two-second timer, so the save happens two seconds after the last
    /// change; for changes at 0 s and 1.5 s, the write happens at 3.5 s. Nothing is scheduled
    /// before ready or after closing.
    /// </summary>
    private void ScheduleSave() { if (ready && !closing) { saveTimer.Stop(); saveTimer.Start(); } }
    private void Save()
    {
        // The queue is copied into state just before writing, since the queue collection is kept
        // apart from state while running.
        state.Queue = queue.ToList();
        try { store.Save(state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { Say("Changes could not be saved. Check free disk space and folder permissions."); }
    }

    /// <summary>
    /// Filters by section: "All" shows everything, "Favorites" shows entries whose source is in
    /// Favorites, and any other section shows entries whose Kind equals its name. The search term
    /// is matched case-insensitively against title and detail, the result is sorted, and the
    /// previous selection is restored by reference.
    /// </summary>
    private void Refresh()
    {
        string term = Search.Text.Trim(); var selected = LibraryList.SelectedItem as MediaEntry;
        LibraryList.ItemsSource = LibraryOrganization.Sort(state.Library.Where(x =>
            section == "All" || (section == "Favorites" && state.Favorites.Contains(x.Source)) || x.Kind == section)
            .Where(x => string.IsNullOrEmpty(term) || (x.Title + " " + x.Detail).Contains(term, StringComparison.OrdinalIgnoreCase)),
            state.LibrarySort, state.LibrarySortDescending).ToList();
        if (selected != null) LibraryList.SelectedItem = selected;
        LibrarySummary.Text = $"{state.Library.Count:N0} items in your library · {queue.Count:N0} in your queue";
    }

    /// <summary>
    /// The library page shows for every section except the four fixed pages, so names such as
    /// "Radio" or "Favorites" act both as page and as filter.
    /// </summary>
    private void ShowPage(string page)
    {
        section = page;
        HomePage.Visibility = page == "Home" ? Visibility.Visible : Visibility.Collapsed;
        PlayerPage.Visibility = page == "Player" ? Visibility.Visible : Visibility.Collapsed;
        LibraryPage.Visibility = page is "Home" or "Player" or "Services" or "Settings" ? Visibility.Collapsed : Visibility.Visible;
        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        ServicesPage.Visibility = page == "Services" ? Visibility.Visible : Visibility.Collapsed;
        LibraryTitle.Text = page == "All" ? "Your library" : page;
        Refresh();
    }

    /// <summary>
    /// Each navigation button's Tag holds the page name passed to ShowPage.
    /// </summary>
    private void Navigate(object sender, RoutedEventArgs e) => ShowPage((string)((Button)sender).Tag);
    private void SearchChanged(object sender, TextChangedEventArgs e) { if (ready) Refresh(); }

    private void AppearanceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Missing selections fall back to default names before the appearance is applied and
        // saved.
        if (!ready) return; state.Palette = PalettePicker.SelectedItem as string ?? "Aurora";
        state.Material = MaterialPicker.SelectedItem as string ?? "Glass"; state.Shape = ShapePicker.SelectedItem as string ?? "Rounded";
        state.Background = BackgroundPicker.SelectedItem as string ?? "Space stars"; ApplyAppearance(); ScheduleSave();
    }
    private void ApplyAppearance()
    {
        Appearance.Apply(state); Shell.LayoutTransform = new ScaleTransform(state.Scale, state.Scale);
        Ambient.Mode = state.Background; Ambient.ReducedMotion = state.ReducedMotion; Ambient.InvalidateVisual();
    }
    private void ScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The layout is recomputed because the wide-layout test divides the window width by the
        // scale.
        if (!ready) return; state.Scale = ScalePicker.Value; ApplyAppearance(); UpdatePlayerLayout(); ScheduleSave();
    }
    private void OptionsChanged(object sender, RoutedEventArgs e)
    {
        // Motion and resume settings are read together with shuffle and repeat, and the appearance
        // is reapplied because reduced motion affects the background.
        if (!ready) return; state.ReducedMotion = MotionCheck.IsChecked == true; state.Resume = ResumeCheck.IsChecked == true;
        state.Shuffle = ShuffleCheck.IsChecked == true; state.Repeat = RepeatCheck.IsChecked == true; ApplyAppearance(); ScheduleSave();
    }
    private void ServiceSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Filters the service directory by name or category, ignoring case; an empty search
        // matches everything.
        if (ready) ServiceList.ItemsSource = Services.All.Where(s => (s.Name + " " + s.Category).Contains(ServiceSearch.Text, StringComparison.OrdinalIgnoreCase)).ToArray();
    }
    // Fixed HTTPS button launches system browser only; no card data enters DockWave.
    private void SupportOnPayPal(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://www.paypal.com/donate/?business=YOUR_PAYPAL_BUTTON_ID&no_recurring=0&currency_code=USD") { UseShellExecute = true });
            Say("Opened PayPal in your default browser.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Say("Windows could not open PayPal in your browser."); }
    }
    private void OpenService(object sender, RoutedEventArgs e)
    {
        if (ServiceList.SelectedItem is not MediaService service) return;
        try { Process.Start(new ProcessStartInfo(service.Url) { UseShellExecute = true }); Say("Opened " + service.Name + " in your default browser."); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Say("Windows could not open your browser."); }
    }

    private void About(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, "DockWave 0.4.4 Preview\nPlays your media. Refuses to judge your playlist.\n\n" +
            "Playback: LibVLC / LibVLCSharp (VideoLAN). Images: bundled Magick.NET / ImageMagick decoder.\n\n" +
            "Support depends on codecs and stream permissions. Animated GIF/WebP previews are limited to 120 frames and a bounded memory budget. Oversized or unsupported images fail safely. DRM services use their official websites, not VLC.\n\n" +
            "No local media is uploaded. Online players contact their providers when opened; browser profiles may retain provider cookies. Website directory entries are not native integrations.", "About DockWave");

    /// <summary>
    /// Small modal text prompt: it returns trimmed text, or null on cancel; Continue ignores blank
    /// input, so the dialog stays open. With allowFile, a file picker fills the box.
    /// </summary>
    private string? Prompt(string title, string explanation, bool allowFile = false, string filter = "All files|*.*")
    {
        var dialog = new Window { Title = title, Owner = this, Width = 600, Height = 260, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Surface") };
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = explanation, TextWrapping = TextWrapping.Wrap });
        var input = new TextBox { Margin = new Thickness(0, 15, 0, 10) }; panel.Children.Add(input);
        var buttons = new WrapPanel();
        var ok = new Button { Content = "Continue", IsDefault = true };
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(input.Text)) dialog.DialogResult = true; };
        buttons.Children.Add(ok);
        if (allowFile)
        {
            var browse = new Button { Content = "Choose file…" };
            browse.Click += (_, _) =>
            {
                var picker = new OpenFileDialog { Filter = filter };
                if (picker.ShowDialog(dialog) == true) input.Text = picker.FileName;
            };
            buttons.Children.Add(browse);
        }
        var cancel = new Button { Content = "Cancel", IsCancel = true }; buttons.Children.Add(cancel);
        panel.Children.Add(buttons); dialog.Content = panel;
        dialog.Loaded += (_, _) => input.Focus();
        return dialog.ShowDialog() == true ? input.Text.Trim() : null;
    }

    /// <summary>
    /// Plays a pasted HTTP or HTTPS stream under a user-given name; its kind is Radio when opened
    /// from the Radio section and Live TV otherwise.
    /// </summary>
    private async void OpenStream(object sender, RoutedEventArgs e)
    {
        string? address = Prompt("Open a stream", "Paste an HTTP or HTTPS media stream URL you are authorized to use (not a service webpage).");
        if (address == null) return;
        if (!Imports.IsWeb(address)) { Say("Use an HTTP or HTTPS stream address."); return; }
        string? name = Prompt("Name this stream", "Give it a friendly name. The stream address stays out of titles and messages.");
        if (name == null) return;
        string kind = section == "Radio" ? "Radio" : "Live TV";
        await EnqueueAndPlay([new MediaEntry(name, address, kind, "", "")]);
    }

    /// <summary>
    /// Mode is "playlist", "podcast" or "TV guide"; it selects the file filter, the parser and the
    /// subscription record.
    /// </summary>
    private async Task Import(string mode)
    {
        string filter = mode == "playlist"
            ? "M3U playlists|*.m3u;*.m3u8|All files|*.*" : "XML / RSS|*.xml;*.rss|All files|*.*";
        string? source = Prompt("Import " + mode, "Paste an HTTP/HTTPS address or choose a local " + mode + " file.", true, filter);
        if (source == null) return;
        Say("Importing " + mode + "…");
        try
        {
            string text = await Imports.Read(source, lifetime.Token);
            if (closing) return;
            // A guide import replaces the guide, records a subscription and returns without
            // touching the library.
            if (mode == "TV guide") { guide = await Task.Run(() => Imports.Guide(text), lifetime.Token); state.Guide = guide; state.Feeds = Subscriptions.Upsert(state.Feeds, new("TV guide", source, mode, DateTimeOffset.UtcNow)); ScheduleSave(); Say($"Loaded {guide.Count:N0} programmes. Guide saved with your library."); return; }
            var entries = await Task.Run(() => mode == "podcast" ? Imports.Podcast(text) : Imports.Playlist(text, source), lifetime.Token);
            if (closing) return; AddToLibrary(entries);
            // A podcast subscription is titled from the first entry's group, or "Podcast" when
            // nothing was imported.
            state.Feeds = Subscriptions.Upsert(state.Feeds, new(mode == "podcast" ? (entries.FirstOrDefault()?.Group ?? "Podcast") : "IPTV playlist", source, mode, DateTimeOffset.UtcNow)); ScheduleSave();
            ShowPage(mode == "podcast" ? "Podcast" : "All");
            Say($"Imported {entries.Count:N0} items. Double-click to play.");
        }
        catch (OperationCanceledException) { if (!closing) Say("Import timed out or was cancelled."); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or HttpRequestException or System.Xml.XmlException or ArgumentException or UnauthorizedAccessException)
        { Say("Import failed. Check the source, access permissions and file format. Maximum import size is 16 MB."); }
    }
    private async void ImportPlaylist(object sender, RoutedEventArgs e) => await Import("playlist");
    private async void ImportPodcast(object sender, RoutedEventArgs e) => await Import("podcast");
    private async void ImportGuide(object sender, RoutedEventArgs e) => await Import("TV guide");

    /// <summary>
    /// Searches the radio directory with a 40 second limit that is also cancelled on close, then
    /// offers one result at a time to add to the library.
    /// </summary>
    private async void DiscoverRadio(object sender, RoutedEventArgs e)
    {
        string? query = Prompt("Find radio stations", "Search Radio Browser by station name. Your search is sent to the public radio-browser.info directory.");
        if (query == null) return;
        Say("Searching Radio Browser…");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); timeout.CancelAfter(TimeSpan.FromSeconds(40));
            var results = await RadioDirectory.Search(query, timeout.Token);
            if (closing) return;
            var dialog = new Window { Owner = this, Title = "Radio Browser results", Width = 620, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = (Brush)FindResource("Surface") };
            var panel = new DockPanel { Margin = new Thickness(16) };
            var add = new Button { Content = "Add selected station to library" };
            DockPanel.SetDock(add, Dock.Bottom); panel.Children.Add(add);
            var list = new ListBox { ItemsSource = results, DisplayMemberPath = nameof(MediaEntry.Title) }; panel.Children.Add(list);
            dialog.Content = panel;
            add.Click += (_, _) => { if (list.SelectedItem is MediaEntry station) { AddToLibrary([station]); dialog.DialogResult = true; } };
            Say($"Found {results.Count} stations. Availability can change.");
            // The dialog returns true only after a station was added, and then the Radio section
            // is shown.
            if (dialog.ShowDialog() == true) ShowPage("Radio");
        }
        catch (OperationCanceledException) { if (!closing) Say("Radio search timed out. Try again later."); }
        catch (Exception ex) when (ex is HttpRequestException or SocketException or JsonException or IOException or InvalidDataException)
        { Say("Radio directory is unavailable. You can still add a station's stream URL manually."); }
    }

    /// <summary>
    /// Lists up to 12 guide programmes for the selected channel that have not yet ended, ordered by
    /// start and shown in local time.
    /// </summary>
    private void ShowGuide(object sender, RoutedEventArgs e)
    {
        if (LibraryList.SelectedItem is not MediaEntry entry) { Say("Select an IPTV channel first."); return; }
        var now = DateTimeOffset.UtcNow;
        var programmes = guide.Where(p => p.ChannelId == entry.ChannelId && p.End > now).OrderBy(p => p.Start).Take(12).ToList();
        MessageBox.Show(this, programmes.Count == 0 ? "No guide entries match this channel. Import XMLTV with IDs matching your playlist."
            : string.Join("\n\n", programmes.Select(p => $"{p.Start.ToLocalTime():ddd HH:mm}–{p.End.ToLocalTime():HH:mm}  {p.Title}\n{p.Description}")), entry.Title);
    }

    /// <summary>
    /// Writes the queue as an M3U playlist, warning first when it contains web addresses. Line
    /// breaks are removed from titles and sources so each entry stays exactly one #EXTINF line and
    /// one address line.
    /// </summary>
    private void ExportQueue(object sender, RoutedEventArgs e)
    {
        if (queue.Count == 0) { Say("Queue is empty."); return; }
        if (queue.Any(x => Imports.IsWeb(x.Source)) && MessageBox.Show(this, "Exported playlists contain full stream URLs, which can include private access tokens. Save only somewhere you trust. Continue?", "Export privacy", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        var dialog = new SaveFileDialog { Filter = "M3U playlist|*.m3u", FileName = "DockWave playlist.m3u" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var text = new StringBuilder("#EXTM3U\n");
            foreach (var item in queue)
            {
                text.AppendLine("#EXTINF:-1," + item.Title.Replace('\n', ' ').Replace('\r', ' '));
                text.AppendLine(item.Source.Replace("\r", "").Replace("\n", ""));
            }
            File.WriteAllText(dialog.FileName, text.ToString()); Say("Queue exported.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("Could not save the playlist."); }
    }

    /// <summary>
    /// Adds entries whose source is not yet in the library, matching exactly with case, and stops
    /// with a message at UserState.LibraryLimit. Example: with 2 entries left before the limit and
    /// 5 new sources, 2 are added and the rest are dropped.
    /// </summary>
    private void AddToLibrary(IEnumerable<MediaEntry> entries)
    {
        var known = state.Library.Select(x => x.Source).ToHashSet(StringComparer.Ordinal);
        foreach (var item in entries)
        {
            if (state.Library.Count >= UserState.LibraryLimit) { Say($"Library limit of {UserState.LibraryLimit:N0} items reached."); break; }
            if (known.Add(item.Source)) state.Library.Add(item);
        }
        Refresh(); ScheduleSave();
    }

    private async void OpenFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open video, music or photos",
            Multiselect = true,
            Filter = "Media files|*.mp4;*.mkv;*.avi;*.mov;*.webm;*.mp3;*.flac;*.wav;*.m4a;*.ogg;*.opus;*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp;*.tif;*.tiff;*.ico;*.avif;*.heic;*.heif;*.psd;*.tga;*.dds;*.jxl|All files|*.*"
        };
        // Each chosen file becomes an entry and is queued and played.
        if (dialog.ShowDialog(this) == true) await EnqueueAndPlay(dialog.FileNames.Select(MediaFiles.FromFile).ToList());
    }

    /// <summary>
    /// Saves the picked folder, with the same duplicate and 500-folder rules as the folder dialog,
    /// then runs one incremental scan of it.
    /// </summary>
    private async void AddFolder(object sender, RoutedEventArgs e)
    {
        var pick = new OpenFolderDialog { Title = "Choose a media folder" };
        if (pick.ShowDialog(this) != true) return;
        if (!state.LibraryFolders.Contains(pick.FolderName, StringComparer.OrdinalIgnoreCase) && state.LibraryFolders.Count < 500) { state.LibraryFolders.Add(pick.FolderName); ScheduleSave(); }
        DiagnosticLog.Write("scan.start", detail: DiagnosticLog.MediaId(pick.FolderName));
        Say("Scanning folder… inaccessible folders and symbolic links are skipped.");
        try
        {
            int before = state.Library.Count; ShowPage("All");
            await ScanFolderIncrementally(pick.FolderName, lifetime.Token);
            if (closing) return; Say($"Scan complete: {state.Library.Count - before:N0} new items. Unchanged metadata was reused; your files were not moved.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("Could not scan that folder. Check that it is available and readable."); }
    }

    /// <summary>
    /// Dropped folders are scanned on the thread pool and files are added directly; collection
    /// stops once 25000 entries are gathered.
    /// </summary>
    private async void FilesDropped(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var dropped = (string[])e.Data.GetData(DataFormats.FileDrop);
        var entries = new List<MediaEntry>();
        try
        {
            foreach (var path in dropped)
            {
                if (Directory.Exists(path)) entries.AddRange(await Task.Run(() => MediaFiles.Scan(path, lifetime.Token), lifetime.Token));
                else if (File.Exists(path)) entries.Add(MediaFiles.FromFile(path));
                if (entries.Count >= 25000) break;
            }
            if (!closing) await EnqueueAndPlay(entries.Take(25000).ToList());
        }
        catch (OperationCanceledException) { }
        catch (IOException) { Say("Some dropped files could not be read."); }
    }

    /// <summary>
    /// Switches to queue mode, adds the entries to the library, appends as many as fit under 25000
    /// queued items and plays the first one appended.
    /// </summary>
    private async Task EnqueueAndPlay(List<MediaEntry> entries)
    {
        playingLibrary = false;
        if (entries.Count == 0) return;
        AddToLibrary(entries);
        int first = queue.Count;
        foreach (var media in entries.Take(Math.Max(0, 25000 - queue.Count))) queue.Add(media);
        // Plays only if something was appended; for example, with 24999 queued items and 3
        // entries, one is added and queueIndex becomes 24999.
        if (first < queue.Count) { queueIndex = first; await Play(queue[first]); }
        Refresh(); ScheduleSave();
    }

    /// <summary>
    /// Starts an item. Remember runs first, while current still names the outgoing item, so its
    /// position is saved; the generation then marks this request as the newest.
    /// </summary>
    private async Task Play(MediaEntry item)
    {
        Remember();
        current = item; NowTitle.Text = item.Title; int generation = ++playGeneration;
        BackgroundWork.PrioritizePlayback(); DiagnosticLog.Write("media.start", item); ShowPage("Player");
        // Remember's rule: only local items keep a position; Tick seeks once the media is seekable.
        pendingResume = state.Resume && !Imports.IsWeb(item.Source) && state.Positions.TryGetValue(item.Source, out long saved) ? saved : 0;
        if (item.Kind == "Photo")
        {
            // Photos stop the player and show the photo viewer instead of video.
            player.Stop(); photoTimer.Stop();
            PhotoScroll.Visibility = Visibility.Visible; Video.Visibility = Visibility.Collapsed;
            PlayerHint.Text = "Photo · Previous and Next, Rotate, Zoom in, Fit and the slideshow apply.";
            // The previous picture decode is cancelled and released before a new one starts.
            imageOpen?.Cancel(); imageOpen?.Dispose(); var open = imageOpen = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                var sequence = await ImageDecoder.Load(item.Source, open.Token);
                // A newer Play or a closing window makes this result stale.
                if (generation != playGeneration || closing) return;
                photoSequence = sequence; photoFrame = 0; Photo.Source = sequence.Frames[0].Image;
                photoZoom = 1; photoAngle = 0; TransformPhoto();
                // Animated pictures start frame cycling at the first frame's delay.
                if (sequence.Animated) { photoTimer.Interval = sequence.Frames[0].Delay; photoTimer.Start(); }
                // The play button reads Pause whenever frames or the slideshow are running.
                PlayButton.Content = photoTimer.IsEnabled || slideTimer.IsEnabled ? "Pause" : "Play";
                PrefetchNextPhoto();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                DiagnosticLog.Write("image.open-failed", item, ex);
                if (generation == playGeneration && !closing) Say("Could not open this picture. It may be damaged, too large or in an unsupported format.");
            }
            return;
        }
        // A non-photo item stops photo timers and the slideshow, and shows the video surface.
        photoTimer.Stop(); slideTimer.Stop(); SlideButton.Content = "Start slideshow"; PhotoScroll.Visibility = Visibility.Collapsed; Video.Visibility = Visibility.Visible;
        bool audioOnly = item.Kind is "Music" or "Radio" or "Podcast";
        Analyzer.Visibility = audioOnly ? Visibility.Visible : Visibility.Collapsed;
        bool web = Imports.IsWeb(item.Source);
        PlayerHint.Text = web
            ? "Stream · Play / Pause, Stop, Sound, Full screen and Mini player apply; the timeline works where the stream allows seeking."
            : "File · the timeline, Speed, audio and subtitle tracks, Add subtitles, Sound, Full screen and Mini player apply.";
        // The media is made on the LibVLC that owns the current player.
        var engine = fallbackVlc ?? vlc;
        // Web sources are opened as URIs and local ones as file paths.
        using var media = web ? new Media(engine, new Uri(item.Source)) : new Media(engine, item.Source, FromType.FromPath);
        // The marker tells the next start that GPU playback was under way if the process dies.
        if (gpuPreferred && !audioOnly) gpuGuard.Mark();
        // If the player refuses the media, the GPU marker set just before is cleared again.
        if (!player.Play(media)) { gpuGuard.Clear(); Say("Could not play this item. Check the file, stream address, connection, or required codec."); }
    }

    /// <summary>
    /// Saves the playback position of a local non-photo item only after 5 seconds. Within the last
    /// 5 seconds of a known length the position is removed so the item starts over. Example: length
    /// 600000 ms, time 597000 removes it, time 300000 stores it.
    /// </summary>
    private void Remember()
    {
        if (!state.Resume || current == null || Imports.IsWeb(current.Source) || current.Kind == "Photo" || player.Time <= 5000) return;
        if (player.Length > 0 && player.Time > player.Length - 5000) state.Positions.Remove(current.Source);
        else state.Positions[current.Source] = player.Time;
    }

    private async void PlaySelected(object sender, RoutedEventArgs e)
    {
        if (LibraryList.SelectedItem is not MediaEntry item) return;
        // Library playback keeps a snapshot of the list as displayed, and the start index is found
        // by source.
        libraryPlayback = LibraryList.Items.Cast<MediaEntry>().ToArray();
        libraryIndex = Array.FindIndex(libraryPlayback, x => x.Source == item.Source);
        playingLibrary = true;
        await Play(item);
    }

    private void QueueSelected(object sender, RoutedEventArgs e)
    {
        // Appending respects the 25000-item queue cap; the list is refreshed so the queue count
        // updates.
        if (LibraryList.SelectedItem is MediaEntry item && queue.Count < 25000) { queue.Add(item); ScheduleSave(); Refresh(); Say("Added to queue."); }
    }

    private async void PlayQueue(object sender, MouseButtonEventArgs e)
    {
        if (QueueList.SelectedItem is MediaEntry item) { playingLibrary = false; queueIndex = QueueList.SelectedIndex; await Play(item); }
    }

    private void FavoriteSelected(object sender, RoutedEventArgs e)
    {
        // Remove returns false when the source was not a favorite, so one call toggles it.
        if (LibraryList.SelectedItem is MediaEntry item) { if (!state.Favorites.Remove(item.Source)) state.Favorites.Add(item.Source); Refresh(); ScheduleSave(); }
    }

    private void RemoveSelected(object sender, RoutedEventArgs e)
    {
        // Removing an entry also drops its favorite mark and saved position; the file itself is
        // untouched.
        if (LibraryList.SelectedItem is MediaEntry item) { state.Library.Remove(item); state.Favorites.Remove(item.Source); state.Positions.Remove(item.Source); Refresh(); ScheduleSave(); Say("Removed from library. Original file was not deleted."); }
    }

    private void RemoveQueue(object sender, RoutedEventArgs e)
    {
        // Removing at or before the playing position shifts queueIndex back one. Example:
        // queueIndex 5, remove 3 → 4; removing 5 itself also gives 4, so Next plays the item that
        // moved into slot 5.
        int index = QueueList.SelectedIndex; if (index < 0) return; queue.RemoveAt(index); if (index <= queueIndex) queueIndex--; ScheduleSave(); Refresh();
    }

    private void ClearQueue(object sender, RoutedEventArgs e)
    {
        queue.Clear(); queueIndex = -1; ScheduleSave(); Refresh();
    }

    /// <summary>
    /// Moves through the library snapshot or the queue. A natural end forgets the finished item's
    /// position; in library mode, an end stops there unless continuous playback is on, while manual
    /// Next and Previous always move.
    /// </summary>
    private async void Advance(int direction, bool ended)
    {
        if (ended && current != null) { state.Positions.Remove(current.Source); pendingResume = 0; ScheduleSave(); }
        if (ended) DiagnosticLog.Write("media.ended", current);
        if (playingLibrary)
        {
            if (ended && !state.ContinuousPlayback) { Say("Finished. Press Right Arrow for the next library item."); return; }
            // A negative index means there is no further item, which also ends a running
            // slideshow.
            int nextLibrary = PlaybackQueue.NextIndex(libraryPlayback, libraryIndex, direction, state.Shuffle, state.Repeat, false);
            if (nextLibrary < 0) { slideTimer.Stop(); SlideButton.Content = "Start slideshow"; Say("End of library selection. Enable Repeat to wrap around."); return; }
            libraryIndex = nextLibrary; await Play(libraryPlayback[libraryIndex]); return;
        }
        if (queue.Count == 0) { slideTimer.Stop(); return; }
        // NextIndex receives a copy of the queue, and the chosen index is selected in the queue
        // list before playing.
        int next = PlaybackQueue.NextIndex(queue.ToArray(), queueIndex, direction, state.Shuffle, state.Repeat, false);
        if (next < 0) { slideTimer.Stop(); SlideButton.Content = "Start slideshow"; return; }
        queueIndex = next; QueueList.SelectedIndex = next; await Play(queue[next]);
    }

    private void Next(object sender, RoutedEventArgs e) => Advance(1, false);
    private void Previous(object sender, RoutedEventArgs e) => Advance(-1, false);
    /// <summary>
    /// Photos toggle frame animation and, with continuous playback on, the slideshow. Other media
    /// pause when playing, resume when paused, and restart through Play when stopped or ended; with
    /// nothing loaded the queue starts at its first item.
    /// </summary>
    private async void TogglePlayback(object sender, RoutedEventArgs e)
    {
        if (current?.Kind == "Photo")
        {
            if (photoTimer.IsEnabled || slideTimer.IsEnabled)
            { photoTimer.Stop(); slideTimer.Stop(); PlayButton.Content = "Play"; }
            else
            { if (photoSequence?.Animated == true) photoTimer.Start(); if (state.ContinuousPlayback) slideTimer.Start(); PlayButton.Content = "Pause"; }
            return;
        }
        if (player.IsPlaying) player.Pause();
        else if (current != null)
        {
            if (player.State == VLCState.Paused) player.Play();
            else await Play(current);
        }
        else if (queue.Count > 0) { playingLibrary = false; queueIndex = 0; await Play(queue[0]); }
    }

    private void Tick()
    {
        if (closing) return;
        // The decoder line appears only for video and live TV; in software mode it shows the
        // safe-mode text instead of the reported decoder.
        decoderStatus.Visibility = current?.Kind is "Video" or "Live TV" ? Visibility.Visible : Visibility.Collapsed;
        decoderStatus.Text = gpuPreferred ? playbackDiagnostics.Decoder : "Software decoding · safe mode";
        long length = player.Length;
        Timeline.IsEnabled = player.IsSeekable && current?.Kind != "Photo";
        // The maximum is at least 1 so live or unknown-length media, with a length of 0 or −1,
        // still gives a valid slider range.
        if (!seeking) { Timeline.Maximum = Math.Max(1, length); Timeline.Value = Math.Clamp(player.Time, 0, Math.Max(1, length)); }
        // An unknown length shows LIVE after the elapsed time.
        TimeLabel.Text = current == null || current.Kind == "Photo" ? "—" : FormatTime(player.Time) + " / " + (length > 0 ? FormatTime(length) : "LIVE");
        if (current?.Kind != "Photo") PlayButton.Content = player.IsPlaying ? "Pause" : "Play";
        if (player.IsPlaying)
        {
            // A fast load can report Playing before VLC has reliable duration; retain the
            // requested position until its media is seekable instead of silently losing resume.
            if (pendingResume > 0 && player.IsSeekable && length > 0) { player.Time = Math.Clamp(pendingResume, 0, Math.Max(0, length - 2000)); pendingResume = 0; }
            // Tracks are refreshed every fourth tick, about every 2 seconds, while playing.
            if (ticks % 4 == 0) RefreshTracks();
        }
        // Every twentieth tick, about 10 seconds, the position is remembered and a save is
        // scheduled.
        if (++ticks % 20 == 0) { Remember(); ScheduleSave(); }
    }

    /// <summary>
    /// Negative times show as zero; from one hour up the format is h:mm:ss, otherwise mm:ss.
    /// Example: 3723000 ms → 1:02:03, 65000 ms → 01:05.
    /// </summary>
    public static string FormatTime(long milliseconds) => TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)).ToString(milliseconds >= 3_600_000 ? @"h\:mm\:ss" : @"mm\:ss");

    private record TrackChoice(int Id, string Name);
    private void RefreshTracks()
    {
        // The lists are not refilled while a drop-down is open so the choices do not change under
        // the user.
        if (AudioTracks.IsDropDownOpen || SubtitleTracks.IsDropDownOpen) return;
        tracksLoading = true;
        try
        {
            var audio = player.AudioTrackDescription.Select(t => new TrackChoice(t.Id, t.Name)).ToArray();
            var subtitles = player.SpuDescription.Select(t => new TrackChoice(t.Id, t.Name)).ToArray();
            AudioTracks.ItemsSource = audio;
            AudioTracks.SelectedItem = audio.FirstOrDefault(t => t.Id == player.AudioTrack);
            SubtitleTracks.ItemsSource = subtitles;
            SubtitleTracks.SelectedItem = subtitles.FirstOrDefault(t => t.Id == player.Spu);
        }
        finally { tracksLoading = false; }
    }

    private void AudioTrackChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ready && !tracksLoading && AudioTracks.SelectedItem is TrackChoice track) player.SetAudioTrack(track.Id);
    }

    private void SubtitleTrackChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ready && !tracksLoading && SubtitleTracks.SelectedItem is TrackChoice track) player.SetSpu(track.Id);
    }

    private void SpeedChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ready && Speed.SelectedItem is double rate) player.SetRate((float)rate);
    }

    private void VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The analyzer takes volume as a fraction; for example 80 becomes 0.8.
        if (!ready) return; state.Volume = (int)Volume.Value; player.Volume = state.Volume;
        if (audioAnalysis != null) audioAnalysis.Volume = state.Volume / 100.0f;
        ScheduleSave();
    }
    private void SeekStarted(object sender, MouseButtonEventArgs e) => seeking = true;
    /// <summary>
    /// Releasing the timeline seeks once, to where it was dropped, and lets Tick move it again.
    /// </summary>
    private void SeekEnded(object sender, MouseButtonEventArgs e) { if (player.IsSeekable) player.Time = (long)Timeline.Value; seeking = false; }
    private void SeekKey(object sender, KeyEventArgs e) { if (player.IsSeekable) player.Time = (long)Timeline.Value; }

    private void AddSubtitles(object sender, RoutedEventArgs e)
    {
        if (current == null || current.Kind == "Photo") return;
        var dialog = new OpenFileDialog { Filter = "Subtitles|*.srt;*.ass;*.ssa;*.vtt;*.sub|All files|*.*" };
        // The subtitle path is converted to a file URI and selected immediately.
        if (dialog.ShowDialog(this) == true)
            Say(player.AddSlave(MediaSlaveType.Subtitle, new Uri(dialog.FileName).AbsoluteUri, true) ? "Subtitle file added." : "Could not add that subtitle file.");
    }

    /// <summary>
    /// Rotation steps 90 degrees and wraps at 360; zoom grows by 0.25 up to 4.
    /// </summary>
    private void RotatePhoto(object sender, RoutedEventArgs e) { photoAngle = (photoAngle + 90) % 360; TransformPhoto(); }
    private void ZoomIn(object sender, RoutedEventArgs e) { photoZoom = Math.Min(4, photoZoom + .25); TransformPhoto(); }
    private void TransformPhoto()
    {
        Photo.LayoutTransform = new TransformGroup { Children = new TransformCollection { new ScaleTransform(photoZoom, photoZoom), new RotateTransform(photoAngle) } };
    }
    private void FitPhoto(object sender, RoutedEventArgs e)
    {
        photoZoom = 1; photoAngle = 0;
        // The photo is sized to the viewer minus a 24-pixel margin, at least 100 pixels each way,
        // with zoom and rotation reset.
        Photo.Width = Math.Max(100, PhotoScroll.ActualWidth - 24);
        Photo.Height = Math.Max(100, PhotoScroll.ActualHeight - 24);
        TransformPhoto();
    }

    private void ToggleSlideshow(object sender, RoutedEventArgs e)
    {
        if (current?.Kind != "Photo") { Say("Open photos first to start a slideshow."); return; }
        if (slideTimer.IsEnabled) { slideTimer.Stop(); SlideButton.Content = "Start slideshow"; return; }
        slideTimer.Start(); SlideButton.Content = "Stop slideshow";
    }

    private void FullScreen(object sender, RoutedEventArgs e)
    {
        // The prior window state is kept so leaving full screen restores it, and entering shows
        // the player page.
        if (!fullscreen) { oldWindowState = WindowState; WindowState = WindowState.Normal; WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; fullscreen = true; ShowPage("Player"); }
        else { WindowState = WindowState.Normal; WindowStyle = WindowStyle.SingleBorderWindow; WindowState = oldWindowState; fullscreen = false; }
        UpdatePlayerLayout();
    }
    private void MiniPlayer(object sender, RoutedEventArgs e)
    {
        // Leaves full screen first so mini mode starts from a normal window.
        if (fullscreen) FullScreen(sender, e);
        if (!mini)
        {
            // The normal bounds are saved before shrinking so leaving mini mode puts the window
            // back.
            normalBounds = new Rect(Left, Top, Width, Height);
            WindowState = WindowState.Normal;
            MinWidth = 700; MinHeight = 500;
            Width = 760; Height = 550;
            QueueColumn.Width = new GridLength(0);
            QueuePanel.Visibility = Visibility.Collapsed;
            Topmost = true; mini = true; ShowPage("Player");
        }
        else
        {
            Topmost = false; MinWidth = 880; MinHeight = 600;
            Width = normalBounds.Width; Height = normalBounds.Height; Left = normalBounds.Left; Top = normalBounds.Top;
            QueueColumn.Width = new GridLength(245); QueuePanel.Visibility = Visibility.Visible; mini = false;
        }
        UpdatePlayerLayout();
    }
    private void UpdatePlayerLayout()
    {
        bool compact = mini || fullscreen;
        HeaderBar.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        NavigationPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        NavColumn.Width = new GridLength(compact ? 0 : 175);
        NavGap.Width = new GridLength(compact ? 0 : 14);
        // Wide layout compares the unscaled width with 1100; for example ActualWidth 1320 at scale
        // 1.2 gives 1100, so the queue column shows.
        bool wide = !compact && ActualWidth / state.Scale >= 1100;
        QueueColumn.Width = new GridLength(wide ? 245 : 0);
        QueuePanel.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
    }

    private void StopPlayback(object sender, RoutedEventArgs e)
    {
        // Bumping the generation abandons a pending photo decode and stops the carousel from
        // resuming playback.
        Remember(); playGeneration++; pendingResume = 0; slideTimer.Stop(); photoTimer.Stop(); SlideButton.Content = "Start slideshow"; player.Stop(); ScheduleSave();
        Say("Stopped. Your place has been saved when resume is enabled.");
    }

    private void WindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && fullscreen) { FullScreen(sender, e); e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.O) { OpenFiles(sender, e); e.Handled = true; return; }
        // Left and Right step through items on the player page unless an editing control has
        // focus.
        if (section == "Player" && Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Left or Key.Right && !EditingControlHasFocus())
        {
            // A repeated key can otherwise request many preview decodes in one frame.
            if (!e.IsRepeat) Advance(e.Key == Key.Right ? 1 : -1, false);
            e.Handled = true; return;
        }
        // Space toggles playback unless focus is on a control that uses Space itself.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not (TextBox or ComboBox or Slider or Button or CheckBox))
        { TogglePlayback(sender, e); e.Handled = true; }
    }
    private static bool EditingControlHasFocus()
    {
        // Walks up from the focused element, using the visual tree for visuals and the logical
        // tree for others; any Selector, such as a list box, counts as editing so it keeps its
        // arrow keys.
        for (DependencyObject? current = Keyboard.FocusedElement as DependencyObject; current != null; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current is TextBox or ComboBox or Slider or System.Windows.Controls.Primitives.Selector) return true;
        return false;
    }
    private void ContinuousChanged(object sender, RoutedEventArgs e)
    {
        // The ready check keeps the constructor's initial checkbox value from writing state.
        if (ready) { state.ContinuousPlayback = ContinuousCheck.IsChecked == true; ScheduleSave(); }
    }
}
