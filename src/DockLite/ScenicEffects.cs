/*
 * Draws one of many named, animated backdrops into a rectangle of a WPF DrawingContext, picked by
 * a case-sensitive name and animated by the time value t. Draw clips to the rectangle and pushes
 * one overall opacity. It then works in unit coordinates, where 0 to 1 spans the width and height,
 * mapped through the local P helper, and the helpers L, D and Path draw lines, dots and sampled
 * polylines. Noise gives each element a fixed base position from its index and a salt, so all
 * motion comes from t. Wrap folds moving values back into 0 to 1, so elements leaving one edge
 * reappear at the other.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DockLite;

public static class ScenicEffects
{
    /// <summary>
    /// Six brushes; callers index them with i % 6 or with loop bounds that stay below six.
    /// </summary>
    private static readonly Brush[] Rainbow = { Brushes.Cyan, Brushes.MediumPurple, Brushes.HotPink, Brushes.Orange, Brushes.SpringGreen, Brushes.Gold };

    /// <summary>
    /// Returns the fractional part, always in [0, 1) even for negatives: Wrap(1.3) is 0.3 and
    /// Wrap(-0.25) is 0.75, which lets upward motion such as Noise(i, 2) - t * 0.08 loop around.
    /// </summary>
    private static double Wrap(double n) => n - Math.Floor(n);

    /// <summary>
    /// Sine hash that returns the same value in [0, 1) for the same index and salt on every call.
    /// Salts 1 and 2 give the x and y of the same element.
    /// </summary>
    private static double Noise(int index, int salt)
    {
        return Wrap(Math.Sin((index + 1) * 12.9898 + salt * 78.233) * 43758.5453);
    }

    public static void Draw(DrawingContext dc, Rect r, string? name, double t, double contrast)
    {
        // s is the shorter side, used where a size or stroke should follow the smaller dimension.
        double w = r.Width, h = r.Height, s = Math.Min(w, h);
        // Returns before anything is pushed, so an empty or inverted rectangle needs no Pop. A
        // null name passes this check but matches no case below.
        if (w <= 0 || h <= 0 || name is "Off" or "None") return;

        // The clip and this opacity are undone by the two Pops at the end. Every case must pop
        // whatever it pushes itself, or those final Pops would remove the wrong entries.
        dc.PushClip(new RectangleGeometry(r));
        // For example, contrast 1 gives 0.65, contrast 2 gives 1.3 clamped to 1.0, and negative
        // contrast gives 0.
        dc.PushOpacity(Math.Clamp(contrast * 0.65, 0.0, 1.0));

        // (0.5, 0.5) is the centre of r. Values outside 0 to 1 fall outside r and are cut off by
        // the clip.
        Point P(double x, double y) => new Point(r.X + x * w, r.Y + y * h);

        void L(Brush b, double x, double y, double xx, double yy, double width = 1.0)
        {
            dc.DrawLine(new Pen(b, width), P(x, y), P(xx, yy));
        }

        // size is a radius in pixels, not in unit coordinates, so dots keep their size when the
        // rectangle grows.
        void D(Brush b, double x, double y, double size)
        {
            dc.DrawEllipse(b, null, P(x, y), size, size);
        }

        // Samples point at count + 1 parameters, 0, 1/count, and so on up to 1, so 40 gives 41
        // points, as one unfilled, open stroke. point must return a mapped Point, which is why
        // callers pass P(...).
        void Path(Brush brush, double width, Func<double, Point> point, int count = 40)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(point(0), false, false);
                for (int i = 1; i <= count; i++) ctx.LineTo(point((double)i / count), true, false);
            }
            dc.DrawGeometry(null, new Pen(brush, width), g);
        }

        switch (name)
        {
            case "Space stars":
                for (int i = 0; i < 70; i++)
                {
                    // Opacity ranges from 0.3 to 1.0, and the + i phase makes each star twinkle
                    // out of step with the others.
                    dc.PushOpacity(0.3 + 0.7 * Math.Abs(Math.Sin(t * 0.45 + i)));
                    // i % 3 sets both the drift speed (1, 2 or 3 times 0.004) and the radius (0.5,
                    // 0.95 or 1.4).
                    D(Brushes.White, Wrap(Noise(i, 1) + t * 0.004 * (1 + i % 3)), Wrap(Noise(i, 2)), 0.5 + i % 3 * 0.45);
                    dc.Pop();
                }
                break;
            case "Meteor shower":
                for (int i = 0; i < 14; i++)
                {
                    var x = Wrap(Noise(i, 1) + t * 0.12);
                    var y = Wrap(i * 0.37 + t * 0.25);
                    // The tail reaches up and to the left from the head at (x, y).
                    L(Brushes.LightSteelBlue, x, y, x - 0.09, y - 0.18);
                    D(Brushes.White, x, y, 1.5);
                }
                break;
            case "Aurora":
                for (int band = 0; band < 28; band++)
                {
                    dc.PushOpacity(0.15);
                    // band * 0.007 stacks the 28 curves over about 0.19 of the height. Their 0.15
                    // opacities build up where the curves overlap.
                    Path(band % 2 == 0 ? Brushes.SpringGreen : Brushes.MediumPurple, 3, q => P(q, 0.42 + Math.Sin(q * 7 + t * 0.3) * 0.16 + Math.Sin(q * 18 + t) * 0.05 + band * 0.007));
                    dc.Pop();
                }
                break;
            case "Nebula":
                for (int i = 0; i < 9; i++)
                {
                    // Even blobs are purple and odd ones blue, each fading to transparent at its
                    // rim.
                    var br = new RadialGradientBrush(i % 2 == 0 ? Color.FromArgb(100, 132, 65, 220) : Color.FromArgb(75, 35, 130, 240), Colors.Transparent);
                    dc.DrawEllipse(br, null, P(0.5 + Math.Sin(i * 3 + t * 0.06) * 0.4, 0.5 + Math.Cos(i * 4 + t * 0.05) * 0.35), w * 0.4, h * 0.65);
                }
                break;
            case "Matrix rain":
                for (int i = 0; i < 20; i++)
                {
                    for (int tr = 0; tr < 6; tr++)
                    {
                        dc.PushOpacity(1.0 - tr * 0.14);
                        // The glyph alternates between "0" and "1" and flips three times per unit
                        // of t.
                        var text = ((i + tr + (int)(t * 3)) % 2).ToString();
                        var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), 9.0, Brushes.LimeGreen, 1.0);
                        // Columns sit at i / 19, so the 20 columns run from 0 to 1. Each trail
                        // step sits 0.1 above the one before and loses 0.14 opacity, so tr 5 is at
                        // 0.3.
                        dc.DrawText(ft, P(i / 19.0, Wrap(t * (0.1 + i % 3 * 0.02) + i * 0.31 - tr * 0.1)));
                        dc.Pop();
                    }
                }
                break;
            case "Fireflies":
                for (int i = 0; i < 22; i++)
                {
                    // Cubing the absolute sine keeps each firefly dim most of the time, with short
                    // bright peaks.
                    dc.PushOpacity(Math.Pow(Math.Abs(Math.Sin(t * 0.8 + i)), 3));
                    D(Brushes.YellowGreen, Wrap(Noise(i, 1) + Math.Sin(t * 0.5 + i) * 0.05), Wrap(Noise(i, 2) + Math.Cos(t * 0.7 + i) * 0.08), 2);
                    dc.Pop();
                }
                break;
            case "Snowfall":
                for (int i = 0; i < 45; i++)
                {
                    // y grows with t, so flakes fall at 0.04, 0.06 or 0.08 per unit of t, and the
                    // sine adds a small sideways sway.
                    D(Brushes.White, Wrap(Noise(i, 1) + Math.Sin(t * 0.5 + i) * 0.03), Wrap(Noise(i, 2) + t * (0.04 + i % 3 * 0.02)), 0.6 + i % 3 * 0.5);
                }
                break;
            case "Bubbles":
                for (int i = 0; i < 15; i++)
                {
                    var p = P(Wrap(Noise(i, 1) + Math.Sin(t + i) * 0.02), Wrap(Noise(i, 2) - t * 0.08));
                    // Radii are 3, 5, 7, 9 and 11 pixels, repeating.
                    var sz = 3 + i % 5 * 2.0;
                    dc.DrawEllipse(null, new Pen(Brushes.LightSkyBlue, 0.8), p, sz, sz);
                    // Small highlight placed up and to the left of the bubble centre.
                    dc.DrawEllipse(Brushes.White, null, new Point(p.X - sz * 0.35, p.Y - sz * 0.4), 1, 1);
                }
                break;
            case "Ember sparks":
                for (int i = 0; i < 35; i++)
                {
                    var y = Wrap(Noise(i, 2) - t * 0.15);
                    // y is also the opacity, so a spark fades as it rises toward the top and
                    // returns at full strength at the bottom after wrapping.
                    dc.PushOpacity(y);
                    L(i % 3 == 0 ? Brushes.Gold : Brushes.OrangeRed, Wrap(Noise(i, 1) + Math.Sin(t + i) * 0.025), y, Wrap(Noise(i, 1) + Math.Sin(t + i) * 0.025), y + 0.035, 1.5);
                    dc.Pop();
                }
                break;
            case "Lava flow":
                for (int i = 0; i < 8; i++)
                {
                    var br = new RadialGradientBrush(Colors.OrangeRed, Color.FromArgb(15, 120, 0, 0));
                    // Blob centres start at 0.15 + i * 0.1, which spreads them from 0.15 to 0.85
                    // before the sway is added.
                    dc.DrawEllipse(br, null, P(0.15 + i * 0.1 + Math.Sin(t * 0.2 + i) * 0.06, 0.5 + Math.Sin(t * 0.35 + i * 2) * 0.4), w * 0.09, h * (0.16 + Math.Sin(t * 0.4 + i) * 0.04));
                }
                break;
            case "Ocean drift":
                for (int row = 0; row < 11; row++)
                {
                    // row / 10 places the eleven waves from the top edge (0) to the bottom edge
                    // (1).
                    Path(row % 3 == 0 ? Brushes.LightCyan : Brushes.DodgerBlue, 1, q => P(q, row / 10.0 + Math.Sin(q * 22 - t * 1.4 + row) * 0.025 + Math.Cos(q * 11 + t + row) * 0.015));
                }
                break;
            case "Neon lasers":
                for (int i = 0; i < 6; i++)
                {
                    // i runs 0 to 5, matching the six Rainbow entries, so no modulo is needed.
                    L(Rainbow[i], 0.5, 1.0, 0.5 + Math.Sin(t * 0.5 + i) * 0.65, 0.0, 2.0);
                }
                break;
            case "Rainbow warp":
                for (int i = 0; i < 14; i++)
                {
                    // The radius follows phase squared, so rings speed up as they grow: phase 0.5
                    // gives a quarter of the width. When phase wraps to 0, the ring restarts at
                    // the centre.
                    var phase = Wrap(i / 14.0 + t * 0.18);
                    dc.DrawEllipse(null, new Pen(Rainbow[i % 6], 2), P(0.5, 0.5), w * phase * phase, h * phase * phase);
                }
                break;
            case "Electric storm":
                // Lightning shows only while the fractional part of 0.7t is below 0.25, which is a
                // quarter of each cycle of about 1.43 time units.
                if (Wrap(t * 0.7) < 0.25)
                {
                    for (int bolt = 0; bolt < 3; bolt++)
                    {
                        // Math.Floor(t * 7) changes the zigzag in steps, seven times per unit of
                        // t, rather than smoothly. The bolts stand at x 0.2, 0.5 and 0.8.
                        Path(Brushes.AliceBlue, 1.5, q => P(0.2 + bolt * 0.3 + Math.Sin(q * 55 + Math.Floor(t * 7)) * 0.035, q), 24);
                    }
                }
                break;
            case "Plasma waves":
                for (int i = 0; i < 9; i++)
                {
                    // Path runs each lambda before the loop moves on, so the lambda sees the
                    // current i.
                    Path(Rainbow[i % 6], 2, q => P(q, 0.5 + Math.Sin(q * 10 + t * 1.5 + i * 0.4) * Math.Cos(q * 4 - t) * 0.36), 40);
                }
                break;
            case "Deep galaxy":
                for (int i = 0; i < 140; i++)
                {
                    var ang = i * 0.4 + t * 0.06;
                    // The square root spreads points evenly by area: i = 35 gives radius 0.23. The
                    // 0.45 factor on y flattens the spiral into a tilted disc.
                    var radius = Math.Sqrt(i / 140.0) * 0.46;
                    D(i % 4 == 0 ? Brushes.Gold : Brushes.LightSteelBlue, 0.5 + Math.Cos(ang) * radius, 0.5 + Math.Sin(ang) * radius * 0.45, 0.5 + i % 3 * 0.35);
                }
                break;
            case "Cyber grid":
                for (int i = -10; i <= 10; i++)
                    L(Brushes.DeepPink, 0.5, 0.35, 0.5 + i * 0.15, 1.0, 1.0);
                for (int i = 0; i < 12; i++)
                {
                    var depth = Wrap(i / 12.0 + t * 0.12);
                    // Squaring depth crowds the lines near the horizon: depth 0.5 gives y 0.5125,
                    // not 0.675.
                    L(Brushes.DeepSkyBlue, 0.0, 0.35 + depth * depth * 0.65, 1.0, 0.35 + depth * depth * 0.65);
                }
                break;
            case "Prism shards":
                for (int i = 0; i < 14; i++)
                {
                    var x = Wrap(Noise(i, 1));
                    var y = Wrap(Noise(i, 2));
                    var g = new StreamGeometry();
                    using (var ctx = g.Open())
                    {
                        // A closed, filled figure, so the three points make a triangle.
                        ctx.BeginFigure(P(x, y), true, true);
                        ctx.LineTo(P(x + 0.1, y + 0.24), true, false);
                        ctx.LineTo(P(x - 0.08, y + 0.17), true, false);
                    }
                    // Opacity swings between 0.1 and 0.6.
                    dc.PushOpacity(0.35 + 0.25 * Math.Sin(t + i));
                    dc.DrawGeometry(Rainbow[i % 6], new Pen(Brushes.White, 0.5), g);
                    dc.Pop();
                }
                break;
            case "Confetti":
                for (int i = 0; i < 40; i++)
                {
                    var pp = P(Wrap(Noise(i, 1)), Wrap(Noise(i, 2) + t * 0.1));
                    // Rotates about pp, which is also the top-left corner of the piece drawn next.
                    dc.PushTransform(new RotateTransform(t * 80.0 + i * 33, pp.X, pp.Y));
                    dc.DrawRectangle(Rainbow[i % 6], null, new Rect(pp.X, pp.Y, 2 + i % 3, 5));
                    dc.Pop();
                }
                break;
            case "Candy swirl":
                for (int arm = 0; arm < 6; arm++)
                {
                    // The stroke grows with the shorter side but never drops below 2. The six arms
                    // are offset by pi / 3, and each spirals out to 0.7, past the edges.
                    Path(arm % 2 == 0 ? Brushes.HotPink : Brushes.White, Math.Max(2, s * 0.055), q => P(0.5 + Math.Cos(q * 10 + t + arm * Math.PI / 3) * q * 0.7, 0.5 + Math.Sin(q * 10 + t + arm * Math.PI / 3) * q * 0.7));
                }
                break;
            case "Golden dust":
                for (int i = 0; i < 50; i++)
                {
                    var x = Wrap(Noise(i, 1) + t * 0.018);
                    var y = Wrap(Noise(i, 2) - t * 0.025);
                    D(Brushes.Gold, x, y, 0.4 + i % 4 * 0.45);
                    // Particles 0, 9, 18, 27, 36 and 45 also get a small cross-shaped glint.
                    if (i % 9 == 0)
                    {
                        L(Brushes.LemonChiffon, x - 0.007, y, x + 0.007, y);
                        L(Brushes.LemonChiffon, x, y - 0.025, x, y + 0.025);
                    }
                }
                break;
            case "Toxic mist":
                for (int i = 0; i < 7; i++)
                {
                    var br = new RadialGradientBrush(Color.FromArgb(65, 145, 255, 20), Colors.Transparent);
                    // The mist drifts right and wraps around, bobbing near 0.75 of the height.
                    dc.DrawEllipse(br, null, P(Wrap(i * 0.23 + t * 0.025), 0.75 + Math.Sin(t * 0.2 + i) * 0.17), w * 0.45, h * 0.35);
                }
                break;
            case "Ice crystals":
                for (int i = 0; i < 12; i++)
                {
                    var cx = Wrap(Noise(i, 1));
                    var cy = Wrap(Noise(i, 2) + t * 0.02);
                    for (int arm = 0; arm < 6; arm++)
                    {
                        var a = arm * Math.PI / 3 + t * 0.1;
                        var ex = Math.Cos(a) * 0.025;
                        var ey = Math.Sin(a) * 0.1;
                        L(Brushes.LightCyan, cx, cy, cx + ex, cy + ey);
                        // Adds a short side branch 60 percent of the way along each arm.
                        L(Brushes.LightCyan, cx + ex * 0.6, cy + ey * 0.6, cx + ex * 0.6 - ey * 0.1, cy + ey * 0.6 + ex * 0.5);
                    }
                }
                break;
            case "Comet trails":
                for (int i = 0; i < 4; i++)
                {
                    // i runs 0 to 3, so only the first four Rainbow colours are used. The tail
                    // trails 0.2 of the width behind the white head drawn next.
                    Path(Rainbow[i], 1.3, q => P(Wrap(t * 0.1 + i * 0.27) - q * 0.2, 0.5 + Math.Sin(t + i + q) * 0.32), 40);
                    D(Brushes.White, Wrap(t * 0.1 + i * 0.27), 0.5 + Math.Sin(t + i) * 0.32, 2.5);
                }
                break;
            case "Digital circuit":
                for (int i = 0; i < 12; i++)
                {
                    // Rows are centred in twelve equal bands, so i = 0 sits at about 0.042.
                    var y = (i + 0.5) / 12.0;
                    var x = Wrap(Noise(i, 1));
                    L(Brushes.Teal, 0.0, y, x, y);
                    L(Brushes.Teal, x, y, x, y + 0.1);
                    L(Brushes.Teal, x, y + 0.1, 1.0, y + 0.1);
                    // The cyan pulse moves only along the row's first level and does not follow
                    // the bends.
                    D(Brushes.Cyan, Wrap(t * 0.13 + i * 0.17), y, 1.5);
                }
                break;
            case "Solar flare":
                // The sun's radius is in pixels from the shorter side, so it stays round.
                dc.DrawEllipse(new RadialGradientBrush(Colors.Gold, Colors.OrangeRed), null, P(0.5, 0.65), s * 0.27, s * 0.27);
                for (int i = 0; i < 14; i++)
                {
                    var a = i * Math.PI / 7;
                    // Multiplying by s / w and s / h turns a radius measured in shorter-side units
                    // into each axis, so the loops stay circular. Each loop spans 0.3 radians from
                    // a and bulges up to about 0.13 past radius 0.25 at q = 0.5.
                    Path(Brushes.Orange, 1.2, q => P(0.5 + Math.Cos(a + q * 0.3) * (0.25 + Math.Sin(q * Math.PI) * (0.1 + 0.03 * Math.Sin(t + i))) * s / w, 0.65 + Math.Sin(a + q * 0.3) * (0.25 + Math.Sin(q * Math.PI) * (0.1 + 0.03 * Math.Sin(t + i))) * s / h));
                }
                break;
            case "Fireworks":
                for (int burst = 0; burst < 3; burst++)
                {
                    // Bursts are a third of a cycle apart. age drives the spread, the fade (1 -
                    // age) and a downward droop of age * age * 0.2.
                    var age = Wrap(t * 0.35 + burst * 0.33);
                    for (int ray = 0; ray < 20; ray++)
                    {
                        dc.PushOpacity(1.0 - age);
                        // 20 rays at pi / 10 steps cover the full circle.
                        var ang = ray * Math.PI / 10;
                        // burst runs 0 to 2, so burst * 2 picks Rainbow entries 0, 2 and 4, all
                        // within the six entries.
                        D(Rainbow[burst * 2], 0.2 + burst * 0.3 + Math.Cos(ang) * age * 0.2, 0.35 + Math.Sin(ang) * age * 0.4 + age * age * 0.2, 1.5);
                        dc.Pop();
                    }
                }
                break;
            case "Hyperspace":
                for (int i = 0; i < 55; i++)
                {
                    var ang = i * 2.4;
                    var k = Wrap(Noise(i, 1) + t * 0.4);
                    // Squaring k makes streaks speed up away from the centre, and the streak
                    // length of 0.08k grows with them.
                    var d = k * k;
                    L(Brushes.White, 0.5 + Math.Cos(ang) * d, 0.5 + Math.Sin(ang) * d, 0.5 + Math.Cos(ang) * (d + 0.08 * k), 0.5 + Math.Sin(ang) * (d + 0.08 * k));
                }
                break;
            case "Jellyfish glow":
                for (int i = 0; i < 4; i++)
                {
                    var x = 0.15 + i * 0.23;
                    var y = 0.35 + Math.Sin(t * 0.5 + i) * 0.15;
                    dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(180, 185, 110, 255), Colors.Transparent), null, P(x, y), w * 0.06, h * 0.12);
                    for (int tentacle = 0; tentacle < 4; tentacle++)
                    {
                        // Tentacle roots sit at -1.5 to 1.5 times 0.012 around x. The sway is
                        // scaled by q, so the root stays still and the tip moves most.
                        Path(Brushes.MediumPurple, 0.8, q => P(x + (tentacle - 1.5) * 0.012 + Math.Sin(q * 8 + t * 2 + i) * q * 0.025, y + q * 0.35), 40);
                    }
                }
                break;
            case "Retro sunset":
                dc.DrawEllipse(Brushes.Coral, null, P(0.5, 0.46), s * 0.34, s * 0.34);
                for (int i = 0; i < 9; i++)
                    dc.DrawRectangle(Brushes.MidnightBlue, null, new Rect(r.X, r.Y + h * (0.45 + i * 0.035), w, 1 + i * 0.5));
                // This ground band covers the bottom 22 percent, including the lower part of the
                // sun.
                dc.DrawRectangle(Brushes.MidnightBlue, null, new Rect(r.X, r.Y + h * 0.78, w, h * 0.22));
                for (int i = 0; i < 7; i++)
                    L(Brushes.DeepPink, 0.0, 0.78 + Wrap(i / 7.0 + t * 0.1) * 0.22, 1.0, 0.78 + Wrap(i / 7.0 + t * 0.1) * 0.22);
                break;
        }

        // Pops the overall opacity first, then the clip, the reverse of how they were pushed.
        dc.Pop();
        dc.Pop();
    }
}
