/*
 * Shows fixed help text, left-aligned on the red background, and logs a screen view each time the
 * page appears.
 */
using Spelfiches.Controls;
using Spelfiches.Helpers;
using Spelfiches.Helpers.Analytics;
using Xamarin.Forms;

namespace Spelfiches.Views
{
  /// <summary>
  /// Explains the results list: sorting, opening a game and shaking for a random one.
  /// </summary>
  public class HelpPage : ViewPage
  {
    public HelpPage()
    {
      Title = "Help";
      BackgroundColor = Colors.Red.ToFormsColor();

      // Each \n in Text starts a new line, giving three lines.
      var text = new FontLabel
      {
        FontFamily = "OpenSans-Semibold",
        FontSize = 14,
        TextColor = Color.White,
        XAlign = TextAlignment.Start,
        Text = "Tap a game to read its sheet.\nThe sort button orders the list.\nShake your phone for a random game from the list."
      };

      // A bare StackLayout without a scroll view, so the text cannot be scrolled.
      Content = new StackLayout { Padding = new Thickness(20), Children = { text } };
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();
      SharedManager.TrackScreen("HelpPage");
    }
  }
}
