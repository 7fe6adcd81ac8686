/*
 * A navigation stack rooted at the loading page, with its bar hidden.
 */
using Spelfiches.Views;
using Xamarin.Forms;

namespace Spelfiches.Views
{
	public class RootNavigationPage : NavigationPage
	{
		public RootNavigationPage() : base(new LoadingPage())
		{
			NavigationPage.SetHasNavigationBar(this, false);
		}
	}
}
