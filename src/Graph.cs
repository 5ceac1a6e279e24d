using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SQ_420 {
	/// <summary>
	/// Draws the samples' values in order as a line scaled to the control's size: 0 at the bottom,
	/// the largest value at the top.
	/// </summary>
	public class Graph : FrameworkElement {
		private static readonly Pen LinePen = CreatePen();

		private ThreadSafeObservableCollection<DataSample> _dataValues;

		/// <summary>
		/// The samples to draw; the graph follows a newly set collection and stops following the
		/// one before. Null draws nothing.
		/// </summary>
		public ThreadSafeObservableCollection<DataSample> DataValues {
			get => _dataValues;
			set {
				if (_dataValues != null)
					_dataValues.CollectionChanged -= DataValuesChanged;
				_dataValues = value;
				if (_dataValues != null)
					_dataValues.CollectionChanged += DataValuesChanged;
				InvalidateVisual();
			}
		}

		private static Pen CreatePen() {
			var pen = new Pen(Brushes.SteelBlue, 1.5);
			pen.Freeze();
			return pen;
		}

		private void DataValuesChanged(object sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

		/// <summary>
		/// WPF calls this again whenever the arranged size changes, so a resize redraws too.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext) {
			var values = _dataValues?.Select(sample => sample.Value).ToArray();
			if (values == null || values.Length < 2)
				return;

			var max = values.Max();
			var yScale = max > 0 ? ActualHeight / max : 0;
			var xStep = ActualWidth / (values.Length - 1);

			var line = new StreamGeometry();
			using (var context = line.Open()) {
				context.BeginFigure(new Point(0, ActualHeight - values[0] * yScale), false, false);
				for (var i = 1; i < values.Length; i++)
					context.LineTo(new Point(i * xStep, ActualHeight - values[i] * yScale), true, false);
			}
			line.Freeze();
			drawingContext.DrawGeometry(null, LinePen, line);
		}
	}
}
