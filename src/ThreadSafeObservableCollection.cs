using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace SQ_420 {
	/// <summary>
	/// An ObservableCollection whose changes are carried out on the thread that created it (the UI
	/// thread), so the controls bound to it are notified there whichever thread changes it.
	/// </summary>
	public class ThreadSafeObservableCollection<T> : ObservableCollection<T> {
		private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

		protected override void InsertItem(int index, T item) => OnOwnerThread(() => base.InsertItem(index, item));

		protected override void RemoveItem(int index) => OnOwnerThread(() => base.RemoveItem(index));

		protected override void SetItem(int index, T item) => OnOwnerThread(() => base.SetItem(index, item));

		protected override void MoveItem(int oldIndex, int newIndex) => OnOwnerThread(() => base.MoveItem(oldIndex, newIndex));

		protected override void ClearItems() => OnOwnerThread(() => base.ClearItems());

		private void OnOwnerThread(Action change) {
			if (_dispatcher.CheckAccess())
				change();
			else
				_dispatcher.Invoke(change);
		}
	}
}
