/*
 * The constructor builds three buttons that share one style. Each button's Command binds by name
 * to a command on the binding context, and its parameter is this page's Navigation, so the command
 * can push the next page. Each click also plays a random click sound. When the page appears, it
 * copies its bar colour onto the parent NavigationPage and logs the screen.
 */
using Spelfiches.Controls;
using Spelfiches.Helpers;
using Spelfiches.Helpers.Analytics;
using Spelfiches.ViewModels;
using Xamarin.Forms;

namespace Spelfiches.Views
{
  /// <summary>
  /// The first page of the main navigation: search, a random game and the info page.
  /// </summary>
  public class HomePage : ViewPage<HomeViewModel>
  {
    public HomePage()
    {
      // An empty back-button title means pages pushed from here show no "Games" text on their back
      // button.
      NavigationPage.SetBackButtonTitle(this, string.Empty);
      Title = "Games";
      BackgroundColor = Colors.Blue.ToFormsColor();
      // This value is only stored here; OnAppearing copies it onto the navigation bar.
      BarBackgroundColor = Colors.DarkBlue.ToFormsColor();

      var buttonLayout = new StackLayout { Padding = new Thickness(20), Spacing = 10, VerticalOptions = LayoutOptions.CenterAndExpand };
      buttonLayout.Children.Add(CreateButton("SEARCH", "ShowSearchPageCommand"));
      buttonLayout.Children.Add(CreateButton("RANDOM", "ShowRandomFicheCommand"));
      buttonLayout.Children.Add(CreateButton("INFO", "ShowInfoPageCommand"));

      Content = buttonLayout;
    }

    FontButton CreateButton(string text, string command)
    {
      var button = new FontButton
      {
        Text = text,
        FontFamily = "OpenSans-Semibold",
        FontSize = 13,
        TextColor = Color.White,
        BorderRadius = 3,
        BorderColor = Color.White,
        BorderWidth = 1,
        BackgroundColor = Color.Transparent
      };
      // The command is bound by path string, so a misspelled name leaves the button without a
      // command, and a click then only plays the sound.
      button.SetBinding(Button.CommandProperty, command);
      // As on the search page, the view model receives this page's Navigation to push the next page.
      button.SetBinding(Button.CommandParameterProperty, new Binding { Path = "Navigation", Source = this });
      // The returned task is not awaited, so the click handler does not wait for playback to
      // finish.
      button.Clicked += (sender, e) => { Sounds.Player.PlayAsync(Sounds.RandomClick()); };
      return button;
    }

    protected override void OnAppearing()
    {
      // The parent is cast to NavigationPage, and its shared bar is given this page's colour each
      // time the page appears.
      base.OnAppearing();

      (Parent as NavigationPage).BarBackgroundColor = BarBackgroundColor;

      SharedManager.TrackScreen("HomePage");
    }
  }
}
