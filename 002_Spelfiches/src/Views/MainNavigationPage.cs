#if __ANDROID__
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
#endif
using Spelfiches.Helpers;
using Spelfiches.Views;
using Xamarin.Forms;

namespace Spelfiches.Views
{
	/// <summary>
	/// App's main navigation stack with the dark blue bar, rooted at the home page.
	/// </summary>
	public class MainNavigationPage : NavigationPage
	{
		public MainNavigationPage() : base(new HomePage())
		{
			NavigationPage.SetHasNavigationBar(this, true);
			BarBackgroundColor = Colors.DarkBlue.ToFormsColor();
			BarTextColor = Color.White;
		}

		/// <summary>
		/// Always returns true, so back never leaves the app from the root page; deeper pages pop
		/// with a click sound.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			if (Navigation.NavigationStack.Count > 1)
			{
				Sounds.Player.PlayAsync(Sounds.RandomClick());
				Navigation.PopAsync();
			}
			return true;
		}
	}
}
