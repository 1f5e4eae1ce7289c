using System.Text.RegularExpressions;
using LibVLCSharp.Shared;

namespace LorneTra;

/// <summary>Reads LibVLC's log for the hardware decoder that avcodec reports using.</summary>
public sealed partial class PlaybackDiagnostics
{
    private volatile string? hardwareDecoder;

    public string Decoder => hardwareDecoder is { } name
        ? "GPU decoding · " + name
        : "GPU preferred · no hardware decoder reported yet";

    /// <summary>Attached to LibVLC.Log, so it runs on VLC's threads.</summary>
    public void OnLog(object? sender, LogEventArgs e)
    {
        if (HardwareDecoding().Match(e.Message) is { Success: true } match) hardwareDecoder = match.Groups[1].Value.Trim();
    }

    [GeneratedRegex("Using (.+) for hardware decoding")]
    private static partial Regex HardwareDecoding();
}
