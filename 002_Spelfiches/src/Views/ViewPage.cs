/*
 * Base pages that raise OnShakeMotion when the app reports a shake, plus a generic variant that
 * owns its view model and uses it as the binding context.
 */
using System;
using Spelfiches.Interfaces;
using Xamarin.Forms;

namespace Spelfiches.Views
{
	public class ViewPage : ContentPage
	{
		public event OnShakeMotion OnShakeMotion;
		public Color BarBackgroundColor { get; set; }

		public void DidEndShakeMotion()
		{
			if (OnShakeMotion != null)
			{
				OnShakeMotion(this, EventArgs.Empty);
			}
		}

		protected void OnShake(object sender, EventArgs e)
		{
			DidEndShakeMotion();
		}

		/// <summary>
		/// Subscribing on appear and unsubscribing on disappear means only the pages currently
		/// shown react to shakes.
		/// </summary>
		protected override void OnAppearing()
		{
			((App)Application.Current).Onshake += OnShake;
			base.OnAppearing();
		}

		protected override void OnDisappearing()
		{
			((App)Application.Current).Onshake -= OnShake;
			base.OnDisappearing();
		}
	}


	public class ViewPage<T> : ViewPage where T : class, IViewModel, new()
	{
		private readonly T _viewModel;

		/// <summary>
		/// The new() constraint lets this constructor create the view model itself.
		/// </summary>
		public ViewPage()
		{
			_viewModel = new T();
			BindingContext = _viewModel;
		}

		public ViewPage(T bindingContext)
		{
			_viewModel = bindingContext;
			BindingContext = _viewModel;
		}

		public T ViewModel
		{
			get { return _viewModel; }
		}

		protected void Subscribe(string message, Action<T> callback)
		{
			MessagingCenter.Subscribe(this, message, callback);
		}
	}
}
