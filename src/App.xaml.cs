using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SQ_420
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App
	{
		private static readonly Uri IconUri = new Uri("pack://application:,,,/app.ico", UriKind.Absolute);

		/// <summary>
		/// The tray icon.
		/// </summary>
		internal static System.Drawing.Icon Icon { get; private set; }

		/// <summary>
		/// The windows' icon, from the same file as the tray icon.
		/// </summary>
		internal static ImageSource WpfIcon { get; private set; }

		protected override void OnStartup(StartupEventArgs e)
		{
			// Pack URIs resolve only once the Application exists, so the icons are loaded here,
			// before StartupUri opens MainWindow.
			using (var stream = GetResourceStream(IconUri).Stream)
				Icon = new System.Drawing.Icon(stream);
			WpfIcon = BitmapFrame.Create(IconUri);
			base.OnStartup(e);
		}

		/// <summary>
		/// Waits until the UI dispatcher has processed everything pending above background
		/// priority; callable from any thread.
		/// </summary>
		internal static void DoEvents()
		{
			Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
		}

		[DllImport("kernel32.dll")]
		internal static extern uint SetThreadExecutionState(uint esFlags);
	}
}
