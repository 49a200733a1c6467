/*
 * Shows a modal sign-in dialog and reports the entered credentials or ends the application.
 * CreateAndShow builds the window, may replace the default error text with the server's message,
 * and blocks in ShowDialog. It then returns the closed window, whose Credentials the caller reads.
 * Closing through Log In sets a flag first, so OnClosed keeps the application alive and
 * Credentials returns a value. Any other close shuts the application down.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using inReach.Sync;
using log4net;
using SyncRestClient.Models;
using SyncDesk.Wpf.Annotations;


namespace SyncDesk.Wpf
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window, INotifyPropertyChanged
    {

        private static ILog _log = LogManager.GetLogger(typeof(LoginWindow));

        private bool _passwordHasValue;
        private string _email;
        private bool _loginButtonClicked;
        private string _errorText;

        private bool _saveCredentials = true;
        private LoginWindow(bool failedAuthentication)
        {
            InitializeComponent();

            InvalidCredentials = failedAuthentication;
            // Bindings in the XAML resolve against this window's own properties.
            DataContext = this;
            // The box's Password cannot be bound, so this handler copies whether it is empty into
            // PasswordHasValue.
            Password.PasswordChanged += Password_PasswordChanged;
            LogInButton.Click += LogInButton_Click;
            QuitButton.Click += QuitButton_Click;
            // Default message, which CreateAndShow may overwrite after construction when a
            // non-empty DisplayMessage is supplied.
            DefaultErrorMessage();
        }

        private void DefaultErrorMessage()
        {
            ErrorText = inReach.Sync.Resources.RESOURCES_SYNCAPP.SYNCAPP_LOGIN_INVALID_CREDENTIALS_ERROR;
        }

        public static LoginWindow CreateAndShow(Window owner, bool failedAuthentication,AuthFailureModel failInfo= null)
        {
            var wnd = new LoginWindow(failedAuthentication) { Owner = owner };
            if (failInfo != null && !string.IsNullOrEmpty(failInfo.DisplayMessage))
            {
                wnd.ErrorText = failInfo.DisplayMessage;
            }
            // Blocks until the window closes, so the caller always receives an already closed
            // window.
            wnd.ShowDialog();
            return wnd;
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LogInButton_Click(object sender, RoutedEventArgs e)
        {
            // Must be set before Close, because OnClosed and Credentials both read this flag.
            _loginButtonClicked = true;
            Close();
        }

        public bool PasswordHasValue
        {
            get => _passwordHasValue;
            set
            {
                if (_passwordHasValue != value)
                {
                    _passwordHasValue = value;
                    // Only CanLogIn is announced, so bound controls re-evaluate whether login is
                    // allowed.
                    OnPropertyChanged(nameof(CanLogIn));
                }
            }
        }

        public string Email
        {
            get => _email;
            set
            {
                if (_email != value)
                {
                    _email = value;
                    OnPropertyChanged(nameof(CanLogIn));
                }
            }
        }

        /// <summary>
        /// For example, a typed password with an Email of "   " gives false.
        /// </summary>
        public bool CanLogIn => PasswordHasValue && !string.IsNullOrWhiteSpace(Email);

        /// <summary>
        /// Null unless Log In closed the window; otherwise builds a new object on each read, taking
        /// the password from the box at that moment.
        /// </summary>
        public Credentials Credentials => !_loginButtonClicked ? null : new Credentials
        {
            User = this.Email,
            Password = this.Password.Password,
            Save = this.SaveCredentials
        };

        public string ErrorText
        {
            get => _errorText;
            set
            {
                // Notifies on every assignment, even when the text is unchanged.
                _errorText = value;
                this.OnPropertyChanged(nameof(ErrorText));
            }
        }

        public bool SaveCredentials
        {
            get => _saveCredentials;
            // Raises no change notification; starts true.
            set => _saveCredentials = value;
        }
        public bool InvalidCredentials { get; set; }
        /// <summary>
        /// Reads the password box directly and is never announced, so bindings to it are not
        /// refreshed.
        /// </summary>
        public bool EnableLogin => !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Password.Password);

        public event PropertyChangedEventHandler PropertyChanged;

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (!_loginButtonClicked)
            {
                // Quit, the title-bar close or any other close without Log In ends the whole
                // application.
                Application.Current.Shutdown();
            }
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Password_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // SecurePassword's length tells whether the box is empty.
            PasswordHasValue = (Password.SecurePassword.Length != 0);
        }
    }
}
