/*
 * A splash page that shows a logo, a title and a spinner, then moves to the main navigation once
 * its view model reports that synchronization is done. The base ViewPage constructor creates the
 * view model before this constructor runs, so the handler can be attached right away.
 */
using System;
using Spelfiches.Helpers;
using Spelfiches.Helpers.Analytics;
using Spelfiches.ViewModels;
using Xamarin.Forms;

namespace Spelfiches.Views
{
	public class LoadingPage : ViewPage<LoadingViewModel>
	{
		RelativeLayout relativeLayout;

		Image logo;
		Image title;

		ActivityIndicator loader;

		public LoadingPage()
		{

			NavigationPage.SetHasNavigationBar(this, false);

			relativeLayout = new RelativeLayout();

			ViewModel.OnSynchronizationDone += OnSynchronizationDone;

			CreateSplashScreen();

			Content = relativeLayout;
			BackgroundColor = Color.White;
		}

		private void CreateSplashScreen()
		{
			logo = CreateImage("loading_logo.png");
			title = CreateImage("loading_title.png");
			loader = CreateLoadingIndicator();

			// The Y values are passed through as fractions of the layout, the X values keep their
			// 0.5 defaults, and only the spinner uses a self fraction of 0.5.
			AddCentered(logo, toParentPctY: 0.22007042253521128, toSelfPctY: 0);
			AddCentered(title, toParentPctY: 0.5140845070422535, toSelfPctY: 0);
			AddCentered(loader, toParentPctY: 0.6866197183098591, toSelfPctY: 0.5);
		}

		private void OnSynchronizationDone(object sender, EventArgs args)
		{
			// run on the main thread, we are altering the UI
			Device.BeginInvokeOnMainThread(async () =>
			{
				// Fade out logo and title
				loader.FadeTo(0);
				// Only the title's fade is awaited, so the spinner fades at the same time and the
				// logo stays visible.
				await title.FadeTo(0);

				// On Android the main navigation is pushed as a modal page; on other platforms it
				// is pushed as a regular page on this stack.
				if (Device.OS == TargetPlatform.Android)
				{
					Navigation.PushModalAsync(new MainNavigationPage());
				}
				else
				{
					await Navigation.PushAsync(new MainNavigationPage());
				}
			});
		}

		private Image CreateImage(String filename)
		{
			return new Image
			{
				Aspect = Aspect.AspectFit,
				Source = ImageSource.FromFile(filename)
			};
		}

		private ActivityIndicator CreateLoadingIndicator()
		{
			return new ActivityIndicator
			{
				Color = Color.Gray,
				IsRunning = true
			};
		}

		private void AddCentered(View view, double toParentPctX = 0.5, double toParentPctY = 0.5, double toSelfPctX = 0.5, double toSelfPctY = 0.5, double offsetX = 0, double offsetY = 0)
		{
			RelativeLayoutHelper.AddCentered(relativeLayout, view, toParentPctX, toParentPctY, toSelfPctX, toSelfPctY, offsetX, offsetY);
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			SharedManager.TrackScreen("LoadingPage");
		}
	}
}
