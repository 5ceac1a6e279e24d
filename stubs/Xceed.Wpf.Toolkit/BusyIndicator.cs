// Stand-in for the BusyIndicator of Xceed's Extended WPF Toolkit, which the package registry here
// does not serve. It holds only what the app uses: IsBusy and BusyContent. While IsBusy is true the
// content is disabled and BusyContent is shown over it (see Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit {
	public class BusyIndicator : ContentControl {
		public static readonly DependencyProperty IsBusyProperty =
			DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(BusyIndicator), new PropertyMetadata(false));

		public static readonly DependencyProperty BusyContentProperty =
			DependencyProperty.Register(nameof(BusyContent), typeof(object), typeof(BusyIndicator), new PropertyMetadata(null));

		static BusyIndicator() {
			DefaultStyleKeyProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(typeof(BusyIndicator)));
		}

		public bool IsBusy {
			get => (bool)GetValue(IsBusyProperty);
			set => SetValue(IsBusyProperty, value);
		}

		public object BusyContent {
			get => GetValue(BusyContentProperty);
			set => SetValue(BusyContentProperty, value);
		}
	}
}
