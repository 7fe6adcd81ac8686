/*
 * Builds a fixed info page in its constructor: a logo, a line of text and the version, stacked in
 * the middle of the blue background. It logs a screen view each time it appears.
 */
using Spelfiches.Controls;
using Spelfiches.Helpers;
using Spelfiches.Helpers.Analytics;
using Xamarin.Forms;

namespace Spelfiches.Views
{
  /// <summary>
  /// The info page: who makes the app, and its version.
  /// </summary>
  public class ELBENORPage : ViewPage
  {
    public ELBENORPage()
    {
      Title = "Info";
      BackgroundColor = Colors.Blue.ToFormsColor();

      // AspectFit scales the logo to fit without cropping it.
      var logo = new Image { Source = "logo_elbenor_transparent.png", Aspect = Aspect.AspectFit };

      var text = new FontLabel
      {
        FontFamily = "OpenSans-Semibold",
        FontSize = 14,
        TextColor = Color.White,
        XAlign = TextAlignment.Center,
        Text = "Games for youth groups, by ELBENOR."
      };

      // App.Version is read once, when the page is built, not on each appearance.
      var version = new FontLabel
      {
        FontFamily = "OpenSans-Semibold",
        FontSize = 11,
        TextColor = Color.White,
        XAlign = TextAlignment.Center,
        Text = "Version " + App.Version
      };

      Content = new StackLayout { Padding = new Thickness(20), Spacing = 20, VerticalOptions = LayoutOptions.CenterAndExpand, Children = { logo, text, version } };
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();
      // This runs on every appearance, so coming back to the page logs it again.
      SharedManager.TrackScreen("ELBENORPage");
    }
  }
}
