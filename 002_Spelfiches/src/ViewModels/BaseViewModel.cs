using System;
using System.Collections.Generic;
using System.ComponentModel;
using Spelfiches.Interfaces;

namespace Spelfiches
{
	public delegate void OnSynchronizationDone (object sender, EventArgs e);

	public delegate void OnShakeMotion (object sender, EventArgs e);

	public delegate void OnPulledAtTop (object sender, EventArgs e);

	public delegate void OnPulledAtBottom (object sender, EventArgs e);
}

namespace Spelfiches.ViewModels
{
	/// <summary>
	/// Property change notification for the view models.
	/// </summary>
	public class BaseViewModel : IViewModel, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Stores the value and raises PropertyChanged, unless the value is the same.
		/// </summary>
		protected void SetProperty<T> (ref T backingStore, T value, string propertyName)
		{
			if (EqualityComparer<T>.Default.Equals (backingStore, value)) {
				return;
			}

			backingStore = value;
			OnPropertyChanged (propertyName);
		}

		protected void OnPropertyChanged (string propertyName)
		{
			if (PropertyChanged != null) {
				PropertyChanged (this, new PropertyChangedEventArgs (propertyName));
			}
		}
	}
}
