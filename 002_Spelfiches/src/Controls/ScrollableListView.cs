using System;
using System.Linq;
using Xamarin.Forms;

namespace Spelfiches.Controls
{
	/// <summary>
	/// List view whose platform renderer draws native rows and reports a tapped row through
	/// NotifyItemSelected, and which can scroll back to its first row.
	/// </summary>
	public class ScrollableListView : ListView
	{
		public event EventHandler<SelectedItemChangedEventArgs> OnSelectItem;

		/// <summary>
		/// Called by the platform side when a row is tapped; raises OnSelectItem with its item.
		/// </summary>
		public void NotifyItemSelected(object item)
		{
			if (OnSelectItem != null)
			{
				var index = ItemsSource.Cast<object>().ToList().IndexOf(item);
				OnSelectItem(this, new SelectedItemChangedEventArgs(item, index));
			}
		}

		public void ScrollToTop(bool animated)
		{
			var first = ItemsSource == null ? null : ItemsSource.Cast<object>().FirstOrDefault();
			if (first != null)
			{
				ScrollTo(first, ScrollToPosition.Start, animated);
			}
		}
	}
}
