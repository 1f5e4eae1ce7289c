/*
 * Holds the clock display settings and the fixed lists of allowed styles, backgrounds and date
 * formats. Normalize resets any setting that isn't in its list. The format methods and HandAngles
 * then turn a DateTime into display text or hand positions.
 */
namespace DockLite;

public sealed class ClockOptions
{
    public static IReadOnlyList<string> Styles { get; } = ["Digital", "Minimal digital", "Neon digital", "Classic analog", "Modern analog"];
    public string Style { get; set; } = "Digital";
    public bool Use24Hour { get; set; } = true;
    public bool ShowDate { get; set; } = true;
    public bool ShowShortcutCount { get; set; } = true;
    public bool ShowStarfield { get; set; } = true;
    public string Background { get; set; } = "Space stars";
    public static IReadOnlyList<string> Backgrounds { get; } = ["Space stars", "Meteor shower", "Aurora", "Nebula", "Matrix rain", "Fireflies", "Snowfall", "Bubbles", "Ember sparks", "Ocean drift", .. BackdropEffects.Extra];
    public static IReadOnlyList<string> DateFormats { get; } = ["Friendly", "Short date", "ISO date"];
    public string DateFormat { get; set; } = "Friendly";
    public bool ShowSeconds { get; set; }
    /// <summary>
    /// Only exact matches count, so a null value or one that differs in case falls back to its
    /// default.
    /// </summary>
    public void Normalize() { if (!Styles.Contains(Style)) Style = "Digital"; if (!Backgrounds.Contains(Background)) Background = "Space stars"; if (!DateFormats.Contains(DateFormat)) DateFormat = "Friendly"; }
    /// <summary>
    /// The 12-hour patterns add no AM/PM marker and drop the leading zero.
    /// </summary>
    public string FormatTime(DateTime time) => time.ToString(Use24Hour ? (ShowSeconds ? "HH:mm:ss" : "HH:mm") : (ShowSeconds ? "h:mm:ss" : "h:mm"), System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Any unknown format falls to the friendly pattern, even before Normalize.
    /// </summary>
    public string FormatDate(DateTime time) => time.ToString(DateFormat switch { "Short date" => "d", "ISO date" => "yyyy-MM-dd", _ => "ddd, MMM d" }, System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Angles are degrees clockwise from twelve. At 15:30:00, for example, the hour hand is at
    /// (3+0.5)*30=105, the minute hand at 30*6=180 and the second hand at 0.
    /// </summary>
    public static (double hours, double minutes, double seconds) HandAngles(DateTime time) => ((time.Hour % 12 + time.Minute / 60.0 + time.Second / 3600.0) * 30, (time.Minute + time.Second / 60.0) * 6, time.Second * 6);
}
