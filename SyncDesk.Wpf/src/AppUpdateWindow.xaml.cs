/*
 * Shows a modal dialog that offers a newer application version. Whether the update is required
 * picks the title, the description and the cancel button's caption, and the version is formatted
 * into the description. CreateAndShow builds the window, gives it an owner and blocks in
 * ShowDialog. Each button only sets DialogResult, which closes the dialog. The returned window
 * lets the caller read that result.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using SyncDesk.Wpf.Annotations;
using SyncRestClient;
using inReach.Sync.Resources;

namespace SyncDesk.Wpf
{
    /// <summary>
    /// Interaction logic for AppUpdateWindow.xaml
    /// </summary>
    public partial class AppUpdateWindow : INotifyPropertyChanged
    {
        private string _updateDescription;

        /// <summary>
        /// The constructor is private, so windows come only from CreateAndShow, which sets the
        /// owner before showing.
        /// </summary>
        private AppUpdateWindow(ApplicationInfo newVersionInfo)
        {
            // The window is its own binding source, so the XAML can bind to UpdateDescription. The
            // setter's PropertyChanged updates the view.
            DataContext = this;

            InitializeComponent();
            // A required update relabels the cancel button as quit. An optional one labels it as a
            // deferral.
            if (newVersionInfo.Required)
            {
                Title = RESOURCES_SYNCAPP.SYNCAPP_UPDATE_WINDOW_REQUIRED_TITLE;
                UpdateDescription = string.Format(RESOURCES_SYNCAPP.SYNCAPP_UPDATE_REQUIRED_DESCRIPTION, newVersionInfo.Version);
                CancelButton.Content = RESOURCES_SYNCAPP.SYNCAPP_QUIT_BUTTON;
            }
            else
            {
                Title = RESOURCES_SYNCAPP.SYNCAPP_UPDATE_WINDOW_OPTIONAL_TITLE;
                UpdateDescription = string.Format(RESOURCES_SYNCAPP.SYNCAPP_UPDATE_OPTIONAL_DESCRIPTION, newVersionInfo.Version);
                CancelButton.Content = RESOURCES_SYNCAPP.SYNCAPP_UPDATE_NOT_NOW_BUTTON;
            }
            OkButton.Content = RESOURCES_SYNCAPP.SYNCAPP_OK_BUTTON;
            CancelButton.Click += CancelButton_Click;
            OkButton.Click += OkButton_Click;
        }

        public static AppUpdateWindow CreateAndShow(Window owner, ApplicationInfo newVersionInfo)
        {
            // The object initializer assigns Owner after the constructor has run and before
            // ShowDialog, while the window is not yet shown.
            var window = new AppUpdateWindow(newVersionInfo){Owner = owner};
            // ShowDialog blocks until a button sets DialogResult or the window is closed some
            // other way, so the returned window has already closed.
            window.ShowDialog();
            return window;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // In a modal WPF window, setting DialogResult closes the window. ShowDialog then
            // returns true.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public string UpdateDescription
        {
            get { return _updateDescription; }
            set
            {
                // An unchanged description raises no PropertyChanged event.
                if (_updateDescription != value)
                {
                    _updateDescription = value;
                    OnPropertyChanged("UpdateDescription");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
