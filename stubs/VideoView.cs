// Stand-in for LibVLCSharp.WPF's VideoView, which the package registry here does not serve: a plain
// content control that holds the player MainWindow hands it. It draws no video itself.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
