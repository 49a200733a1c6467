/*
 * Wraps a templated button that shows a static image and, on request, an animated GIF layered
 * above it. Its template parts are looked up once the control has loaded, and the GIF is set to
 * start automatically and loop forever. StartGifAnimation and StopGifAnimation swap the GIF source
 * and raise or lower the GIF grid's z-order. The _isAnimating flag makes repeated calls do
 * nothing, and both methods do nothing until Loaded has found the parts. Clicks on the inner
 * button are raised again as this control's Click event, with the control as sender.
 */
namespace SyncDesk.Wpf
{
    using System;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using XamlAnimatedGif;

    /// <summary>
    /// UserControl container for a rectangular push button with image and optional gif animation.   
    /// </summary>
    public partial class ImageButton
    {
        public static DependencyProperty SourceProperty = DependencyProperty.Register("Source", 
            typeof(ImageSource), typeof(ImageButton), new UIPropertyMetadata());

        public static DependencyProperty AnimatedSourceProperty = DependencyProperty.Register("AnimatedSource", 
            typeof(Uri), typeof(ImageButton), new UIPropertyMetadata());

        public event EventHandler Click;

        private Image _image;
        private Image _animatedGif;
        private Grid _animatedGrid;
        private bool _isAnimating;

        public ImageButton()
        {
            InitializeComponent();

            Loaded += ImageButton_Loaded;
            ButtonWithImage.Click += ButtonWithImage_Click;
        }

        private void ImageButton_Loaded(object sender, RoutedEventArgs e)
        {
            // last minute template found Image
            _image = (Image)ButtonWithImage.Template.FindName("ButtonImage", ButtonWithImage);
            // FindName works only on an applied template, which exists by Loaded; a part it cannot
            // find stays null, and IsNotLoaded checks for that.
            _animatedGif = (Image)ButtonWithImage.Template.FindName("AnimatedGif", ButtonWithImage);
            _animatedGrid = (Grid)ButtonWithImage.Template.FindName("AnimatedGrid", ButtonWithImage);

            // Setup GIF
            AnimationBehavior.SetAutoStart(_animatedGif, true); 
            AnimationBehavior.SetRepeatBehavior(_animatedGif, RepeatBehavior.Forever);
        }

        private void ButtonWithImage_Click(object sender, RoutedEventArgs e)
        {
            if (Click != null)
            {
                Click(this, e);
            }
        }

        public void StartGifAnimation()
        {
            if (_isAnimating || IsNotLoaded())
            {
                return;
            }

            _isAnimating = true;

            // Auto start is enabled, so setting the source is what begins playback.
            AnimationBehavior.SetSourceUri(_animatedGif, GetAnimationFullUri());

            // A z-order of 1001 puts the GIF grid above the static image; StopGifAnimation sets it
            // back to 1.
            Panel.SetZIndex(_animatedGrid, 1001);
        }

        private Uri GetAnimationFullUri()
        {
            return new Uri(new Uri(Assembly.GetAssembly(typeof(ImageButton)).CodeBase), AnimatedSource);
        }

        private bool IsNotLoaded()
        {
            return
                _image == null ||
                _animatedGif == null ||
                _animatedGrid == null;
        }

        public void StopGifAnimation()
        {
            if (!_isAnimating || IsNotLoaded())
            {
                return;
            }

            _isAnimating = false;

            // A null source stops the GIF and clears its frame.
            AnimationBehavior.SetSourceUri(_animatedGif, null);

            Panel.SetZIndex(_animatedGrid, 1);
        }

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public Uri AnimatedSource
        {
            get { return (Uri)GetValue(AnimatedSourceProperty); }
            set { SetValue(AnimatedSourceProperty, value); }
        }

    }
}
