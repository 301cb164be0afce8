/*
 * Base class that lets derived objects tell subscribed listeners when a named property changes.
 */
using System.ComponentModel;

namespace RALNEVEX
{
	public abstract class ObservableObject : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChangedEvent(string propertyName)
		{
			// A local copy keeps a concurrent unsubscribe from nulling the event between check and
			// call.
			var changed = PropertyChanged;
			if (changed != null)
			{
				changed(this, new PropertyChangedEventArgs(propertyName));
			}
		}

	}
}
