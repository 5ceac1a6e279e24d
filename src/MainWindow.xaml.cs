/*
 * Main window of the application. It shows live readings that arrive through
 * Backend.CommandCallBack, keeps a capped collection of logged samples that both the plot and the
 * log grid display, and starts and stops file logging through Backend. Every reading, status
 * change and light-source menu state is copied to the MiniMain view, and readings also go to the
 * fullScreen view when one exists. The fields _loggingEnabled, _startingLog, _lastInterval and
 * _logPath are shared by the button handlers, the LogStateChanged handler and
 * StartLogging/DisableLogging. Closing the window only hides it unless Quit set ShouldExit, so the
 * tray icon keeps the application running.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SQ_420
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Upper bound on samples kept in _dataValues; BackendOnLogEntrySaved drops the oldest
        /// sample once the count goes past it.
        /// </summary>
        private const int MaxLog = 17280;
        /// <summary>
        /// Both Plot.DataValues and LogData.ItemsSource use this collection, so each sample appears
        /// in both views; it is cleared whenever logging starts.
        /// </summary>
        internal readonly ThreadSafeObservableCollection<DataSample> _dataValues = new ThreadSafeObservableCollection<DataSample>();
        /// <summary>
        /// Seconds. Used as the width animation duration and as the delay before the log panel's
        /// visibility changes, which keeps the two in step.
        /// </summary>
        private const float AnimationTime = 0.5f;
        private readonly System.Windows.Forms.NotifyIcon _trayIcon = new System.Windows.Forms.NotifyIcon();
        /// <summary>
        /// Cleared by BackendOnCommandCallBack when a successful GetVolt result has exactly two
        /// output parameters.
        /// </summary>
        public static bool DarkScanInProgress = false;
        /// <summary>
        /// Interval reused when logging is restarted from the Start button or by a LogStateChanged
        /// event; StartLogging overwrites it.
        /// </summary>
        private float _lastInterval = 1.0f;
        private bool _shouldScrollLog = true;
        /// <summary>
        /// Throttle gate for readings: while it is false, GetVolt results do not update the text.
        /// It reopens after _uiUpdateLimit.
        /// </summary>
        private bool _shouldUpdateUi = true;
        private readonly TimeSpan _uiUpdateLimit = TimeSpan.FromSeconds(1);
		internal readonly MiniMain MiniMain;

        internal FullScreen fullScreen;

        internal bool FactoryMode = false;

        internal static float LastTime = 0;

        internal static MultiplierDisplay LastUnit;

       public MainWindow()
        {
            // Created before the menus are filled, because the constructor adds items to
            // MiniMain.LightSourceMenu and copies state into it.
            MiniMain = new MiniMain(this);
            InitializeComponent();

            Plot.DataValues = _dataValues;
            LogData.ItemsSource = _dataValues;

            _trayIcon.Icon = App.Icon;
            Icon = App.WpfIcon;
			
			var v = System.Reflection.Assembly.GetAssembly(typeof(MainWindow)).GetName().Version;
            // The Title set in XAML is used as a format string, and the assembly's major and minor
            // version are put into its placeholders.
            Title = string.Format(Title, v.Major, v.Minor);

            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Default log file goes on the desktop. If no desktop folder is reported, _logPath
            // stays unset and the Start button stays disabled until another path is chosen.
            if (!string.IsNullOrWhiteSpace(desktopPath))
            {
                SetLogPath(Path.Combine(desktopPath, "sq-420.csv"));
            }
            else
            {
                StartStopBtn.IsEnabled = false;
            }

            // Each light source needs two separate MenuItems because a WPF element can have only
            // one parent; both share LightSourceClicked.
            foreach (var lightSource in Backend.GetLightSources())
            {
                var item = new MenuItem
                {
                    Header = lightSource,
                };
                item.Click += LightSourceClicked;
                LightSourceMenu.Items.Add(item);

                var item1 = new MenuItem
                {
                    Header = lightSource,
                };
                item1.Click += LightSourceClicked;
                MiniMain.LightSourceMenu.Items.Add(item1);
			}

            // Checks only the first item whose header matches the backend's current source. The
            // break leaves at most one item checked.
            foreach (var lsm in from lsm in LightSourceMenu.Items.Cast<MenuItem>()
                let ls = lsm.Header as MultiplierDisplay
                where ls != null && ls == Backend.GetLightSource()
                select lsm)
            {
                lsm.IsChecked = true;
                break;
            }

            foreach (var lsm in from lsm in MiniMain.LightSourceMenu.Items.Cast<MenuItem>()
                                let ls = lsm.Header as MultiplierDisplay
                                where ls != null && ls == Backend.GetLightSource()
                                select lsm)
            {
                lsm.IsChecked = true;
                break;
            }

            MakeTrayIcon();

            // The handler is attached before StartWork so it is in place when the backend begins
            // running commands.
            Backend.CommandCallBack += BackendOnCommandCallBack;
            Backend.StartWork();

            // Treats each log-state event as a toggle. The first event after StartLogging is
            // consumed through _startingLog; after that, an event stops logging if it is active,
            // otherwise it restarts logging with the last interval and path.
            Backend.LogStateChanged += (sender, args) =>
            {
                if (_startingLog)
                {
                    _startingLog = false;
                }
                else if (_loggingEnabled)
                {
                    DisableLogging();
                }
                else // false == _loggingEnabled
                {
                    StartLogging(_lastInterval, _logPath);
                }
            };
            Backend.LogEntrySaved += BackendOnLogEntrySaved;

            // Pack URIs load the status images from application resources; SetDeviceStatus
            // switches between them.
            _connectedIcon = new BitmapImage(new Uri("pack://application:,,,/connected.png", UriKind.Absolute));
            _disconnectedIcon = new BitmapImage(new Uri("pack://application:,,,/notconnected.png", UriKind.Absolute));
        }

        /// <summary>
        /// Reattaches the plot's data, which FullScreenMode_OnClick detached, before showing the
        /// window again.
        /// </summary>
        internal void RestoreMainWindow()
        {
            Plot.DataValues = _dataValues;
            Show();
        }

        /// <summary>
        /// The label shows only the file name, and the full path is shown in its tooltip.
        /// </summary>
        private void SetLogPath(string path)
        {
            _logPath = path;
            LogPathLabel.Text = Path.GetFileName(path);
            LogPathLabel.ToolTip = path;
        }

        /// <summary>
        /// Clears every check in both menus, sets the backend's source, then re-checks the item
        /// that matches Backend.GetLightSource() instead of the clicked item. The menus therefore
        /// show whatever the backend reports after the change.
        /// </summary>
        private void LightSourceClicked(object sender, RoutedEventArgs routedEventArgs)
        {
            var li = sender as MenuItem;
            if (li == null || !(li.Header is MultiplierDisplay))
            {
                return;
            }

            foreach (var i in LightSourceMenu.Items.Cast<MenuItem>())
            {
                i.IsChecked = false;
            }
            foreach (var i in MiniMain.LightSourceMenu.Items.Cast<MenuItem>())
            {
                i.IsChecked = false;
            }

            Backend.SetLightSource((MultiplierDisplay) li.Header);

            foreach (var lsm in from lsm in LightSourceMenu.Items.Cast<MenuItem>()
                    let ls = lsm.Header as MultiplierDisplay
                    where ls != null && ls == Backend.GetLightSource()
                select lsm)
            {
                lsm.IsChecked = true;
                break;
            }

            foreach (var lsm in from lsm in MiniMain.LightSourceMenu.Items.Cast<MenuItem>()
                    let ls = lsm.Header as MultiplierDisplay
                    where ls != null && ls == Backend.GetLightSource()
                                select lsm)
            {
                lsm.IsChecked = true;
                break;
            }

        }

        /// <summary>
        /// Clamps negative values to 0, cuts the value to hundredths with a modulo, then shows one
        /// decimal. For example, 12.347 becomes about 12.34 and is shown as "12.3". The UI update
        /// runs through the dispatcher and the text is copied to MiniMain and, if present,
        /// fullScreen.
        /// </summary>
        private void SetUmol(float value)
        {
            if (value < 0)
            {
                value = 0;
            }
            value = value - (value%0.01f);
            Dispatcher.Invoke(new Action(() =>
            {
                UmolText.Text = string.Format("{0:F1}", value);
                MiniMain.SetUmol(UmolText.Text);
                if (fullScreen != null)
                {
                    fullScreen.UmolText.Text = UmolText.Text;
                }
            }));
        }

        #region Log Panel Code

        private bool _extendWindow;
        private bool _startingLog;
        /// <summary>
        /// Toggles the log panel: it extends when the panel is hidden. When extending, the panel
        /// becomes visible at once; when collapsing, it is hidden only after the worker has slept
        /// for AnimationTime. The button Tag gets "True" or "False" from the bool's ToString.
        /// </summary>
        private void DataLogging_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
            {
                return;
            }

            var worker = new BackgroundWorker();
            worker.DoWork += (o, args) =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(AnimationTime));
            };
            worker.RunWorkerCompleted += (o, args) =>
            {
                // RunWorkerCompleted runs on the UI thread for a worker started from it, so
                // touching controls here is allowed.
                btn.Tag = _extendWindow.ToString();
                Logpanel.Visibility = _extendWindow ? Visibility.Visible : Visibility.Hidden;
            };

            SwitchLogPanel(Logpanel.Visibility == Visibility.Hidden);
            worker.RunWorkerAsync();

            if (_extendWindow)
            {
               Logpanel.Visibility = Visibility.Visible;
            }
        }

        #endregion

        /// <summary>
        /// Runs on the dispatcher. A disconnect also stops any active logging and disables both
        /// logging buttons; the final status is copied to MiniMain.
        /// </summary>
        private void SetDeviceStatus()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (Backend.IsConnected)
                {
                    DeviceStatusImage.Source = _connectedIcon;
                    DeviceStatusText.Text = "Device Connected";
                    StartStopBtn.IsEnabled = true;
                    SetupClearBtn.IsEnabled = true;

                }
                else
                {
                    DeviceStatusImage.Source = _disconnectedIcon;
                    DeviceStatusText.Text = "Device Not Connected";
                    if (_loggingEnabled)
                    {
                        DisableLogging();
                    }
                    StartStopBtn.IsEnabled = false;
                    SetupClearBtn.IsEnabled = false;
                }
                MiniMain.DeviceStatusImage.Source = DeviceStatusImage.Source;
                MiniMain.DeviceStatusText.Text = DeviceStatusText.Text;
            }));
        }

        private void Calibration_Click(object sender, RoutedEventArgs e)
        {
            var calibrationWindow = new Calibration(this);
            calibrationWindow.ShowDialog();
        }

        /// <summary>
        /// Setting ShouldExit makes Window_Closing let the close go ahead instead of hiding the
        /// window.
        /// </summary>
        internal void Quit_Click(object sender, RoutedEventArgs e)
        {
            ShouldExit = true;
            Close();
        }

        private void AutoScrollLog_Click(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem;
            if (mi == null)
            {
                return;
            }
            // Flips the flag and the menu check mark together so they cannot drift apart.
            mi.IsChecked = _shouldScrollLog = !_shouldScrollLog;
        }

        /// <summary>
        /// Appends the sample and trims one from the front when the count exceeds MaxLog. It then
        /// scrolls to the last row only when auto-scroll is on and there are at least two rows.
        /// </summary>
        private void BackendOnLogEntrySaved(object sender, DataSample dataSample)
        {
            LogData.Dispatcher.Invoke(new Action(() =>
            {
                _dataValues.Add(dataSample);
                if (_dataValues.Count > MaxLog)
                {
                    _dataValues.RemoveAt(0);
                }

                if (!_shouldScrollLog || LogData.Items.Count < 2)
                {
                    return;
                }
                LogData.ScrollIntoView(LogData.Items[LogData.Items.Count - 1]);
            }));
        }

        /// <summary>
        /// Enables or disables every light-source item in both menus. StartLogging and
        /// DisableLogging use it to lock the source while logging.
        /// </summary>
        private void LightTypeState( bool state )
        {
            foreach( MenuItem item in LightSourceMenu.Items )
            {
                item.IsEnabled = state;
            }
            foreach (MenuItem item in MiniMain.LightSourceMenu.Items)
            {
                item.IsEnabled = state;
            }
        }
#region File Data Logging

        private bool _loggingEnabled = false;
        /// <summary>
        /// Does nothing if logging is already off. It resets the buttons, disables full-screen mode
        /// in both windows, then tells the backend to stop; any exception is discarded.
        /// </summary>
        private void DisableLogging()
        {
            if( !_loggingEnabled )
            {
                return;
            }
           

            try
            {

                _loggingEnabled = false;
                LightTypeState(true);
                StartStopBtn.Content = "Start";
                SetupClearBtn.Content = "Setup";
                FullScreenMode.IsEnabled = false;
				MiniMain.FullScreenMode.IsEnabled = false;

                Backend.StopLogging(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing if logging is already on. If Backend.StartLogging returns false, the UI is
        /// rolled back and an error box names the path. On success the Start/Stop button is
        /// enabled, even when it was disabled for lack of a desktop path.
        /// </summary>
        internal void StartLogging(float interval, string logPath)
        {
            if( _loggingEnabled )
            {
                return;
            }

            try
            {
                // Order matters: _startingLog is set before the backend starts so the state change
                // it raises is not taken as a toggle, and the UI is switched to logging state
                // before Backend.StartLogging; on any failure DisableLogging undoes it.
                _dataValues.Clear();
                _startingLog = true;
                _lastInterval = interval;
                SetLogPath(logPath);
                _loggingEnabled = true;
                LightTypeState(false);
                StartStopBtn.Content = "Stop";
                SetupClearBtn.Content = "Clear";
                FullScreenMode.IsEnabled = true;
                MiniMain.FullScreenMode.IsEnabled = true;

                if( !Backend.StartLogging( logPath, interval ) )
                {
                    DisableLogging();
                    MessageBox.Show(string.Format("Unable to open {0} to save logged data", logPath), "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                StartStopBtn.IsEnabled = true;
            }
            catch (Exception)
            {
                DisableLogging();
            }
        }

        private bool _haveSettingsOpen;
        /// <summary>
        /// Static, so it is shared by all instances; it may be null when no desktop folder was
        /// found.
        /// </summary>
        private static string _logPath;
        /// <summary>
        /// Set on a left-button press over the path label and cleared on leave, so only a press and
        /// release on the label opens the folder.
        /// </summary>
        private bool _locationDown;
        private readonly ImageSource _connectedIcon;
        private readonly ImageSource _disconnectedIcon;

        /// <summary>
        /// Stops logging if it is running. Otherwise, if the target file already exists, only a Yes
        /// answer starts logging; No and Cancel both abort.
        /// </summary>
        private void StartStopBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_loggingEnabled)
            {
                DisableLogging();
                return;
            }

            if (File.Exists(_logPath) && System.Windows.Forms.MessageBox.Show(string.Format("Do you want to overwrite '{0}' and start logging?", _logPath), "WARNING", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }
            StartLogging(_lastInterval, _logPath);
        }

        #endregion

        /// <summary>
        /// Every command result refreshes the device status. Only GetVolt results while connected
        /// go on to update readings, and the voltage text is shown only in FactoryMode.
        /// </summary>
        private void BackendOnCommandCallBack(object sender, CommandObj cmd)
        {
            SetDeviceStatus();
            if (!Backend.IsConnected || cmd.Command != CommandObj.Commands.GetVolt)
            {
                 return;
            }

            VoltageText.Visibility = FactoryMode ? Visibility.Visible : Visibility.Hidden;
            MiniMain.VoltageText.Visibility = FactoryMode ? Visibility.Visible : Visibility.Hidden;

            if (cmd.DidRun)
            {
                // The first result after the gate opens is displayed, then a worker sleeps for
                // _uiUpdateLimit before reopening the gate. This allows about one display update
                // per second, however fast results arrive.
                if (_shouldUpdateUi)
                {
                    _shouldUpdateUi = false;
                    var voltage = cmd.OutFloats[0];
                    SetUmol(Backend.GetUmol(voltage));
                    SetVoltage(voltage);
                    var worker = new BackgroundWorker();
                    worker.DoWork += (o, args) =>
                    {
                        Thread.Sleep(_uiUpdateLimit);
                    };
                    worker.RunWorkerCompleted += (o, args) =>
                    {
                        _shouldUpdateUi = true;
                    };
                    worker.RunWorkerAsync();
                }

                if (cmd.OutParamaters.Length == 2)
                {
                    DarkScanInProgress = false;
                }
            }
            else
            {
                // On a failed GetVolt the reading shows 0 and the status shows ERROR. The gate
                // reopens so the next successful result is displayed at once.
                SetUmol(0);
                DeviceStatusText.Text = "ERROR";
                _shouldUpdateUi = true;
            }
        }

        /// <summary>
        /// Formats to one decimal with an mV suffix and copies the text to MiniMain.
        /// </summary>
        private void SetVoltage(float volt)
        {
            VoltageText.Text = string.Format("{0:F1}mV",  volt);
            MiniMain.SetVoltage(VoltageText.Text);

        }

        /// <summary>
        /// Double-clicking the tray icon shows the window. Any mouse-up opens the context menu by
        /// calling NotifyIcon's non-public ShowContextMenu through reflection, unless
        /// _trayMenuIsOpen says it is already open; Popup and Collapse keep that flag current.
        /// </summary>
        private void MakeTrayIcon()
        {
            _trayIcon.DoubleClick += (sender, args) => Show();
            _trayIcon.MouseUp += (sender, args) =>
            {
                if (_trayMenuIsOpen)
                {
                    return;
                }
                typeof(System.Windows.Forms.NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_trayIcon, null);
            };
            _trayIcon.ContextMenu = new System.Windows.Forms.ContextMenu();
            _trayIcon.ContextMenu.MenuItems.Add(new System.Windows.Forms.MenuItem("Show Main Window", (sender, args) => Show()));
            _trayIcon.ContextMenu.MenuItems.Add(new System.Windows.Forms.MenuItem("Quit", (sender, args) => Quit_Click(null, null)));
            _trayIcon.ContextMenu.Popup += (sender, args) => _trayMenuIsOpen = true;
            _trayIcon.ContextMenu.Collapse += (sender, args) => _trayMenuIsOpen = false;
            _trayIcon.Visible = true;
        }

        /// <summary>
        /// While logging, this button acts as Clear and empties the sample collection. Otherwise it
        /// opens DataLoggerPrompt modally with the current path.
        /// </summary>
        private void SetupClearBtn_OnClick(object sender, RoutedEventArgs e)
        {
            if (_loggingEnabled)
            {
                _dataValues.Clear();
                return;
            }
            var window = new DataLoggerPrompt(this, _logPath) { Owner = this };
            window.ShowDialog();
        }

        private bool _trayMenuIsOpen = false;
        public bool IsClosing = false;
        internal bool ShouldExit = false;

        /// <summary>
        /// Unless ShouldExit is set, the close is cancelled and the window is only hidden. On a
        /// real exit, the tray icon is removed, MiniMain is closed and the backend's work is
        /// stopped.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!ShouldExit)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            _trayIcon.Visible = false;
            IsClosing = true;
            Hide();
            if (MiniMain != null)
                    MiniMain.Close();
            Backend.StopWork();
        }

        /// <summary>
        /// Toggles the image's context menu, placed above the image. _haveSettingsOpen records that
        /// it was opened, and the Closed handler resets the flag.
        /// </summary>
        internal void Settings_MouseUp(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var img = sender as System.Windows.Controls.Image;
            if (img == null || img.ContextMenu == null || img.ContextMenu.IsOpen)
            {
                return;
            }

            if (_haveSettingsOpen)
            {
                img.ContextMenu.IsOpen = false;
                _haveSettingsOpen = false;
                return;
            }
            _haveSettingsOpen = true;
            img.ContextMenu.PlacementTarget = img;
            img.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            img.ContextMenu.IsOpen = true;
            img.ContextMenu.Closed += (o, args) => _haveSettingsOpen = false;
        }

        #region Animate window

        /// <summary>
        /// Animates Width from its current value to 685 or MinWidth over AnimationTime. HoldEnd
        /// keeps the final width after the animation ends, and the animation is queued on the
        /// dispatcher.
        /// </summary>
        private void SwitchLogPanel(bool extend)
        {
            _extendWindow = extend;
            BeginInit();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var mw = new System.Windows.Media.Animation.DoubleAnimation
                {
                    Duration = new Duration(TimeSpan.FromSeconds(AnimationTime)),
                    From = ActualWidth,
                    To = extend ? 685 : MinWidth,
                    FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd,
                };
                BeginAnimation(WidthProperty, mw);
            }), null);
            EndInit();
        }

        #endregion

        private void MiniMode_Click(object sender, RoutedEventArgs e)
        {
            MiniMain.ShowMiniMode();
        }

        private void LogPathLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _locationDown = e.LeftButton == MouseButtonState.Pressed;
        }

        private void LogPathLabel_MouseLeave(object sender, MouseEventArgs e)
        {
            _locationDown = false;
        }

        private void LogPathLabel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_locationDown)
            {
                // Opens the log file's folder through the shell; nothing happens when the path has
                // no directory part.
                var directory = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    System.Diagnostics.Process.Start(directory);    
                }
            }
            _locationDown = false;
        }

        /// <summary>
        /// Each click creates a new FullScreen and detaches the main plot from the data;
        /// RestoreMainWindow reattaches it.
        /// </summary>
        internal void FullScreenMode_OnClick(object sender, RoutedEventArgs e)
        {
           fullScreen = new FullScreen(this);

            Plot.DataValues = null;

            fullScreen.ShowFullScreen();
        }

        #region Help Menu

        private void Image_MouseLeftButtonUp(object sender,System.Windows.Input.MouseButtonEventArgs e)
        {
            // Opens a web page with the system's default handler for the address.
            System.Diagnostics.Process.Start("http://www.vendor.example/");
        }

        private void FieldLog_Click(object sender, RoutedEventArgs e)
        {
            // Opens the field logging dialog modally with this window passed in.
            var window = new FieldLoggingManagement(this);
            window.ShowDialog();
        }

        private void AboutSQ420_Click(object sender, RoutedEventArgs e)
        {
            var window = new AboutDialog(this);
            window.ShowDialog();
        }

        #endregion
    }
}
