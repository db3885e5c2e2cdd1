using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace TALDEZA.LanviNix.DeviceConfigurator
{
	/// <summary>
	/// Class that knows how to watch OC implementers for changes
	/// </summary>
	internal class ObservableCollectionWatcher<T> where T : INotifyPropertyChanged
	{
		/// <summary>
		/// Handlers get the whole collection, not the item or property that changed.
		/// </summary>
		public delegate void CollectionChangedHandler(ObservableCollection<T> collection);
		public event CollectionChangedHandler CollectionChanged;

		ObservableCollection<T> _Collection;
		public ObservableCollection<T> Collection
		{
			get => _Collection;
			set
			{
				// Assigning the same collection again is a no-op, so items are never subscribed
				// twice.
				if (_Collection != value)
				{
					// unhook previous collection
					if (_Collection != null)
					{
						// The old items are unhooked before the swap, so they stop raising the
						// event.
						foreach (T item in _Collection)
						{
							item.PropertyChanged -= item_PropertyChanged;
						}
						_Collection.CollectionChanged -= _Collection_CollectionChanged;
					}
					_Collection = value;
					if (_Collection != null)
					{
						// hook new collection
						_Collection.CollectionChanged += _Collection_CollectionChanged;
						foreach (T item in _Collection)
						{
							item.PropertyChanged += item_PropertyChanged;
						}
					}
				}
			}
		}

		private void _Collection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Items added or replaced in later are hooked here, and removed or replaced ones
			// unhooked, so each live item has one handler.
			if (e.NewItems != null)
			{
				foreach (var n in e.NewItems.OfType<INotifyPropertyChanged>())
					n.PropertyChanged += item_PropertyChanged;
			}
			if (e.OldItems != null)
			{
				foreach (var o in e.OldItems.OfType<INotifyPropertyChanged>())
					o.PropertyChanged -= item_PropertyChanged;
			}

			if (CollectionChanged != null)
				CollectionChanged(_Collection);
		}

		/// <summary>
		/// Any property change on any item counts as a change of the collection. A Reset (Clear)
		/// names no items, so an item no longer in the collection is unhooked at its next change.
		/// </summary>
		private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (_Collection == null || !_Collection.Contains((T)sender))
			{
				((T)sender).PropertyChanged -= item_PropertyChanged;
				return;
			}
			if (CollectionChanged != null)
				CollectionChanged(_Collection);
		}
	}
}
