/*
 * Draws audio levels in one of the Styles, repainting every 40 ms while loaded. Each OnRender
 * pulls a Snapshot from Source, or silence when there is none. It then eases the left and right
 * levels toward that snapshot, decays the peak marker, and draws by Mode inside a clip to the
 * element's bounds. Any Mode not matched earlier, including unknown names, falls to the spectrum
 * branch. RenderPreview reuses OnRender to paint a 320x180 thumbnail, which also advances the
 * smoothing state.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LorneTra;

/// <summary>Twelve drawn audio-reactive treatments. Each is chosen manually; none attempts to compete with real hardware meters.</summary>
public sealed class AudioVisualizer : FrameworkElement
{
    /// <summary>
    /// Smoothed levels and the peak, each in 0 to 1 and carried between repaints.
    /// </summary>
    private double l, r, peak;
    public AudioAnalysis? Source { get; set; }
    /// <summary>
    /// Passed to Snapshot; with this default, every frame reads as silence.
    /// </summary>
    public Func<bool> Playing { get; set; } = () => false;
    public string Mode { get; set; } = "Analog VU";
    public double Sensitivity { get; set; } = 2.0;
    public double MotionSpeed { get; set; } = 1.0;
    public bool Stereo { get; set; } = true;
    public bool PeakHold { get; set; } = true;
    public static readonly string[] Styles = {
        "Analog VU", "Vintage radio", "Studio needles", "LED stereo", "Spectrum bars",
        "Mirror spectrum", "Waveform", "Oscilloscope", "Circular spectrum", "Bouncing dots", "Neon ribbons", "Star pulse" };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    public AudioVisualizer()
    {
        IsHitTestVisible = false;
        timer.Tick += (_, _) => InvalidateVisual();
        Loaded += (_, _) => timer.Start();
        Unloaded += (_, _) => timer.Stop();
    }

    public BitmapSource RenderPreview()
    {
        // An element not yet laid out is measured and arranged at 640x360, so ActualWidth and
        // ActualHeight can be used for the scale.
        if (ActualWidth < 2 || ActualHeight < 2) { Measure(new Size(640, 360)); Arrange(new Rect(0, 0, 640, 360)); }
        var visual = new DrawingVisual();
        // Scaling by 320/width and 180/height fits the whole drawing into the bitmap, whatever its
        // aspect ratio.
        using (DrawingContext drawing = visual.RenderOpen()) { drawing.PushTransform(new ScaleTransform(320 / ActualWidth, 180 / ActualHeight)); OnRender(drawing); drawing.Pop(); }
        RenderTargetBitmap image = new(320, 180, 96, 96, PixelFormats.Pbgra32);
        image.Render(visual);
        // Frozen so the bitmap is immutable and usable from other threads.
        image.Freeze();
        return image;
    }

    protected override void OnRender(DrawingContext dc)
    {
        void Text(string text, double x, double y, double size, Brush color) =>
            dc.DrawText(new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip), new(x, y));
        if (ActualWidth < 2 || ActualHeight < 2) return;
        var data = Source?.Snapshot(Playing()) ?? (0, 0, new float[1024], new double[32]);
        // This is the fraction of the remaining gap covered per repaint, kept within .04 to .8; a
        // MotionSpeed of 1 gives .16.
        double speed = Math.Clamp(.16 * MotionSpeed, .04, .8);
        // Example: Left .3 at sensitivity 2 targets .6, so a level starting at 0 moves to .096 on
        // this frame.
        l += (Math.Clamp(data.Left * Sensitivity, 0, 1) - l) * speed;
        r += (Math.Clamp(data.Right * Sensitivity, 0, 1) - r) * speed;
        // The analyzers publish several snapshots between repaints, so peak hold also needs a timed decay.
        peak = Math.Max(Math.Max(l, r), peak - (PeakHold ? .004 : .05));
        Brush accent = TryFindResource("Accent") as Brush ?? Brushes.Cyan;
        double w = ActualWidth, h = ActualHeight;
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(5, 10, 18)), null, new Rect(0, 0, w, h));
        // Popped at the end, after the peak bar, so every style is clipped to the element.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));
        if (Mode is "Analog VU" or "Vintage radio" or "Studio needles")
        {
            // In mono, one full-width meter shows the average of both channels.
            int panels = Stereo ? 2 : 1;
            for (int side = 0; side < panels; side++)
            {
                double pw = w / panels, x0 = side * pw;
                Point center = new(x0 + pw * .5, h * .78);
                double radius = Math.Min(pw * .4, h * .57);
                SolidColorBrush face = Mode == "Studio needles" ? Brushes.DarkSlateGray : new SolidColorBrush(Color.FromRgb(229, 206, 148));
                SolidColorBrush ink = Mode == "Studio needles" ? Brushes.White : Brushes.Black;
                dc.DrawRoundedRectangle(face, new Pen(accent, 2), new Rect(x0 + pw * .04, h * .12, pw * .92, h * .76), 12, 12);
                for (int i = 0; i <= 10; i++)
                {
                    // Eleven ticks run from 1.2π to 1.8π. Because y points down, this is the upper
                    // arc; ticks 8 to 10 are red.
                    double angle = Math.PI * (1.2 + i * .06);
                    Point P(double len) => new(center.X + Math.Cos(angle) * len, center.Y + Math.Sin(angle) * len);
                    dc.DrawLine(new Pen(i > 7 ? Brushes.IndianRed : ink, 2), P(radius * .85), P(radius));
                }
                double value = Stereo ? side == 0 ? l : r : (l + r) / 2;
                // The 0-to-1 level maps onto the same arc, so .5 points straight up at 1.5π.
                double at = Math.PI * (1.2 + value * .6);
                dc.DrawLine(new Pen(Brushes.Firebrick, Math.Max(1.5, w / 300)), center, new Point(center.X + Math.Cos(at) * radius * .9, center.Y + Math.Sin(at) * radius * .9));
                dc.DrawEllipse(ink, null, center, 4, 4);
                Text(Mode == "Vintage radio" ? "TUNED • SIGNAL" : side == 0 ? "L • VU" : "R • VU", x0 + pw * .18, h * .68, Math.Clamp(pw / 18, 9, 22), ink);
            }
        }
        else if (Mode == "LED stereo")
        {
            // Thirty segments per channel: 0 to 19 use the accent, 20 to 24 are gold and 25 to 29
            // orange-red.
            for (int side = 0; side < (Stereo ? 2 : 1); side++) for (int i = 0; i < 30; i++)
            {
                double value = Stereo ? side == 0 ? l : r : (l + r) / 2;
                // A segment is lit when the level exceeds i/30, so .5 lights segments 0 to 14;
                // unlit ones stay at 12% opacity.
                dc.PushOpacity(value > i / 30d ? 1 : .12);
                dc.DrawRectangle(i <= 24 ? i > 19 ? Brushes.Gold : accent : Brushes.OrangeRed, null, new Rect(w * .08 + i * w * .028, h * (.3 + side * .25), w * .02, h * .12));
                dc.Pop();
            }
        }
        else if (Mode is "Waveform" or "Oscilloscope" or "Neon ribbons")
        {
            if (Mode == "Oscilloscope")
            {
                // Graticule marks anchor the wave.
                for (int i = 1; i < 10; i++) dc.DrawLine(new Pen(Brushes.DarkGreen, .5), new Point(w * i / 10, 0), new Point(w * i / 10, h));
                for (int i = 1; i < 10; i++) dc.DrawLine(new Pen(Brushes.DarkGreen, .5), new Point(0, h * i / 10), new Point(w, h * i / 10));
                accent = Brushes.Lime;
            }
            StreamGeometry geometry = new();
            using (StreamGeometryContext context = geometry.Open())
            {
                for (int i = 0; i < 256; i++)
                {
                    // Every fourth of the 1024 wave samples gives 256 points across the width.
                    // Amplitude is scaled by Sensitivity around mid-height and may run past the
                    // clip.
                    Point point = new(i * w / 255, h * .5 + data.Wave[i * 4] * Sensitivity * h * .4);
                    if (i == 0) context.BeginFigure(point, false, false); else context.LineTo(point, true, false);
                }
            }
            if (Mode == "Neon ribbons")
            {
                // The wider translucent pass is the existing glow treatment: no shader or image asset is needed.
                dc.PushOpacity(.2); dc.DrawGeometry(null, new Pen(accent, 10), geometry); dc.Pop();
            }
            dc.DrawGeometry(null, new Pen(accent, 2), geometry);
        }
        else
        {
            // This branch draws Spectrum bars, Mirror spectrum, Circular spectrum, Star pulse,
            // Bouncing dots and any unrecognized mode.
            for (int i = 0; i < 32; i++)
            {
                double magnitude = Math.Clamp(data.Spectrum[i] * Sensitivity, 0, 1), x = w * (i + .5) / 32;
                if (Mode is "Circular spectrum" or "Star pulse")
                {
                    // Spokes step π/16 around the full circle. A spoke reaches radius×(1+2m), so a
                    // full-scale band triples its length.
                    double angle = i * Math.PI / 16, radius = Math.Min(w, h) * .2;
                    Point inner = new(w / 2 + Math.Cos(angle) * radius, h / 2 + Math.Sin(angle) * radius);
                    Point outer = new(w / 2 + Math.Cos(angle) * radius * (1 + magnitude * 2), h / 2 + Math.Sin(angle) * radius * (1 + magnitude * 2));
                    dc.DrawLine(new Pen(accent, 3), inner, outer);
                    if (Mode == "Star pulse") dc.DrawEllipse(Brushes.White, null, outer, 2 + magnitude * 4, 2 + magnitude * 4);
                }
                else if (Mode == "Bouncing dots")
                    dc.DrawEllipse(accent, null, new Point(x, h * .85 - magnitude * h * .7), Math.Max(2, w / 120), Math.Max(2, w / 120));
                else
                {
                    // Bars keep at least 1 pixel so silent bands stay visible. Mirror centers them
                    // vertically; the other styles rise from 90% of the height.
                    double barHeight = Math.Max(1, magnitude * h * .8);
                    dc.DrawRoundedRectangle(accent, null, new Rect(x - w / 85, Mode == "Mirror spectrum" ? h / 2 - barHeight / 2 : h * .9 - barHeight, w / 45, barHeight), 2, 2);
                }
            }
        }
        // The peak bar's width is 90% of the element width times peak.
        if (PeakHold) dc.DrawRectangle(accent, null, new Rect(w * .05, h * .95, w * .9 * peak, 2));
        dc.Pop();
    }
}
