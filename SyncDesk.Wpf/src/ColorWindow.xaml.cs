namespace SyncDesk.Wpf
{
    using System;
    using System.Windows;
    using inReach.Sync;

    /// <summary>
    /// Dialog to select the device color  
    /// </summary>
    public partial class ColorWindow
    {
        /// <summary>
        /// None stays the result when the dialog is closed without choosing either button.
        /// </summary>
        private ColorWindow()
        {
            this.Color = DeviceColor.None;

            InitializeComponent();

            BluetoothButton.Click += BluetoothButton_Click;
            ZigbeeButton.Click += ZigbeeButton_Click;
        }
        
        /// <summary>
        /// Blocks until the dialog closes; read Color afterwards to get the choice.
        /// </summary>
        public static ColorWindow CreateAndShow(Window owner)
        {
            var window = new ColorWindow
            {
                Owner = owner
            };

            window.ShowDialog();

            return window;
        }

        private void ZigbeeButton_Click(object sender, EventArgs e)
        {
            Color = DeviceColor.Green;
            Close();
        }

        private void BluetoothButton_Click(object sender, EventArgs e)
        {
            Color = DeviceColor.Blue;
            Close();
        }
        
        public DeviceColor Color { get; set; }
        
    }
}
