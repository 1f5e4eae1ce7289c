using System.Globalization;
using DockLite;

namespace LorneTra.Tests;

public sealed class DockLiteTests
{
    [Fact]
    public void ClockOptionsNormalizeAndFormat()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var options = new ClockOptions { Style = "Sundial", Background = "Fog", DateFormat = "Runes", ShowSeconds = true };
        options.Normalize();
        Assert.Equal(("Digital", "Space stars", "Friendly"), (options.Style, options.Background, options.DateFormat));
        Assert.Equal("15:04:05", options.FormatTime(new DateTime(2024, 1, 1, 15, 4, 5)));
        Assert.Equal((105.0, 180.0, 0.0), ClockOptions.HandAngles(new DateTime(2024, 1, 1, 3, 30, 0)));
    }
}
