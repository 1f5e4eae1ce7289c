/*
 * Forwards backdrop drawing to ScenicEffects.Draw with the same arguments, and holds the extra
 * backdrop names that ClockOptions appends to its background choices.
 */
namespace DockLite;

using System.Windows;
using System.Windows.Media;

public static class BackdropEffects
{
    public static void Draw(DrawingContext dc, Rect bounds, string name, double time, double contrast = 1)
        => ScenicEffects.Draw(dc, bounds, name, time, contrast);
    /// <summary>
    /// These names come after the ten built-in entries in ClockOptions.Backgrounds, so that list
    /// follows this order.
    /// </summary>
    public static readonly string[] Extra = ["Neon lasers", "Rainbow warp", "Electric storm", "Plasma waves", "Lava flow", "Deep galaxy", "Cyber grid", "Prism shards", "Confetti", "Candy swirl", "Golden dust", "Toxic mist", "Ice crystals", "Comet trails", "Digital circuit", "Solar flare", "Fireworks", "Hyperspace", "Jellyfish glow", "Retro sunset"];
}
