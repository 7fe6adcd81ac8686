/*
 * Page listing game cards, either search results or favorites depending on a flag, from a
 * FicheListViewModel built over the given fiches. A RelativeLayout holds a full-size list view and
 * a hidden, zero-size picker. The sort toolbar button passes that picker to the view model's
 * ShowSortCommand, and a choice made in it sets SortVariable and scrolls the list to the top.
 * Tapping a row pushes a FichePage, shaking the device opens a random card, and the favorites
 * variant reloads its list each time it appears. Click sounds and analytics events accompany most
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using Spelfiches;
using Spelfiches.Models;
using Spelfiches.Controls;
using Spelfiches.ViewModels;
using Spelfiches.Helpers;
using Spelfiches.Helpers.Analytics;
using System.Windows.Input;

namespace Spelfiches.Views
{
	public class ResultsPage : ViewPage<FicheListViewModel>
	{
        /// <summary>
        /// Bindable, so the sort button's CommandParameter binding, whose source is this page,
        /// picks up the picker once it is assigned.
        /// </summary>
        public static readonly BindableProperty PickerProperty = BindableProperty.Create("Picker", typeof(Picker), typeof(ResultsPage), null);

		ScrollableListView listView;
        RelativeLayout relativeLayout;
        /// <summary>
        /// Chooses the title and the header wording, and decides whether favorites are reloaded on
        /// appearing.
        /// </summary>
        bool favorites;

		public ResultsPage(IEnumerable<Fiche> fiches, bool favorites = false)
            : base(new FicheListViewModel(fiches))
		{
            NavigationPage.SetBackButtonTitle(this, string.Empty);

            this.favorites = favorites;

            if (favorites)
                Title = "Favorites";
            else
                Title = "Search Results";

            // Created before the builders below because CreateSortPicker adds the picker to it
            // directly.
            relativeLayout = new RelativeLayout();

			BackgroundColor = Colors.Red.ToFormsColor();
			BarBackgroundColor = Colors.DarkRed.ToFormsColor();

            CreateListView();
			CreateSortPicker();
            CreateSortBarButton();
            CreateHelpBarButton();

            relativeLayout.Children.Add(listView, Constraint.Constant(0), Constraint.Constant(0), Constraint.RelativeToParent((parent) => parent.Width), Constraint.RelativeToParent((parent) => parent.Height));
            
            Content = relativeLayout;

            OnShakeMotion += (object sender, EventArgs e) => {
                    
                Sounds.Player.PlayAsync(Sounds.RandomNotification());

                var vm = BindingContext as FicheListViewModel;
                // A random card is requested only when the view model exists and the list is not
                // empty.
                if (vm != null && vm.Fiches.Count > 0)
                    vm.ShowRandomFicheCommand.Execute(Navigation);

                SharedManager.TrackEvent("usage", "shake_motion");
            };
		}
		
		public Picker Picker
		{
			get { return (Picker)GetValue(PickerProperty); }
			set { SetValue(PickerProperty, value); }
		}
		
		void CreateSortBarButton()
		{
			var barButton = new ToolbarItem()
			{
				Icon = "icon_sort.png",
			};
			
			barButton.SetBinding(MenuItem.CommandProperty, "ShowSortCommand");
			// The parameter tracks the page's Picker property, so the command receives the hidden
			// picker created earlier in the constructor.
			barButton.SetBinding(MenuItem.CommandParameterProperty, new Binding("Picker", source: this));
			barButton.Clicked += (object sender, EventArgs e) => {
                Sounds.Player.PlayAsync(Sounds.RandomClick());
			};
			
			ToolbarItems.Add(barButton);
		}

        void CreateHelpBarButton()
        {
            var barButton = new ToolbarItem()
            {
                Icon = "icon_help.png",
            };

            barButton.SetBinding(MenuItem.CommandProperty, "ShowHelpCommand");
            barButton.SetBinding(MenuItem.CommandParameterProperty, new Binding("Navigation", source: this));
            barButton.Clicked += (object sender, EventArgs e) => {
                Sounds.Player.PlayAsync(Sounds.RandomClick());
            };

            ToolbarItems.Add(barButton);
        }
		
		void CreateSortPicker()
		{
			Picker = new Picker() { IsVisible = false };
			
			// Parallel to Picker.Items. Both are filled in the same pass over SortingLabels, so a
			// selected index maps straight to its Sorting key. Example: picking the third item
			// sets SortVariable to the third key.
			var pickerValues = new List<FicheListViewModel.Sorting>();
			foreach (var labels in FicheListViewModel.SortingLabels)
			{
				Picker.Items.Add(labels.Value);
				pickerValues.Add(labels.Key);
			}
			
			Picker.SelectedIndexChanged += (object sender, EventArgs e) => {
				var viewModel = BindingContext as FicheListViewModel;
				var variable = pickerValues[Picker.SelectedIndex];
				viewModel.SortVariable = variable;
				
				listView.ScrollToTop(true);
				
				// Send Google Analytics
				SharedManager.TrackEvent("usage", "change_sorting", FicheListViewModel.SortingLabels[variable]);
			};
			
            // Zero size and hidden, so it takes no room in the layout.
            relativeLayout.Children.Add(Picker, Constraint.Constant(0), Constraint.Constant(0), Constraint.Constant(0), Constraint.Constant(0));
		}
		
		void CreateListView()
		{
			listView = new ScrollableListView()
			{
				Header = CreateHeader(),
				ItemTemplate = new DataTemplate(typeof(FicheCell)),
				HasUnevenRows = true,
				BackgroundColor = Color.Transparent,
                SeparatorVisibility = SeparatorVisibility.None,
			};
			
			listView.SetBinding(ListView.ItemsSourceProperty, "Fiches");
			listView.ItemSelected += DidSelectItem;
			listView.OnSelectItem += DidSelectItem;
			// Binds each cell's Name and Uitleg properties to the item's Naam and Uitleg.
			listView.ItemTemplate.SetBinding(FicheCell.NameProperty, "Naam");
			listView.ItemTemplate.SetBinding(FicheCell.UitlegProperty, "Uitleg");
		}
		
		/// <summary>
		/// Handles both ItemSelected and the list's OnSelectItem event. Setting SelectedItem back
		/// to null raises ItemSelected again with a null item, which the guard ignores. Clearing
		/// the selection lets the same row be tapped again.
		/// </summary>
		void DidSelectItem(object sender, SelectedItemChangedEventArgs e)
		{
			if (e.SelectedItem != null)
			{
                var viewModel = e.SelectedItem as FicheViewModel;
                listView.SelectedItem = null;

                Sounds.Player.PlayAsync(Sounds.RandomClick());
			
                // The detail page also receives the list view model.
                var pageView = new FichePage(viewModel, BindingContext as FicheListViewModel);
                Navigation.PushAsync(pageView);
			}
		}
		
		public View CreateHeader()
		{
			var stack = new StackLayout()
			{
				Padding = new Thickness(20, 30, 20, 30),
				Spacing = 20
			};
			
			var resultsIcon = new Image() { Source = "icon_results.png", VerticalOptions = LayoutOptions.Center };

			var label = new FontLabel() {
				FontFamily = "OpenSans-Semibold",
				FontSize = 15,
				TextColor = Color.White,
				XAlign = TextAlignment.Center,
			};

		    // The source is the BindingContext held at the moment the header is built, and it is
		    // not tracked afterwards.
		    label.SetBinding(
				Label.FormattedTextProperty,
				new Binding("Fiches",
					converter: new GenericValueConverter(delegate(object value) {
						var fiches = value as IEnumerable<FicheViewModel>;
						// The count gives the text: 0 gives "no games", 1 gives "1 game" and 3
						// gives "3 games". It is shown in the extra-bold font between the two
						// regular spans.
						var count = fiches.Count();
						string number = "no games";
						if (count == 1)
							number = "1 game";
						else if (count > 1)
							number = String.Format("{0} games", count);

						var formattedString = new FormattedString();
                        var textBefore = string.Empty;
                        var textAfter = string.Empty;
                        if (favorites)
                        {
                            textBefore = "You added ";
                            textAfter = "\nto your favorites.";
                        }
                        else
                        {
                            textBefore = "We found ";
							textAfter = " matching your search criteria.";
                        }

						formattedString.Spans.Add(new Span { Text = textBefore, FontFamily = "OpenSans-Semibold", FontSize = 15, ForegroundColor = Color.White});
						formattedString.Spans.Add(new Span { Text = number, FontFamily = "OpenSans-ExtraBold", FontSize = 15, ForegroundColor = Color.White});
						formattedString.Spans.Add(new Span { Text = textAfter, FontFamily = "OpenSans-Semibold", FontSize = 15, ForegroundColor = Color.White});

						return formattedString;
					}),
					source: BindingContext
				)
            );
			
			stack.Children.Add(resultsIcon);
			stack.Children.Add(label);
			
			return stack;
		}
		
		/// <summary>
		/// Builds a stack 100 units tall with the logo centered in a transparent frame; the bottom
		/// padding of 50 leaves space below it.
		/// </summary>
		public View CreateFooter()
		{
			var stack = new StackLayout()
			{
				Padding = new Thickness(20, 20, 20, 50),
				Spacing = 0,
                HeightRequest = 100
			};
			
			var logo = new Image() {
				Source = "logo_elbenor_transparent.png",
			};
			
			var frame = new Frame {
    			HasShadow = false, 
    			BackgroundColor = Color.Transparent,
				VerticalOptions = LayoutOptions.CenterAndExpand,
    			Content = logo,
		    };
			
			stack.Children.Add(frame);
			
			return stack;
		}

        /// <summary>
        /// Reloads favorites when in favorites mode and copies this page's bar colour onto its
        /// parent, which it casts to NavigationPage. It then reports the screen name to analytics.
        /// </summary>
        protected override void OnAppearing()
        {
            // Reload favorites
            if (favorites)
            {
                var viewModel = BindingContext as FicheListViewModel;
                // Refreshes the favorites list every time the page is shown, before
                // base.OnAppearing runs.
                viewModel.ReloadFavoritesCommand.Execute(EventArgs.Empty);
            }

            ((NavigationPage)Parent).BarBackgroundColor = BarBackgroundColor;
            base.OnAppearing();

            // Send Google Analytics
            if (favorites)
                SharedManager.TrackScreen("FavoritesPage");
            else
                SharedManager.TrackScreen("SearchResultsPage");
        }
	}
}
