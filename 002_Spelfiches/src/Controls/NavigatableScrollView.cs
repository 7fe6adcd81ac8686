/*
 * A scroll view that carries two bindable flags saying whether a previous or next page exists, and
 * raises a pulled-at-top or pulled-at-bottom event when its DidPull methods are called from
 * outside.
 */
using System;
using Xamarin.Forms;

namespace Spelfiches.Controls
{
	public class NavigatableScrollView : ScrollView
	{
		/// <summary>
		/// Both flags default to false and bind one way, from the source to the view.
		/// </summary>
		public static readonly BindableProperty HasPreviousPageProperty =
			BindableProperty.Create("HasPreviousPage", typeof(bool), typeof(NavigatableScrollView), false, BindingMode.OneWay);

		public static readonly BindableProperty HasNextPageProperty =
			BindableProperty.Create("HasNextPage", typeof(bool), typeof(NavigatableScrollView), false, BindingMode.OneWay);

		public event OnPulledAtTop OnPulledAtTop;
		public event OnPulledAtBottom OnPulledAtBottom;

		public bool HasPreviousPage
		{
			get { return (bool)GetValue(HasPreviousPageProperty); }
			set { SetValue(HasPreviousPageProperty, value); }
		}

		public bool HasNextPage
		{
			get { return (bool)GetValue(HasNextPageProperty); }
			set { SetValue(HasNextPageProperty, value); }
		}

		public void DidPullAtTop()
		{
			// When nothing has subscribed, the call has no effect and no exception is thrown.
			if (OnPulledAtTop != null)
			{
				OnPulledAtTop(this, EventArgs.Empty);
			}
		}

		public void DidPullAtBottom()
		{
			if (OnPulledAtBottom != null)
			{
				OnPulledAtBottom(this, EventArgs.Empty);
			}
		}
	}
}
