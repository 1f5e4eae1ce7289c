/*
 * Turns a saved UserState into app-wide WPF resources that other elements look up by key. Apply
 * picks the accent from a named palette or a validated custom hex color, builds a surface gradient
 * from scaled shades of the palette color according to the material, and writes brushes, clamped
 * numbers, a corner radius and shape names into Application.Current.Resources. Each call
 * overwrites the earlier values, so a later call restyles everything. The backdrop reads
 * BackgroundSpeed and BackgroundContrast from here as doubles.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using DockLite;

namespace LorneTra;

/// <summary>Global appearance applier for LorneTra. Publishes the chosen palette, material and shape as app-wide resources.</summary>
public static class Appearance
{
    /// <summary>
    /// Values are six hex digits without '#'; Apply adds the prefix before parsing.
    /// </summary>
    public static readonly Dictionary<string, string> Palettes = new()
    {
        ["Amethyst"]="AA77E8", ["Aquamarine"]="5FE5E2", ["Cobalt"]="6AABFF", ["Cherry"]="FF688D",
        ["Champagne"]="F1D6A6", ["Jade"]="77DDB0", ["Lavender"]="C8ADFF", ["Peach"]="FFB395",
        ["Periwinkle"]="A5B7FF", ["Ruby"]="E95372", ["Seafoam"]="A0EDCB", ["Midnight Gold"]="E9C45F",
        ["Aurora"]="40DFFF", ["Neon Ocean"]="00E5FF", ["Arctic Glass"]="C4F5FF", ["Sapphire"]="5390FF",
        ["Electric Violet"]="B474FF", ["Cyberpunk"]="FF30BC", ["Magenta Pulse"]="FF35A3", ["Rose Quartz"]="F49FC3",
        ["Crimson Steel"]="F04C61", ["Sunset"]="FF8546", ["Ember"]="FF6B1A", ["Copper"]="DA9B61",
        ["Gold Rush"]="ECCD2C", ["Lime Circuit"]="A8FF24", ["Emerald"]="38E68B", ["Forest Night"]="85C86B",
        ["Teal Current"]="36D8CE", ["Slate"]="A7C3CF", ["Graphite"]="D0D0D0", ["Mono Ice"]="F1FBFF"
    };
    public static readonly string[] Materials = { "Glass", "Crystal", "Glossy", "Brushed metal", "Metallic", "Matte" };
    public static readonly string[] Shapes = { "Rounded", "Pill", "Square", "Soft square", "Chamfer", "Hex capsule", "Crystal cut", "Leaf", "Reverse leaf", "Dome", "Bowl", "Pebble", "Droplet", "Arrow right", "Arrow left", "Shield", "Crown", "Lightning", "Ticket", "Robot", "Circuit", "Batwing", "Sawtooth", "Space pod", "Ribbon", "Diamond bevel" };
    /// <summary>
    /// Appends "None" to the clock backgrounds; the backdrop stops advancing while its Mode is
    /// "None".
    /// </summary>
    public static readonly string[] Backgrounds = ClockOptions.Backgrounds.Concat(new[] { "None" }).ToArray();
    /// <summary>
    /// Accepts only '#' followed by exactly six hex digits, so alpha forms and named colors fall
    /// back to the defaults.
    /// </summary>
    public static bool ValidColor(string value) => value is not null && Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$");

    public static void Apply(UserState state)
    {
        // A palette name that is not in the table falls back to Aurora.
        Color accent = (Color)ColorConverter.ConvertFromString("#" + Palettes.GetValueOrDefault(state.Palette, Palettes["Aurora"]))!;
        Color palette = accent;
        // Shades scale the palette color captured before any custom accent, so the surface follows
        // the palette. Each channel is truncated: Aurora 40DFFF at .25 gives 16, 55, 63.
        Color Shade(double factor) => Color.FromRgb((byte)(palette.R * factor), (byte)(palette.G * factor), (byte)(palette.B * factor));
        if (ValidColor(state.CustomAccent)) accent = (Color)ColorConverter.ConvertFromString(state.CustomAccent)!;
        // Glass and any unknown material use the default two-stop gradient to a fixed dark blue.
        GradientStopCollection stops = state.Material switch
        {
            "Metallic" => new() { new GradientStop(Color.FromRgb(38, 44, 54), 0), new GradientStop(Color.FromRgb(190, 203, 215), .32), new GradientStop(Shade(.3), .48), new GradientStop(Color.FromRgb(235, 240, 247), .51), new GradientStop(Color.FromRgb(48, 56, 69), .7), new GradientStop(Shade(.3), 1) },
            "Crystal" => new() { new GradientStop(Shade(.22), 0), new GradientStop(Shade(.4), .24), new GradientStop(Shade(.14), .25), new GradientStop(Shade(.25), .52), new GradientStop(Shade(.1), 1) },
            "Brushed metal" => new() { new GradientStop(Shade(.13), 0), new GradientStop(Shade(.32), .45), new GradientStop(Shade(.2), .5), new GradientStop(Shade(.1), 1) },
            "Glossy" => new() { new GradientStop(Shade(.3), 0), new GradientStop(Shade(.18), .48), new GradientStop(Shade(.1), .49), new GradientStop(Shade(.15), 1) },
            "Matte" => new() { new GradientStop(Shade(.13), 0), new GradientStop(Shade(.13), 1) },
            _ => new() { new GradientStop(Shade(.25), 0), new GradientStop(Color.FromRgb(10, 18, 27), 1) }
        };

        ResourceDictionary resources = Application.Current.Resources;
        // A non-finite speed becomes 1; other speeds are held to 0.1 through 4, so 6 becomes 4.
        resources["BackgroundSpeed"] = double.IsFinite(state.BackgroundSpeed) ? Math.Clamp(state.BackgroundSpeed, .1, 4) : 1.0;
        resources["ChromeTrim"] = state.ChromeTrim;
        resources["Accent"] = new SolidColorBrush(accent);
        resources["Surface"] = new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1));
        resources["Panel"] = new SolidColorBrush(Shade(.1));
        resources["Line"] = new SolidColorBrush(Shade(.35));
        // Only Pill, Square and Soft square get their own radius; every other shape uses 14, and
        // the full name is published as DockShape.
        resources["Radius"] = new CornerRadius(state.Shape switch { "Pill" => 28, "Square" => 0, "Soft square" => 5, _ => 14 });
        resources["DockShape"] = state.Shape;
        // Off when reduced motion is set or the background is None; otherwise the background name
        // itself.
        resources["PanelAnimation"] = state.ReducedMotion || state.Background == "None" ? "Off" : state.Background;
        resources["BackgroundContrast"] = double.IsFinite(state.BackgroundContrast) ? Math.Clamp(state.BackgroundContrast, 0, 2) : 1;
        // Runs after Surface is set, so a valid custom surface replaces the material gradient with
        // a solid brush.
        if (ValidColor(state.CustomSurface)) resources["Surface"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(state.CustomSurface)!);
        // Text falls back to the near-white default when the custom color does not validate.
        resources["Ink"] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ValidColor(state.CustomText) ? state.CustomText : "#F4FAFF")!);
    }
}
