using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace SQ_420
{
    /// <summary>
    /// Interaction logic for MiniMain.xaml: a small window that stands in for the main window and
    /// shows what the main window sends it.
    /// </summary>
    public partial class MiniMain
    {
        private readonly MainWindow _main;

        /// <summary>
        /// Created before the main window's own InitializeComponent, so it only keeps the main
        /// window and does not touch its controls.
        /// </summary>
        public MiniMain(MainWindow main)
        {
            _main = main;
            InitializeComponent();
            Icon = App.WpfIcon;
        }

        internal void SetUmol(string umol)
        {
            UmolText.Text = umol;
        }

        internal void SetVoltage(string voltage)
        {
            VoltageText.Text = voltage;
        }

        internal void ShowMiniMode()
        {
            _main.Hide();
            Show();
        }

        private void Settings_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _main.Settings_MouseUp(sender, e);
        }

        private void FullScreenMode_OnClick(object sender, RoutedEventArgs e)
        {
            _main.FullScreenMode_OnClick(sender, e);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Only quitting the program closes this window; otherwise closing it goes back to the
            // main window.
            if (_main.IsClosing)
            {
                return;
            }
            e.Cancel = true;
            Hide();
            _main.Show();
        }
    }
}
