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
			// Items added later are hooked here, and removed ones unhooked, so each live item has
			// one handler.
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (var n in e.NewItems.OfType<INotifyPropertyChanged>())
					n.PropertyChanged += item_PropertyChanged;
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				foreach (var o in e.OldItems.OfType<INotifyPropertyChanged>())
					o.PropertyChanged -= item_PropertyChanged;
			}

			if (CollectionChanged != null)
				CollectionChanged(_Collection);
		}

		/// <summary>
		/// Any property change on any item counts as a change of the collection.
		/// </summary>
		private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (CollectionChanged != null)
				CollectionChanged(_Collection);
		}
	}
}
