/*
 * Shows a message window the user cannot close: Closing is cancelled until CloseWindow sets
 * AllowClosing, and on load the system menu style is cleared so the title bar has no close button.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SQ_420
{
	/// <summary>
	/// Interaction logic for CloseableMessage.xaml
	/// </summary>
	public partial class CloseableMessage
	{
		/// <summary>
		/// Only CloseWindow sets this to true.
		/// </summary>
		public Boolean AllowClosing;

		public CloseableMessage(String msg, String title = "")
		{
			InitializeComponent();
			this.Title = title;
			TextBlock.Text = msg;
			AllowClosing = false;
		}

		public void CloseWindow()
		{
			AllowClosing = true;
			Close();
		}

		private void CloseableMessage_OnClosing(Object sender, CancelEventArgs e)
		{
			// Any close not made through CloseWindow, including Alt+F4, is cancelled.
			e.Cancel = !AllowClosing;
		}

		private const Int32 GWL_STYLE = -16;
		private const Int32 WS_SYSMENU = 0x80000;

		//Call this when the window is loaded
        void CloseableMessage_OnLoaded(Object sender, RoutedEventArgs e)
        {
			// Clears WS_SYSMENU from the current window style, keeping all other style bits.
			IntPtr hwnd = new WindowInteropHelper(this).Handle;
			// Change the window style to not show a close button
			SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
		}

		[DllImport("user32.dll")]
		private static extern Int32 SetWindowLong(IntPtr hWnd, Int32 nIndex, Int32 dwNewLong);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern Int32 GetWindowLong(IntPtr hWnd, Int32 nIndex);
	}
}
