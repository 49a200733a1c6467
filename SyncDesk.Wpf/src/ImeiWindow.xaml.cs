namespace SyncDesk.Wpf
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Kinda old style dialog to input IMEI into DFU  
    /// </summary>
    public partial class ImeiWindow
    {
        /// <summary>
        /// Must exist before the constructor sets DataContext, so the binding finds it on
        /// InitializeComponent.
        /// </summary>
        private readonly Imei _imei = new Imei(); // note: implements basic Model -> XAML bind validation

        private ImeiWindow()
        {
            DataContext = _imei;
            InitializeComponent();

            OkButton.Click += OkButton_Click;
            CancelButton.Click += CancelButton_Click;
        }

        /// <summary>
        /// DialogResult is true only after a valid OK; after Cancel, Imei.Value is null.
        /// </summary>
        public static ImeiWindow CreateAndShow(Window owner)
        {
            var window = new ImeiWindow { Owner = owner };
            window.ShowDialog();
            return window;
        }
        
        public Imei Imei
        {
            get { return _imei; }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the value so callers reading Imei after Cancel never receive a partly typed
            // number.
            this.Imei.Value = null;
            this.Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // forcefully synchronize model with XAML control since Update controls
            // on Source / Target Change is not the case, only "every key press"
            var binding = ImeiInput.GetBindingExpression(TextBox.TextProperty);
            // Pushes the current text into the model before IsValid is checked.
            if (binding != null)
            {
                binding.UpdateSource();
            }

            // The dialog stays open on invalid input.
            if (!this.Imei.IsValid)
            {
                return;
            }

            this.DialogResult = true;
            this.Close();
        }
    }
}
