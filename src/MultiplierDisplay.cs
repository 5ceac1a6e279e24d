// ReSharper disable InconsistentNaming
// ReSharper disable IdentifierTypo
namespace SQ_420 {
	/// <summary>
	/// Pairs a display label, returned by ToString for lists and log rows, with a scale factor;
	/// Index is stored as given.
	/// </summary>
	internal class MultiplierDisplay {
		private readonly string _display;
		internal readonly float Multiplier;
		internal readonly float Index;

		public MultiplierDisplay(string display, float multiplier, float index = 0) {
			_display = display;
			Multiplier = multiplier;
			Index = index;
		}

		public override string ToString() => _display;
	}
}
