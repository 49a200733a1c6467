/*
 * Gives the instructions window for the first bootloader update on 1.x devices; its OK button
 * closes it.
 */
namespace SyncDesk.Wpf
{
    using System.Windows;

    /// <summary>
    /// Instructions launch window for Initial bootloader update for Version 1.x  
    /// </summary>
    public partial class Bootloader1XInstructionsWindow
    {
        private Bootloader1XInstructionsWindow()
        {
            InitializeComponent();

            OkButton.Click += OkButton_Click;

        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Only builds the window and sets its owner; the caller decides how to show it.
        /// </summary>
        public static Bootloader1XInstructionsWindow Create(Window owner)
        {
            return new Bootloader1XInstructionsWindow
            {
                Owner = owner
            };
        }

    }

}
