// Stand-in for the XamlAnimatedGif package (GIF animation on a WPF Image) that SyncDesk.Wpf uses (not
// served here): only the three calls ImageButton makes; the GIF is shown as a still image.
using System;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace XamlAnimatedGif
{
    public static class AnimationBehavior
    {
        public static void SetAutoStart(Image image, bool autoStart)
        {
        }

        public static void SetRepeatBehavior(Image image, RepeatBehavior repeatBehavior)
        {
        }

        public static void SetSourceUri(Image image, Uri sourceUri)
        {
            image.Source = sourceUri == null ? null : new BitmapImage(sourceUri);
        }
    }
}
