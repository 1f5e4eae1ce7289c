using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DockLite;

namespace LorneTra;

/// <summary>An app-wide 30fps backdrop that pauses itself when invisible or when animations are disabled.</summary>
public sealed class AmbientBackground : FrameworkElement
{
    public bool ReducedMotion { get; set; }
    public string Mode { get; set; } = "Space stars";

    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private double time, last;

    public AmbientBackground()
    {
        IsHitTestVisible = false;
        timer.Tick += (_, _) =>
        {
            // Limiting each step to 0.1 s means a stall or a hidden period advances the animation
            // by at most one small step.
            double now = elapsed.Elapsed.TotalSeconds, delta = Math.Min(.1, now - last); last = now;
            // Time only advances while the backdrop is drawn, so paused effects resume from the
            // same frame.
            if (!ReducedMotion && IsVisible && SystemParameters.ClientAreaAnimation && Mode != "None") { time += delta * (TryFindResource("BackgroundSpeed") is double s ? s : 1); InvalidateVisual(); }
        };
        // A reopened window keeps the selected Effect but starts motion without waiting for another setting change.
        Loaded += (_, _) => { last = elapsed.Elapsed.TotalSeconds; timer.Start(); };
        // Stopping the timer on unload stops ticks for a window that is no longer shown.
        Unloaded += (_, _) => timer.Stop();
    }

    protected override void OnRender(DrawingContext dc)
    {
        BackdropEffects.Draw(dc, new Rect(RenderSize), Mode, time, TryFindResource("BackgroundContrast") is double contrast ? contrast : 1);
    }
}
