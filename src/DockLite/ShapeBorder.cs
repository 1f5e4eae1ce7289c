/*
 * Draws a WPF border whose outline is chosen by name from a set of shapes. It fills and strokes
 * that outline, then optionally overlays an animated backdrop effect clipped to it and a
 * chrome-gradient rim. OnRender calls the static Outline to build the geometry from the design
 * name, the inset rectangle and one corner radius. A dispatcher timer and a stopwatch advance a
 * speed-scaled effect clock that OnRender passes to BackdropEffects.Draw. RefreshAnimation starts
 * or stops both together and runs on load, visibility, effect-name, contrast and animation-flag
 * changes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DockLite;

public sealed class ShapeBorder : Border
{
    /// <summary>
    /// The fourth metadata argument is a coerce callback, so any value is held to 0.1..4 and NaN or
    /// infinity becomes 1; with no change callback, a new speed only shows at the next tick.
    /// </summary>
    public static readonly DependencyProperty EffectSpeedProperty = DependencyProperty.Register(
        nameof(EffectSpeed), typeof(double), typeof(ShapeBorder), new FrameworkPropertyMetadata(
            1.0, FrameworkPropertyMetadataOptions.None, null,
            (_, v) => double.IsFinite((double)v) ? Math.Clamp((double)v, .1, 4) : 1.0));
    /// <summary>
    /// Bound in the constructor to the "ChromeTrim" resource; a change only re-renders.
    /// </summary>
    public static readonly DependencyProperty ChromeTrimProperty = DependencyProperty.Register(
        nameof(ChromeTrim), typeof(bool), typeof(ShapeBorder), new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// "Off" disables both the effect drawing and the timer; any other name is handed unchanged to
    /// BackdropEffects.Draw.
    /// </summary>
    public static readonly DependencyProperty EffectNameProperty = DependencyProperty.Register(
        nameof(EffectName), typeof(string), typeof(ShapeBorder), new FrameworkPropertyMetadata("Off",
            FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((ShapeBorder)d).RefreshAnimation()));
    /// <summary>
    /// Coerced to 0..2, with non-finite values becoming 1; zero acts like "Off", skipping the
    /// effect in OnRender and stopping the timer.
    /// </summary>
    public static readonly DependencyProperty EffectContrastProperty = DependencyProperty.Register(
        nameof(EffectContrast), typeof(double), typeof(ShapeBorder), new FrameworkPropertyMetadata(1.0,
            FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((ShapeBorder)d).RefreshAnimation(),
            (_, v) => double.IsFinite((double)v) ? Math.Clamp((double)v, 0, 2) : 1.0));
    /// <summary>
    /// A change re-renders and raises ShapeChanged with this border as sender.
    /// </summary>
    public static readonly DependencyProperty DesignProperty = DependencyProperty.Register(
        nameof(Design), typeof(string), typeof(ShapeBorder), new FrameworkPropertyMetadata("Rounded",
            FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((ShapeBorder)d).ShapeChanged?.Invoke(d, EventArgs.Empty)));

    /// <summary>
    /// About 30 ticks per second; each tick only advances the clock and invalidates, and the
    /// drawing happens in OnRender.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer animation = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Stopped whenever the timer stops, so it counts only running time and effectTime does not
    /// jump after a pause.
    /// </summary>
    private readonly Stopwatch elapsed = new();
    /// <summary>
    /// effectTime is the speed-scaled clock given to the effect; lastTime is the stopwatch reading
    /// at the previous tick.
    /// </summary>
    private double effectTime, lastTime;
    /// <summary>
    /// A plain field rather than a dependency property, so it cannot be bound or styled; its setter
    /// re-evaluates the timer.
    /// </summary>
    private bool animateEffects = true;

    public double EffectSpeed { get => (double)GetValue(EffectSpeedProperty); set => SetValue(EffectSpeedProperty, value); }
    public bool ChromeTrim { get => (bool)GetValue(ChromeTrimProperty); set => SetValue(ChromeTrimProperty, value); }
    public string EffectName { get => (string)GetValue(EffectNameProperty); set => SetValue(EffectNameProperty, value); }
    public bool AnimateEffects { get => animateEffects; set { animateEffects = value; RefreshAnimation(); } }
    public double EffectContrast { get => (double)GetValue(EffectContrastProperty); set => SetValue(EffectContrastProperty, value); }
    public bool IsAnimating => animation.IsEnabled;

    public ShapeBorder()
    {
        // Resource references by key, so replacing those resources updates these properties; a
        // later local SetValue replaces the reference.
        SetResourceReference(EffectContrastProperty, "BackgroundContrast");
        SetResourceReference(EffectSpeedProperty, "BackgroundSpeed");
        SetResourceReference(ChromeTrimProperty, "ChromeTrim");
        animation.Tick += (_, _) =>
        {
            // Re-checked on every tick because the system setting can turn off while running;
            // RefreshAnimation then stops the timer.
            if (!SystemParameters.ClientAreaAnimation)
            {
                RefreshAnimation();
                return;
            }
            double now = elapsed.Elapsed.TotalSeconds;
            // Example: ticks at stopwatch readings 1.000 s and 1.033 s with EffectSpeed 2 add
            // 0.066 to effectTime.
            effectTime += (now - lastTime) * EffectSpeed; lastTime = now;
            InvalidateVisual();
        };
        Loaded += (_, _) => RefreshAnimation();
        // effectTime is kept, so a reloaded border resumes the effect where it stopped.
        Unloaded += (_, _) => { animation.Stop(); elapsed.Stop(); };
        IsVisibleChanged += (_, _) => RefreshAnimation();
    }

    private void RefreshAnimation()
    {
        // Every condition must hold to run; otherwise timer and stopwatch stop, and the invalidate
        // below redraws either way so a stopped effect shows a frozen frame or, when off,
        // vanishes.
        if (IsLoaded && IsVisible && EffectName != "Off" && EffectContrast > 0 && animateEffects
            && SystemParameters.ClientAreaAnimation)
        { elapsed.Start(); animation.Start(); }
        else

        { animation.Stop(); elapsed.Stop(); }
        InvalidateVisual();
    }

    public event EventHandler? ShapeChanged;
    public string Design
    {
        get => (string)GetValue(DesignProperty);
        set => SetValue(DesignProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The larger of the left and top thickness becomes one uniform stroke width for all sides.
        double thickness = Math.Max(BorderThickness.Left, BorderThickness.Top);
        // Insets by half the stroke so the centred pen stays inside the element; e.g. width 100
        // with thickness 4 gives x 2 and width 96.
        Rect rect = new(thickness / 2, thickness / 2,
            Math.Max(0, ActualWidth - thickness), Math.Max(0, ActualHeight - thickness));
        // Only the top-left corner radius is used, for every corner.
        Geometry outline = Outline(Design, rect, CornerRadius.TopLeft);
        dc.DrawGeometry(Background, BorderBrush is not null && thickness > 0
            ? new Pen(BorderBrush, thickness) : null, outline);
        if (EffectName != "Off" && EffectContrast > 0)
        {
            // Clipping keeps the effect inside non-rectangular designs.
            dc.PushClip(outline);
            BackdropEffects.Draw(dc, rect, EffectName, effectTime, EffectContrast);
            dc.Pop();
        }
        // Drawn last so the rim sits over the effect, as a 2-pixel pen with a gradient running
        // from top (0) to bottom (1).
        if (ChromeTrim)
        {
            var trim = new GradientStopCollection
            {
                new GradientStop(Colors.White, 0),
                new GradientStop(Colors.SlateGray, .22),
                new GradientStop(Colors.White, .45),
                new GradientStop(Color.FromRgb(32, 40, 52), .52),
                new GradientStop(Colors.Silver, .80),
                new GradientStop(Colors.White, 1)
            };
            var trimBrush = new LinearGradientBrush(trim, new Point(0, 0), new Point(0, 1));
            dc.DrawGeometry(null, new Pen(trimBrush, 2), outline);
        }
    }

    /// <summary>
    /// Returns a frozen outline for a design name inside r: Geometry.Empty for a zero-size
    /// rectangle, a rounded rectangle for four names, a straight-edged polygon for the listed
    /// names, and otherwise a shape with per-corner curves, where unknown names get the uniform
    /// radius.
    /// </summary>
    public static Geometry Outline(string design, Rect r, double radius)
    {
        Point P(double x, double y) => new(r.X + x, r.Y + y);
        if (r.Width <= 0 || r.Height <= 0) return Geometry.Empty;
        // cut is the bevel size, 16% of the shorter side capped at 12; e.g. 200 by 50 gives
        // min(12, 8) = 8.
        double w = r.Width, h = r.Height, cut = Math.Min(12, Math.Min(w, h) * 0.16);
        // These four names share one rounded rectangle and differ only in the radius the caller
        // passes.
        if (design is "Rounded" or "Pill" or "Square" or "Soft square") return new RectangleGeometry(r, radius, radius);
        // Points are relative to the rectangle's top-left and listed in drawing order; names not
        // listed yield an empty array and fall through to the curved-corner path.
        var points = design switch
        {
            "Chamfer" => [(cut, 0.0), (w - cut, 0), (w, cut), (w, h - cut), (w - cut, h), (cut, h), (0, h - cut), (0, cut)],
            "Hex capsule" => [(cut, 0.0), (w - cut, 0), (w, h / 2), (w - cut, h), (cut, h), (0, h / 2)],
            "Crystal cut" => [(2 * cut, 0.0), (w - cut, 0), (w, cut), (w, h - 2 * cut), (w - 2 * cut, h), (cut, h), (0, h - cut), (0, 2 * cut)],
            "Arrow right" => [(0.0, 0.0), (w - cut, 0), (w, h / 2), (w - cut, h), (0, h), (cut, h / 2)],
            "Arrow left" => [(cut, 0.0), (w, 0), (w - cut, h / 2), (w, h), (cut, h), (0, h / 2)],
            "Shield" => [(cut, 0.0), (w - cut, 0), (w, cut), (w, h - cut), (w / 2, h), (0, h - cut), (0, cut)],
            "Crown" => [(0.0, 0.0), (w * .25, cut), (w * .5, 0), (w * .75, cut), (w, 0), (w, h - cut), (w - cut, h), (cut, h), (0, h - cut)],
            "Lightning" => [(cut, 0.0), (w, 0), (w - cut, h * .45), (w, h * .45), (w - cut, h), (0, h), (cut, h * .55), (0, h * .55)],
            "Ticket" => [(0.0, 0.0), (w, 0), (w, h * .35), (w - cut, h * .5), (w, h * .65), (w, h), (0, h), (0, h * .65), (cut, h * .5), (0, h * .35)],
            "Robot" => [(cut, 0.0), (w - cut, 0), (w - cut, cut), (w, cut), (w, h - cut), (w - cut, h - cut), (w - cut, h), (cut, h), (cut, h - cut), (0, h - cut), (0, cut), (cut, cut)],
            "Circuit" => [(0.0, 0.0), (w * .65, 0), (w * .65, cut / 2), (w - cut, cut / 2), (w, cut), (w, h), (w * .35, h), (w * .35, h - cut / 2), (cut, h - cut / 2), (0, h - cut)],
            "Batwing" => [(0.0, cut), (cut, 0.0), (w * .35, cut / 2), (w * .5, 0), (w * .65, cut / 2), (w - cut, 0), (w, cut), (w - cut, h / 2), (w, h - cut), (w - cut, h), (w * .5, h - cut / 2), (cut, h), (0, h - cut), (cut, h / 2)],
            "Sawtooth" => [(0.0, cut), (cut, 0.0), (w * .25, cut / 2), (w * .4, 0), (w * .6, cut / 2), (w * .75, 0), (w, cut), (w, h - cut), (w - cut, h), (w * .75, h - cut / 2), (w * .6, h), (w * .4, h - cut / 2), (w * .25, h), (0, h - cut)],
            "Space pod" => [(cut, 0.0), (w - cut, 0), (w, cut), (w - cut / 2, h * .3), (w, h * .5), (w - cut / 2, h * .7), (w, h - cut), (w - cut, h), (cut, h), (0, h - cut), (cut / 2, h * .7), (0, h * .5), (cut / 2, h * .3), (0, cut)],
            "Ribbon" => [(0.0, 0.0), (w, 0), (w - cut, h / 2), (w, h), (0, h), (cut, h / 2)],
            "Diamond bevel" => [(cut, cut / 2), (w / 2, 0), (w - cut, cut / 2), (w, h / 2), (w - cut, h - cut / 2), (w / 2, h), (cut, h - cut / 2), (0, h / 2)],
            _ => Array.Empty<(double X, double Y)>()
        };
        if (points.Length > 0)
        {
            var polygon = new StreamGeometry();
            using (var ctx = polygon.Open())
            {
                // Closed and filled, so the last point joins back to the first without an explicit
                // LineTo.
                ctx.BeginFigure(new Point(r.X + points[0].X, r.Y + points[0].Y), true, true);
                foreach (var p in points.Skip(1)) ctx.LineTo(new Point(r.X + p.X, r.Y + p.Y), true, false);
            }
            // Freezing makes the geometry read-only, so it can be shared without change
            // notification.
            polygon.Freeze();
            return polygon;
        }
        // Radii in the order top-left, top-right, bottom-right, bottom-left; e.g. "Dome" rounds
        // only the top two, with radius 2 * cut.
        var corners = design switch
        {
            "Leaf" => new[] { cut * 2, 0, cut * 2, 0 },
            "Reverse leaf" => new[] { 0, cut * 2, 0, cut * 2 },
            "Dome" => new[] { cut * 2, cut * 2, 0, 0 },
            "Bowl" => new[] { 0, 0, cut * 2, cut * 2 },
            "Pebble" => new[] { cut * 2, cut, cut * 2, cut / 2 },
            "Droplet" => new[] { 0, cut * 2, cut * 2, cut * 2 },
            _ => new[] { radius, radius, radius, radius }
        };
        double tl = corners[0], tr = corners[1], br = corners[2], bl = corners[3];
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Each corner is a quadratic curve whose control point is the rectangle corner,
            // joining the two adjoining edges; a radius of zero gives a sharp corner.
            ctx.BeginFigure(P(tl, 0), true, true);
            ctx.LineTo(P(w - tr, 0), true, false);
            ctx.QuadraticBezierTo(P(w, 0), P(w, tr), true, false);
            ctx.LineTo(P(w, h - br), true, false);
            ctx.QuadraticBezierTo(P(w, h), P(w - br, h), true, false);
            ctx.LineTo(P(bl, h), true, false);
            ctx.QuadraticBezierTo(P(0, h), P(0, h - bl), true, false);
            ctx.LineTo(P(0, tl), true, false);
            ctx.QuadraticBezierTo(P(0, 0), P(tl, 0), true, false);
        }
        geometry.Freeze();
        return geometry;
    }
}
