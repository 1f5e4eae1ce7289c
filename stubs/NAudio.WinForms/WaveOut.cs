// Stand-in for the part of NAudio.WinForms that the player calls (the package is not served here):
// the output device list, answered by winmm.dll itself into NAudio.WinMM's WaveOutCapabilities.
using System.Runtime.InteropServices;

namespace NAudio.Wave;

public static class WaveOut
{
    [DllImport("winmm.dll")]
    private static extern int waveOutGetNumDevs();

    [DllImport("winmm.dll", CharSet = CharSet.Auto)]
    private static extern MmResult waveOutGetDevCaps(nint deviceId, out WaveOutCapabilities capabilities, int size);

    public static int DeviceCount => waveOutGetNumDevs();

    public static WaveOutCapabilities GetCapabilities(int device)
    {
        MmException.Try(waveOutGetDevCaps(device, out var capabilities, Marshal.SizeOf<WaveOutCapabilities>()), "waveOutGetDevCaps");
        return capabilities;
    }
}
