/*
 * Shows the plot in a window owned by the main window. ShowFullScreen hides the main window,
 * passes its data values to the plot, asks to keep the system and display awake, then shows this
 * window. A double-click or Escape marks the close as a return, so Window_Closing restores the
 * main window; any other close calls the main window's quit handler.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace SQ_420
{
    /// <summary>
    /// Interaction logic for FullScreen.xaml
    /// </summary>
    public partial class FullScreen : Window
    {
        private readonly MainWindow _main;
        /// <summary>
        /// This is set only by a double-click or Escape, and Window_Closing reads it to choose
        /// between returning and quitting.
        /// </summary>
        private bool _shouldGoBack;

        public FullScreen(MainWindow main)
        {
            _main = main;
            Owner = main;
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing by any other means, such as the title bar, takes the quit path.
            if (!_shouldGoBack)
            {
                _main.Quit_Click(sender, null);
            }
            else
            {
                // ES_CONTINUOUS | ES_SYSTEM_REQUIRED
                App.SetThreadExecutionState(0x80000001u);
                _main.RestoreMainWindow();
            }
        }

        internal void ShowFullScreen()
        {
            _main.Hide();
            // This is assigned before Show, so the plot already has the main window's data when it
            // first appears.
            Plot.DataValues = _main._dataValues;

            // ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED
            App.SetThreadExecutionState(0x80000003u);

            Show();
        }

        private void FullScreen_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _shouldGoBack = true;
            Close();
        }

        private void FullScreen_OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _shouldGoBack = true;
                Close();
            }
        }
    }
}
