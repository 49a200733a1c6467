namespace SyncDesk.Wpf
{
    using System.Windows;
    using inReach.Sync.Resources;
    using inReach.Sync.Utils;

    /// <summary>
    /// Display description for this application  
    /// </summary>
    public partial class AboutWindow
    {
        private AboutWindow()
        {
            InitializeComponent();

            DataContext = this;
            
            this.Description = string.Format(RESOURCES_SYNCAPP.SYNCAPP_ABOUT_PRODUCT_VERSION, About.GetVersion())
                               + "\n\n"
                               + RESOURCES_SYNCAPP.SYNCAPP_ABOUT_COPYRIGHT;
        }

        public string Description { get; set; }

        public static AboutWindow CreateAndShow(Window owner)
        {
            var window = new AboutWindow { Owner = owner };
            // ShowDialog blocks until the user closes the window, so the returned instance has
            // already been closed.
            window.ShowDialog();
            return window;
        }
    }
}
