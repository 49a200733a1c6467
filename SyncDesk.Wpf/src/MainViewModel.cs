/*
 * Holds the state that the main sync window binds to: labels, images, enabled flags, map-sync
 * progress values and an animated status suffix. Every settable property raises PropertyChanged
 * for the view. Most setters skip the event when the value is unchanged. Map-sync state flows in
 * one direction: InitMapSync, CancelMapSync and SuppressMapSyncUI set MapsUIStatus, and
 * MapsUIStatus sets the two panel visibilities. MapsSyncVisible in turn may reset the skip-button
 * text. The status animation runs on a System.Threading.Timer, and _animationLock lets start, stop
 * and tick run from different threads without overlapping.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;

using SyncDesk.Wpf.Annotations;
using inReach.Sync;
using log4net;
using log4net.Appender;
using System.IO.Compression;
using inReach.Sync.Resources;
using System.Windows.Threading;
using System.Windows.Controls;
using SyncRestClient;
using System.Security.Cryptography;

namespace SyncDesk.Wpf
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Guards _animationTimer and StatusAnimation updates made by the timer callback against
        /// StartStatusAnimation and StopStatusAnimation on other threads.
        /// </summary>
        private readonly object _animationLock = new object();

        private ImageSource _buttonImage;
        private bool _allowExit = true;
        private string _description;
        private ImageSource _deviceImage;
        private string _status;
        private string _animatedStatusText;
        private string _syncButtonLabel;
        private bool _syncEnabled;
        private string _connectionDescription;
        private Timer _animationTimer;

        public Visibility MapsSyncVisible
        {
            get { return _mapsSyncVisible; }
            set
            {
                if (_mapsSyncVisible != value)
                {
                    _mapsSyncVisible = value;
                    // Each time the maps panel changes to Visible, the skip button text is
                    // overwritten with the skip-maps resource. This replaces whatever it held,
                    // including the initial value that _skipMapsButtonText is given.
                    if (_mapsSyncVisible == Visibility.Visible) //hack to fix this when showing
                        SkipMapsButtonText = RESOURCES_SYNCAPP.SYNCAPP_MAIN_MAP_SKIP_MAPS_BUTTON_TEXT;
                    OnPropertyChanged("MapsSyncVisible");
                }
            }
        }
        private Visibility _mapsSyncVisible = Visibility.Collapsed;



        public Visibility GeneralSyncVisible
        {
            get { return _generalSyncVisible; }
            set
            {
                if (_generalSyncVisible != value)
                {
                    _generalSyncVisible = value;
                    OnPropertyChanged("GeneralSyncVisible");
                }
            }
        }
        /// <summary>
        /// Visible is the zero member of Visibility, so this field starts as Visible while
        /// _mapsSyncVisible starts as Collapsed.
        /// </summary>
        private Visibility _generalSyncVisible;
        private MapSyncUIStatus _mapsUIStatus;
        private bool _suppressMapSyncUI;

        public MapSyncUIStatus MapsUIStatus
        {
            get { return _mapsUIStatus; }
            set
            {
                if (_mapsUIStatus != value)
                {
                    _mapsUIStatus = value;
                    // The two panels are kept mutually exclusive. For example, setting
                    // MapsInProgress gives Maps Visible and General Collapsed, and any other
                    // status gives the reverse. The visibility setters raise their own events
                    // before MapsUIStatus raises its own.
                    MapsSyncVisible = (_mapsUIStatus == MapSyncUIStatus.MapsInProgress ? Visibility.Visible : Visibility.Collapsed);
                    GeneralSyncVisible = (_mapsUIStatus == MapSyncUIStatus.MapsInProgress ? Visibility.Collapsed : Visibility.Visible);
                    OnPropertyChanged("MapsUIStatus");
                }
            }
        }

        public string SkipMapsButtonText
        {
            get { return _skipMapsButtonText; }

            set
            {
                if (_skipMapsButtonText != value)
                {
                    _skipMapsButtonText = value;
                    OnPropertyChanged("SkipMapsButtonText");
                }
            }
        }
        private string _skipMapsButtonText = RESOURCES_SYNCAPP.SYNCAPP_MAIN_STATUS_MAP_COPY_PROGRESS_OLD;
        public void InitMapSync()
        {
            // The status is reset before the suppress flag is cleared. Clearing the flag does not
            // touch the status, so the panel stays in the not-started state.
            MapsUIStatus = MapSyncUIStatus.MapsNotStarted;
            SuppressMapSyncUI = false;
        }

        public void CancelMapSync()
        {
            // Setting the flag to true forces the status to MapsComplete through the
            // SuppressMapSyncUI setter, which in turn drives the panel visibilities.
            SuppressMapSyncUI = true;
        }

        public bool SuppressMapSyncUI
        {
            get { return _suppressMapSyncUI; }
            // Unlike the other setters, this one has no equality check and raises no
            // PropertyChanged. Assigning true forces MapsComplete every time, even when the flag
            // is already true. Assigning false leaves the status as it is.
            set
            {
                _suppressMapSyncUI = value;
                if (_suppressMapSyncUI)
                {
                    MapsUIStatus = MapSyncUIStatus.MapsComplete;
                }
            }
        }

        private double _copyFilesPercentComplete;
        public double CopyFilesPercentComplete
        {
            get { return _copyFilesPercentComplete; }
            set
            {
                // These double comparisons are exact, and NaN never equals itself, so assigning
                // NaN raises PropertyChanged on every set.
                if (_copyFilesPercentComplete != value)
                {
                    _copyFilesPercentComplete = value;
                    OnPropertyChanged("CopyFilesPercentComplete");
                }
            }
        }
        private double _downloadFilesPercentComplete;
        public double DownloadFilesPercentComplete
        {
            get { return _downloadFilesPercentComplete; }
            set
            {
                if (_downloadFilesPercentComplete != value)
                {
                    _downloadFilesPercentComplete = value;
                    OnPropertyChanged("DownloadFilesPercentComplete");
                }
            }
        }
        private double _mapsOverallPercentComplete;
        public double MapsOverallPercentComplete
        {
            get { return _mapsOverallPercentComplete; }
            set
            {
                if (_mapsOverallPercentComplete != value)
                {
                    _mapsOverallPercentComplete = value;
                    OnPropertyChanged("MapsOverallPercentComplete");
                }
            }
        }
        private string _mapsOverallPercentString;
        public string MapsOverallPercentString
        {
            get { return _mapsOverallPercentString; }
            set
            {
                if (_mapsOverallPercentString != value)
                {
                    _mapsOverallPercentString = value;
                    OnPropertyChanged("MapsOverallPercentString");
                }
            }
        }

        private string _mapsDownloadStatusString;
        public string MapsDownloadStatusString
        {
            get { return _mapsDownloadStatusString; }
            set
            {
                if (_mapsDownloadStatusString != value)
                {
                    _mapsDownloadStatusString = value;
                    OnPropertyChanged("MapsDownloadStatusString");
                }
            }
        }

        private string _mapsCopyStatusString;
        public string MapsCopyStatusString
        {
            get { return _mapsCopyStatusString; }
            set
            {
                if (_mapsCopyStatusString != value)
                {
                    _mapsCopyStatusString = value;
                    OnPropertyChanged("MapsCopyStatusString");
                }
            }
        }

        private string _mapsOverallStatusString;
        public string MapsOverallStatusString
        {
            get { return _mapsOverallStatusString; }
            set
            {
                if (_mapsOverallStatusString != value)
                {
                    _mapsOverallStatusString = value;
                    OnPropertyChanged("MapsOverallStatusString");
                }
            }
        }

        private string _loginItem = RESOURCES_SYNCAPP.SYNCAPP_LOGIN_LOG_IN_BUTTON;

        public string LoginItem
        {
            get { return _loginItem; }
            set
            {
                if (_loginItem != value)
                {
                    _loginItem = value;
                    OnPropertyChanged("LoginItem");
                }
            }
        }

        public bool AllowExit
        {
            get { return _allowExit; }
            set
            {
                if (_allowExit != value)
                {
                    _allowExit = value;
                    OnPropertyChanged("AllowExit");
                }
            }
        }
        public ImageSource ButtonImage
        {
            get { return _buttonImage; }

            // Without an equality check, assigning the same image still notifies the view.
            set
            {
                _buttonImage = value;
                OnPropertyChanged("ButtonImage");
            }
        }

        public string ConnectionDescription
        {
            get { return _connectionDescription; }
            set
            {
                if (_connectionDescription != value)
                {
                    _connectionDescription = value;
                    OnPropertyChanged("ConnectionDescription");
                }
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public ImageSource DeviceImage
        {
            get { return _deviceImage; }
            // As with ButtonImage, every assignment raises PropertyChanged, even for the same
            // image.
            set
            {
                _deviceImage = value;
                OnPropertyChanged("DeviceImage");
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        public string StatusAnimation
        {
            get { return _animatedStatusText; }
            set
            {
                if (_animatedStatusText != value)
                {
                    _animatedStatusText = value;
                    OnPropertyChanged("StatusAnimation");
                }
            }
        }

        public string SyncButtonLabel
        {
            get { return _syncButtonLabel; }
            set
            {
                if (_syncButtonLabel != value)
                {
                    _syncButtonLabel = value;
                    OnPropertyChanged("SyncButtonLabel");
                }
            }
        }

        public bool SyncEnabled
        {
            get { return _syncEnabled; }
            set
            {
                if (_syncEnabled != value)
                {
                    _syncEnabled = value;
                    OnPropertyChanged("SyncEnabled");
                }
            }
        }

        public void DisableSync()
        {
            // Disabling swaps only the flag and the image. SyncButtonLabel keeps its last value,
            // whereas EnableSync resets it.
            SyncEnabled = false;
            ButtonImage = ApplicationResources.GetImageFromResource("DisabledSyncButton");
        }

        public void EnableSync()
        {
            SyncEnabled = true;
            ButtonImage = ApplicationResources.GetImageFromResource("SyncButton");
            SyncButtonLabel = RESOURCES_SYNCAPP.SYNCAPP_MAIN_SYNC_BUTTON_LABEL;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged == null) return;
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void StartStatusAnimation()
        {
            lock (_animationLock)
            {
                // Calling this while the animation is already running does nothing, so repeated
                // starts never create a second timer.
                if (_animationTimer != null) return;
                // A timer built with only a callback does not fire until Change is called.
                // Change(500, 500) then fires the first tick after 500 ms and repeats every 500 ms
                // on a thread-pool thread.
                _animationTimer = new Timer(StatusAnimator);
                _animationTimer.Change(500, 500);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so StatusAnimation's PropertyChanged is raised off the UI
        /// thread.
        /// </summary>
        private void StatusAnimator(object state)
        {
            lock (_animationLock)
            {
                // A tick already queued when StopStatusAnimation ran waits on the lock, then finds
                // the timer null and returns without changing the text.
                if (_animationTimer == null) return;

                // Increment the dot count, or reset if we're at the end
                if (StatusAnimation != null && StatusAnimation.Length < 5)
                    // Walk past 1 - 5 dots
                    StatusAnimation += ".";
                else
                    // Back to nothing
                    StatusAnimation = "";
            }
        }


        /// <summary>
        /// Disposing and nulling the timer under the lock means that once this returns, no later
        /// tick can change StatusAnimation. Setting StatusAnimation to null restarts the next
        /// animation from empty. For example, the ticks after a restart give "", ".", "..", "...",
        /// "....", "....." and then "" again.
        /// </summary>
        public void StopStatusAnimation()
        {
            lock (_animationLock)
            {
                if (_animationTimer == null) return;
                _animationTimer.Dispose();
                _animationTimer = null;
                StatusAnimation = null;
            }
        }
    }
}
