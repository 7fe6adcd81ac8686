/*
 * Builds a search form whose controls bind by property name to a SearchViewModel: a name entry,
 * four dropdown-style buttons each backed by a hidden Picker, a search button and a favorites
 * toolbar item. The constructor adds buttonLayout to mainLayout first, so the entry and selectors
 * fill buttonLayout while the search button is appended to mainLayout below it. Tapping a dropdown
 * button focuses its hidden picker to open the platform chooser, and the picker's selected index
 * is bound to the view model. Shaking the device clears the name and resets all four indices to
 * zero.
 */
using Spelfiches.Controls;
using Spelfiches.Helpers;
using Spelfiches.Helpers.Analytics;
using Spelfiches.ViewModels;
using Xamarin.Forms;

namespace Spelfiches.Views
{
  public class SearchPage : ViewPage<SearchViewModel>
  {
    StackLayout mainLayout;
    StackLayout buttonLayout;

    Frame imageFrame;

    public SearchPage()
    {
      // An empty back title means pages pushed on top of this one show a back button without text.
      NavigationPage.SetBackButtonTitle(this, string.Empty);
      Title = "Search";
      BackgroundColor = Colors.Orange.ToFormsColor();
      // The bar color is only stored here; OnAppearing copies it onto the hosting NavigationPage.
      BarBackgroundColor = Colors.DarkOrange.ToFormsColor();

      // Main layout
      mainLayout = new StackLayout { Padding = new Thickness(20), Spacing = 10 };

      // Buttons layout
      buttonLayout = new StackLayout { Padding = new Thickness(0), Spacing = 10, VerticalOptions = LayoutOptions.CenterAndExpand };
      mainLayout.Children.Add(buttonLayout);

      CreateInputField();
      CreateSelectors();
      CreateSearchButton();
      CreateBarButton();

      Content = mainLayout;

      // Resetting the indices to 0 also dims all four selector buttons through their opacity
      // converters.
      OnShakeMotion += (object sender, System.EventArgs e) => {
        // Assumes BindingContext is a SearchViewModel; otherwise vm is null and the first
        // assignment throws.
        var vm = BindingContext as SearchViewModel;
        vm.Naam = string.Empty;
        vm.SelectedLeeftijdIndex = 0;
        vm.SelectedTerreinIndex = 0;
        vm.SelectedTypeIndex = 0;
        vm.SelectedSpeelplaatsAnimatieIndex = 0;
      };
    }

    void CreateBarButton()
    {
      // Favorites
      var favorites = new ToolbarItem
          {
            Icon = "icon_starred.png",
          };
      favorites.SetBinding(ToolbarItem.CommandProperty, "ShowFavoritesCommand");
      // The page's own Navigation is passed as the command parameter, so the view model command
      // can push pages.
      favorites.SetBinding(ToolbarItem.CommandParameterProperty, new Binding { Path = "Navigation", Source = this });
      favorites.Clicked += (sender, e) =>
          {
            // The click sound is started without awaiting it and runs next to the bound command.
            Sounds.Player.PlayAsync(Sounds.RandomClick());
          };
      ToolbarItems.Add(favorites);
    }
    
    /// <summary>
    /// Wraps the search icon in a transparent, shadowless frame and appends it to mainLayout, so
    /// its position depends on when it is called relative to the other Create methods.
    /// </summary>
    void CreateHeader()
    {
      var headerImage = new Image { Source = "icon_search.png" };
      imageFrame = new Frame { HasShadow = false, BackgroundColor = Color.Transparent, VerticalOptions = LayoutOptions.CenterAndExpand, Content = headerImage };

      mainLayout.Children.Add(imageFrame);
    }

    void CreateInputField()
    {
      var nameTextField = new FontEntry
      {
        Placeholder = "NAME",
        PlaceholderColor = Color.White,
        HasBorder = true,
        BorderColor = Color.White,
        BackgroundColor = Color.Transparent,
        TextColor = Color.White,
        TintColor = Color.White,
        XAlign = TextAlignment.Center,
        FontFamily = "OpenSans-Semibold",
        FontSize = 13,
        HeightRequest = 44,
        TextFieldViewMode = TextFieldViewMode.WhileEditing,
        KeyboardAppearance = KeyboardAppearance.Dark
      };
      // Typed text flows into the view model's Naam, which the shake handler clears.
      nameTextField.SetBinding(FontEntry.TextProperty, "Naam");

      var spacer = new BoxView { Color = Color.Transparent, HeightRequest = 10 };

      buttonLayout.Children.Add(nameTextField);
      buttonLayout.Children.Add(spacer);
    }

    void CancelAnimations()
    {
      mainLayout.CancelAnimations();
    }

    void CreateSelectors()
    {
      // Each selector label set here is replaced by the bound view model text once the bindings
      // below resolve.
      var leeftijdButton = new FontButton
      {
        Text = "TARGET AUDIENCE AGE",
        FontFamily = "OpenSans-Semibold",
        FontSize = 13,
        TextColor = Color.White,
        BorderRadius = 3,
        BorderColor = Color.White,
        BorderWidth = 1,
        BackgroundColor = Color.Transparent,
        Image = "icon_dropdown.png"
      };

      var terreinButton = new FontButton
      {
        Text = "SUITABLE LOCATION",
        FontFamily = "OpenSans-Semibold",
        FontSize = 13,
        TextColor = Color.White,
        BorderRadius = 3,
        BorderColor = Color.White,
        BorderWidth = 1,
        BackgroundColor = Color.Transparent,
        Image = "icon_dropdown.png"
      };

      var typeButton = new FontButton
      {
        Text = "GAME TYPE",
        FontFamily = "OpenSans-Semibold",
        FontSize = 13,
        TextColor = Color.White,
        BorderRadius = 3,
        BorderColor = Color.White,
        BorderWidth = 1,
        BackgroundColor = Color.Transparent,
        Image = "icon_dropdown.png"
      };

      var animatieButton = new FontButton
      {
        Text = "PLAYGROUND ANIMATION",
        FontFamily = "OpenSans-Semibold",
        FontSize = 13,
        TextColor = Color.White,
        BorderRadius = 3,
        BorderColor = Color.White,
        BorderWidth = 1,
        BackgroundColor = Color.Transparent,
        Image = "icon_dropdown.png"
      };

      // Button texts come from view model strings, so each label can show the current choice for
      // its picker.
      leeftijdButton.SetBinding(Button.TextProperty, "Leeftijd");
      terreinButton.SetBinding(Button.TextProperty, "Terrein");
      typeButton.SetBinding(Button.TextProperty, "Type");
      animatieButton.SetBinding(Button.TextProperty, "SpeelplaatsAnimatieText");

      buttonLayout.Children.Add(leeftijdButton);
      buttonLayout.Children.Add(terreinButton);
      buttonLayout.Children.Add(typeButton);
      buttonLayout.Children.Add(animatieButton);

      // The pickers are never shown; they only supply the native selection UI when focused.
      var leeftijdPicker = new Picker { IsVisible = false };
      var terreinPicker = new Picker { IsVisible = false };
      var typePicker = new Picker { IsVisible = false };
      var animatiePicker = new Picker { IsVisible = false };

      leeftijdPicker.SetBinding(Picker.SelectedIndexProperty, "SelectedLeeftijdIndex");
      terreinPicker.SetBinding(Picker.SelectedIndexProperty, "SelectedTerreinIndex");
      typePicker.SetBinding(Picker.SelectedIndexProperty, "SelectedTypeIndex");
      animatiePicker.SetBinding(Picker.SelectedIndexProperty, "SelectedSpeelplaatsAnimatieIndex");

      buttonLayout.Children.Add(leeftijdPicker);
      buttonLayout.Children.Add(terreinPicker);
      buttonLayout.Children.Add(typePicker);
      buttonLayout.Children.Add(animatiePicker);

      // Opacity marks whether a filter is set: index 0 gives 0.7 and any higher index gives 1.0,
      // e.g. choosing "Yes" (index 1) in the animation picker makes that button fully opaque.
      leeftijdButton.SetBinding(Button.OpacityProperty, "SelectedLeeftijdIndex", converter: new GenericValueConverter((value) => (((int)value > 0) ? 1.0 : 0.7)));
      terreinButton.SetBinding(Button.OpacityProperty, "SelectedTerreinIndex", converter: new GenericValueConverter((value) => (((int)value > 0) ? 1.0 : 0.7)));
      typeButton.SetBinding(Button.OpacityProperty, "SelectedTypeIndex", converter: new GenericValueConverter((value) => (((int)value > 0) ? 1.0 : 0.7)));
      animatieButton.SetBinding(Button.OpacityProperty, "SelectedSpeelplaatsAnimatieIndex", converter: new GenericValueConverter((value) => (((int)value > 0) ? 1.0 : 0.7)));

      // Fill options
      var vm = BindingContext as SearchViewModel;
      foreach (var item in vm.LeeftijdOptions)
        leeftijdPicker.Items.Add(item);
      foreach (var item in vm.TerreinOptions)
        terreinPicker.Items.Add(item);
      foreach (var item in vm.TypeOptions)
        typePicker.Items.Add(item);

      animatiePicker.Items.Add("I don't care");
      animatiePicker.Items.Add("Yes");
      animatiePicker.Items.Add("No");

      // Focusing a hidden picker is what opens its chooser.
      leeftijdButton.Clicked += (sender, e) => { leeftijdPicker.Focus(); };
      terreinButton.Clicked += (sender, e) => { terreinPicker.Focus(); };
      typeButton.Clicked += (sender, e) => { typePicker.Focus(); };
      animatieButton.Clicked += (sender, e) => { animatiePicker.Focus(); };

      // These are separate handlers from the focus ones above, so each click both opens the picker
      // and plays a sound.
      leeftijdButton.Clicked += (sender, e) => { Sounds.Player.PlayAsync(Sounds.RandomClick()); };
      terreinButton.Clicked += (sender, e) => { Sounds.Player.PlayAsync(Sounds.RandomClick()); };
      typeButton.Clicked += (sender, e) => { Sounds.Player.PlayAsync(Sounds.RandomClick()); };
      animatieButton.Clicked += (sender, e) => { Sounds.Player.PlayAsync(Sounds.RandomClick()); };
    }
    
    void CreateSearchButton()
    {
      var searchButton = new FontButton{
         Text = "SEARCH",
        FontFamily = "OpenSans-Semibold",
        FontSize = 13,
        TextColor = Colors.Orange.ToFormsColor(),
        BorderRadius = 3,
        BackgroundColor = Color.White,
        Image = "icon_search_orange.png"
      };
      searchButton.SetBinding(Button.CommandProperty, "SearchCommand");
      // As with the favorites item, Navigation is handed to SearchCommand so it can open the
      // results.
      searchButton.SetBinding(Button.CommandParameterProperty, new Binding { Path = "Navigation", Source = this });
      searchButton.Clicked += (sender, e) => { Sounds.Player.PlayAsync(Sounds.RandomClick()); };

      mainLayout.Children.Add(searchButton);
    }

    protected override void OnAppearing()
    {
      base.OnAppearing();

      // we could do this in navigation button
      (Parent as NavigationPage).BarBackgroundColor = BarBackgroundColor;

      // Records the screen view each time the page appears, not only on first creation.
      SharedManager.TrackScreen("SearchPage", null);
    }
  }
}
