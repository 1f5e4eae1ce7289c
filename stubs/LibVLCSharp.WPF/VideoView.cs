// Stand-in for LibVLCSharp.WPF's VideoView, whose package is not served here. A video surface is a
// renderer, so this holds the player and its content (the audio visualizer) and draws no video.
using System.Windows.Controls;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }
}
