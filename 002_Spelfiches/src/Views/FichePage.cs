/*
 * Shows one game record as a scrolling page of labels, icons and images built in code, and lets
 * the user move through a list of records by pulling past the top or bottom edge. The constructor
 * builds the first scroll view with CreateScrollViewForFiche, which runs the section builders in a
 * fixed order into one StackLayout bound to the record. When a list is given, a pull adds a second
 * view to the shared RelativeLayout and animates both views. After a delay the old view is
 * removed, activeView points at the new one and the page's BindingContext switches to the new
 * record, while isAnimating blocks overlapping pulls. A shake plays a sound and runs a command
 * that shows a random record.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Xamarin.Forms;
using Spelfiches.Controls;
using Spelfiches.Helpers;
using Spelfiches.ViewModels;

namespace Spelfiches.Views
{
	public class FichePage : ViewPage<FicheViewModel>
	{
		/// <summary>
		/// Holds the visible scroll view and, during a transition, the incoming one as well; each
		/// is pinned at 0,0 and sized to the parent's full width and height.
		/// </summary>
		RelativeLayout relativeLayout;

		/// <summary>
		/// The scroll view now on screen; each transition animates it away, removes it and then
		/// replaces this reference with the incoming view.
		/// </summary>
		View activeView;

		/// <summary>
		/// fiches is null when the page is opened without a list; in that case no pull handlers are
		/// attached and a shake uses the page's own view model instead.
		/// </summary>
		FicheViewModel fiche;
		FicheListViewModel fiches;

		/// <summary>
		/// Milliseconds for the outgoing view's slide and fade and for the delay before cleanup;
		/// the incoming view uses a fixed 350, so it settles 150 ms before the old view is removed.
		/// </summary>
		uint animationSpeed = 500;
		Easing animationEasing = Easing.CubicOut;
		/// <summary>
		/// Set when a pull transition starts and cleared on the main thread after cleanup, so pulls
		/// that arrive in between are ignored.
		/// </summary>
		bool isAnimating = false;

		public FichePage(FicheViewModel fiche, FicheListViewModel fiches = null) : base(fiche)
		{
			// Hide back button text
			NavigationPage.SetBackButtonTitle (this, string.Empty);

			this.fiche = fiche;
			this.fiches = fiches;

			Title = "Game";
			BackgroundColor = Colors.Purple.ToFormsColor ();
			BarBackgroundColor = Colors.DarkPurple.ToFormsColor ();

			CreateBarButton ();

			activeView = CreateScrollViewForFiche (fiche);
			relativeLayout = new RelativeLayout ();
			relativeLayout.Children.Add (activeView,
				Constraint.Constant(0),
				Constraint.Constant(0),
				Constraint.RelativeToParent((parent) => parent.Width),
				Constraint.RelativeToParent((parent) => parent.Height));
			Content = relativeLayout;

			// With a list, a random record is only requested when the list holds more than one, so
			// a one-item list just plays the sound; without a list the page's view model handles
			// it, and both commands get this page's Navigation.
			OnShakeMotion += (sender, e) => {
				Sounds.Player.PlayAsync(Sounds.RandomNotification());

				if (fiches != null) {
					if (fiches.Fiches.Count > 1) {
						this.fiches.ShowRandomFicheCommand.Execute (this.Navigation);
					}
				} else {
					ViewModel.ShowRandomFicheCommand.Execute (this.Navigation);
				}

				// Analytics
				Helpers.Analytics.SharedManager.TrackEvent("usage", "shake_motion");
			};
		}
			
		/// <summary>
		/// Builds a complete scroll view for one record and is used both at construction and for
		/// every transition. The section builders read the record from the StackLayout's
		/// BindingContext, so it is set before they run, and their call order is the on-screen
		/// order.
		/// </summary>
		View CreateScrollViewForFiche(FicheViewModel fiche)
		{
			var detailsStackLayout = new StackLayout {
				BindingContext = fiche,
				Padding = new Thickness (20, 15, 20, 30)
			};

			CreateHeader (detailsStackLayout);
			CreateTitle (detailsStackLayout);
			CreateIcons (detailsStackLayout);
			CreateUitleg (detailsStackLayout);
			CreateMateriaal (detailsStackLayout);
			CreateLeeftijd (detailsStackLayout);
			CreateTerrein (detailsStackLayout);
			CreateType (detailsStackLayout);
			CreateFooter(detailsStackLayout);

			var scrollView = new NavigatableScrollView {
				BindingContext = fiche,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = new StackLayout{
					Padding = 0,
					Spacing = 0,
					Children = { detailsStackLayout }
				}
			};

			// Flags come from the record's position, e.g. index 0 of 3 gives HasPreviousPage false
			// and HasNextPage true; if the record is not found (-1) both flags keep their
			// defaults, but the pull handlers are attached whenever a list exists.
			if (fiches != null) {
				var ficheIndex = fiches.Fiches.IndexOf(fiche);
				if (ficheIndex != -1) {
					scrollView.HasPreviousPage = ficheIndex > 0;
					scrollView.HasNextPage = ficheIndex < (fiches.Fiches.Count - 1);
				}

				scrollView.OnPulledAtBottom += DidPullAtBottom;
				scrollView.OnPulledAtTop += DidPullAtTop;
			}

			return scrollView;
		}

		/// <summary>
		/// Slides the next record up from below. The current record is found through
		/// BindingContext, so BindingContext must always match activeView; the delayed continuation
		/// keeps them in step by updating both together.
		/// </summary>
		void DidPullAtBottom (object sender, EventArgs e)
		{
			if (isAnimating == false) {
				isAnimating = true;

				var activeFiche = (FicheViewModel)BindingContext;
				var index = fiches.Fiches.IndexOf (activeFiche);
				FicheViewModel nextFiche = fiches.Fiches [index + 1];

				var newView = CreateScrollViewForFiche (nextFiche);
				newView.Opacity = 0;

				relativeLayout.Children.Add (newView,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent((parent) => parent.Width),
					Constraint.RelativeToParent((parent) => parent.Height));
				// Forces a layout pass so the new view has its size before its starting
				// translation is set.
				relativeLayout.ForceLayout ();

				// Set the position below the screen
				newView.TranslationY = App.ScreenSize.Height;

				// Start both animations
				newView.TranslateTo (0, 0, 350, animationEasing);
				newView.FadeTo (1, 350, animationEasing);
				activeView.TranslateTo (0, -App.ScreenSize.Height, animationSpeed, animationEasing);
				activeView.FadeTo (0, animationSpeed, animationEasing);

				// Delay execution
				Task.Delay ((int)animationSpeed)
					.ContinueWith (t => {
						// The continuation runs on a thread-pool thread, so all view changes are
						// dispatched to the main thread, where the old view is removed and the
						// reference, binding context and flag are updated as one step.
						Device.BeginInvokeOnMainThread(() => {
							relativeLayout.Children.Remove (activeView);
							relativeLayout.ForceLayout ();

							activeView = newView;
							BindingContext = nextFiche;

							isAnimating = false;
						});
					});
			}
		}

		/// <summary>
		/// Mirror of DidPullAtBottom: the previous record enters from above the screen while the
		/// current one slides down and fades out.
		/// </summary>
		void DidPullAtTop (object sender, EventArgs e)
		{
			if (isAnimating == false) {
				isAnimating = true;

				var activeFiche = (FicheViewModel)BindingContext;
				var index = fiches.Fiches.IndexOf (activeFiche);
				FicheViewModel previousFiche = fiches.Fiches [index - 1];

				var newView = CreateScrollViewForFiche (previousFiche);
				newView.Opacity = 0;

				relativeLayout.Children.Add (newView,
					Constraint.Constant(0),
					Constraint.Constant(0),
					Constraint.RelativeToParent((parent) => parent.Width),
					Constraint.RelativeToParent((parent) => parent.Height));
				relativeLayout.ForceLayout ();

				// Set the position above the screen
				newView.TranslationY = -App.ScreenSize.Height;

				// Start both animations
				newView.TranslateTo (0, 0, 350, animationEasing);
				newView.FadeTo (1, 350, animationEasing);
				activeView.TranslateTo (0, App.ScreenSize.Height, animationSpeed, animationEasing);
				activeView.FadeTo (0, animationSpeed, animationEasing);

				// Delay execution
				Task.Delay ((int)animationSpeed)
					.ContinueWith (t => {
						Device.BeginInvokeOnMainThread(() => {
							relativeLayout.Children.Remove (activeView);
							relativeLayout.ForceLayout ();

							activeView = newView;
							BindingContext = previousFiche;

							isAnimating = false;
						});
					});
			}
		}

		void CreateBarButton()
		{
			var toolbarItem = new ToolbarItem ();
			// The icon is bound to the record's Liked flag and switches between a filled and an
			// empty heart; the command runs ToggleLikedCommand. Both resolve against the page's
			// binding context, so they follow the shown record after each transition.
			toolbarItem.SetBinding (ToolbarItem.IconProperty, "Liked",
				converter: new GenericValueConverter((value) => {
					if ((bool)value == true) {
						return ImageSource.FromFile ("icon_heart_filled.png");
					}
					return ImageSource.FromFile ("icon_heart_empty.png");
				})
			);
			toolbarItem.SetBinding (ToolbarItem.CommandProperty, "ToggleLikedCommand");
			ToolbarItems.Add(toolbarItem);
		}

		void CreateHeader(StackLayout stackLayout)
		{
			var image = new Image {
				Source = "icon_fiche.png",
				Aspect = Aspect.AspectFit,
				VerticalOptions = LayoutOptions.Center
			};

			stackLayout.Children.Add (new StackLayout {
				Padding = new Thickness (0, 20, 0, 20),
				Children = { image }
			});
		}

		void CreateFooter(StackLayout stackLayout)
		{
			AddSeparator (stackLayout);

			var image = new TouchableImage {
				Source = "logo_jdb_transparent.png",
				Aspect = Aspect.AspectFit,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center
			};

			// Tapping the footer logo opens an external web page through the device.
			image.OnClick += (sender, e) => {
				Device.OpenUri(new Uri("http://www.youthorganisation.example/?utm_source=games_app_footer&utm_medium=mobile&utm_campaign=games_app"));
			};

			stackLayout.Children.Add (new StackLayout {
				Padding = new Thickness (0, 20, 0, 0),
				Children = { image }
			});
		}

		void CreateTitle(StackLayout stackLayout)
		{
			var label = new FontLabel {
				FontFamily = "OpenSans-Bold",
				FontSize = 18,
				TextColor = Color.White,
				XAlign = TextAlignment.Center,
				LineBreakMode = LineBreakMode.WordWrap
			};
			// The record's name is shown in upper case through the converter.
			label.SetBinding (FontLabel.TextProperty, "Naam",
				converter: new GenericValueConverter((value) => {
					var naam = value as string;
					return naam.ToUpper();
				})
			);

			var topMargin = new BoxView {
				HeightRequest = 5,
				Color = Color.Transparent,
				BackgroundColor = Color.Transparent
			};

			var separator = new BoxView {
				HeightRequest = 0.5,
				Color = Color.White,
				BackgroundColor = Color.White,
				HorizontalOptions = LayoutOptions.Fill
			};

			stackLayout.Children.Add (label);
			stackLayout.Children.Add (topMargin);
			stackLayout.Children.Add (separator);
		}
			
		void CreateUitleg(StackLayout stackLayout)
		{
			// Adds the explanation text and, when the record has a drawing, loads it from its Uri
			// into a transparent frame with 20 units of vertical padding.
			var fiche = (FicheViewModel)stackLayout.BindingContext;

			AddSeparator (stackLayout);
			AddSpacer (stackLayout);
			AddContent (fiche.UitlegSimpleFormatting, stackLayout);

			AddSpacer (stackLayout);

			// If the fiche has an image, show it
			if (fiche.Tekening != null) {

				var image = new Image () {
					Source = ImageSource.FromUri(fiche.Tekening.Uri),
					Aspect = Aspect.AspectFit
				};

				var imageFrame = new Frame {
					HasShadow = false,
					BackgroundColor = Color.Transparent,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					Padding = new Thickness(0, 20),
					Content = image
				};

				stackLayout.Children.Add (imageFrame);
				AddSpacer (stackLayout);
			}
		}

		void CreateMateriaal(StackLayout stackLayout)
		{
			var fiche = (FicheViewModel)stackLayout.BindingContext;
			// The whole section, separator and title included, is skipped when the text is empty
			// or only whitespace.
			if (string.IsNullOrWhiteSpace(fiche.Materiaal))
				return;

			AddSeparator (stackLayout);
			AddSpacer (stackLayout);
			AddTitle ("Material", stackLayout);
			AddContent (fiche.Materiaal, stackLayout);
			AddSpacer (stackLayout);
		}

		void CreateLeeftijd(StackLayout stackLayout)
		{
			var fiche = (FicheViewModel)stackLayout.BindingContext;
			// Skipped when there are no entries; otherwise each entry becomes its own line.
			if (fiche.Leeftijd.Count() < 1)
				return;

			AddSeparator (stackLayout);
			AddSpacer (stackLayout);
			AddTitle ("Target audience", stackLayout);
			// Entries are joined with newlines, so two entries give two lines, each starting with
			// a bullet and passed through Capitalize.
			AddContent (string.Join ("\n", fiche.Leeftijd.Select(s => " • " + s.Capitalize())), stackLayout);
			AddSpacer (stackLayout);
		}

		void CreateTerrein(StackLayout stackLayout)
		{
			var fiche = (FicheViewModel)stackLayout.BindingContext;
			if (fiche.Terrein.Count() < 1)
				return;

			AddSeparator (stackLayout);
			AddSpacer (stackLayout);
			AddTitle ("Suitable terrain", stackLayout);
			AddContent (string.Join ("\n",fiche.Terrein.Select(s => " • " + s.Capitalize())), stackLayout);
			AddSpacer (stackLayout);
		}

		void CreateType(StackLayout stackLayout)
		{
			var fiche = (FicheViewModel)stackLayout.BindingContext;
			if (string.IsNullOrWhiteSpace(fiche.Type))
				return;

			AddSeparator (stackLayout);
			AddSpacer (stackLayout);
			AddTitle ("Game type", stackLayout);
			AddContent (fiche.Type.Capitalize(), stackLayout);
			AddSpacer (stackLayout);
		}

		void AddSpacer(StackLayout stackLayout)
		{
			var spacer = new BoxView {
				HeightRequest = 10,
				Color = Color.Transparent,
				BackgroundColor = Color.Transparent
			};
			stackLayout.Children.Add (spacer);
		}

		/// <summary>
		/// Adds a bold section heading and appends a colon, so "Material" is shown as "Material:".
		/// </summary>
		FontLabel AddTitle(String title, StackLayout stackLayout)
		{
			var label = new FontLabel {
				FontFamily = "OpenSans-ExtraBold",
				FontSize = 16,
				LineHeight = 17,
				TextColor = Color.White,
				XAlign = TextAlignment.Start,
				LineBreakMode = LineBreakMode.WordWrap,
				Text = title + ":"
			};

			stackLayout.Children.Add (label);
			return label;
		}

		FontLabel AddContent(String content, StackLayout stackLayout)
		{
			var label = new FontLabel {
				FontFamily = "OpenSans-Semibold",
				FontSize = 14,
				LineHeight = 17,
				TextColor = Color.White,
				XAlign = TextAlignment.Start,
				LineBreakMode = LineBreakMode.WordWrap,
				Text = content
			};
				
			stackLayout.Children.Add (label);
			return label;
		}

		void AddSeparator(StackLayout stackLayout)
		{
			var separator = new Image {
				Source = "dotted_line.png",
				Aspect = Aspect.Fill,
				HeightRequest = 1
			};

			stackLayout.Children.Add (separator);
		}

		/// <summary>
		/// Builds a row of icons: age icons, a separator only when both the age and terrain lists
		/// are non-empty, terrain icons, then a separator and the type icon when a type icon
		/// exists. Entries whose lookup gives null or empty get no image but still count for the
		/// separator checks. Example: one age, no terrain and a type icon give age icon, separator,
		/// type icon.
		/// </summary>
		void CreateIcons(StackLayout stackLayout)
		{
			var iconStack = new StackLayout {
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness (0),
				Spacing = 3,

				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 40
			};

			var leeftijden = ((FicheViewModel)stackLayout.BindingContext).Leeftijd;
			var terreinen = ((FicheViewModel)stackLayout.BindingContext).Terrein;
			var type = ((FicheViewModel)stackLayout.BindingContext).Type;

			var typeImageName = Icons.GetTypeIcon (type);

			foreach (string leeftijd in leeftijden) {

				var leeftijdImageName = Icons.GetLeeftijdIcon (leeftijd);
				if (!string.IsNullOrEmpty (leeftijdImageName)) {
					var image = new Image {
						Source = leeftijdImageName,
						VerticalOptions = LayoutOptions.Center
					};
					iconStack.Children.Add (image);
				}
			}

			// Each separator image is padded on both sides by a 3-unit-wide BoxView.
			if (leeftijden.Count () > 0 && terreinen.Count () > 0) {
				var separatorImage = new Image {
					Source = "separator.png",
					VerticalOptions = LayoutOptions.Center
				};

				iconStack.Children.Add (new BoxView {
					WidthRequest = 3
				});
				iconStack.Children.Add (separatorImage);
				iconStack.Children.Add (new BoxView () {
					WidthRequest = 3
				});
			}

			foreach (string terrein in terreinen) {
				var terreinImageName = Icons.GetTerreinIcon (terrein);
				if (!string.IsNullOrEmpty (terreinImageName)) {
					var image = new Image {
						Source = terreinImageName,
						VerticalOptions = LayoutOptions.Center
					};
					iconStack.Children.Add (image);
				}
			}

			// The second separator needs at least one age or terrain entry before it, and a type
			// icon to follow it.
			if (leeftijden.Count () > 0 || terreinen.Count () > 0) {
				if (!string.IsNullOrEmpty (typeImageName)) {
					var separatorImage = new Image {
						Source = "separator.png",
						VerticalOptions = LayoutOptions.Center
					};

					iconStack.Children.Add (new BoxView () {
						WidthRequest = 3
					});
					iconStack.Children.Add (separatorImage);
					iconStack.Children.Add (new BoxView () {
						WidthRequest = 3
					});
				}
			}

			if (!string.IsNullOrEmpty (typeImageName)) {
				var image = new Image {
					Source = typeImageName,
					VerticalOptions = LayoutOptions.Center
				};
				iconStack.Children.Add (image);
			}

			stackLayout.Children.Add(iconStack);
		}

		/// <summary>
		/// Copies this page's bar colour onto its parent, which must be a NavigationPage for the
		/// cast to succeed, and records a screen view tagged with the view model's name.
		/// </summary>
		protected override void OnAppearing()
		{
			// Base
			base.OnAppearing();
			((NavigationPage)this.Parent).BarBackgroundColor = this.BarBackgroundColor;

			// Analytics
			Helpers.Analytics.SharedManager.TrackScreen("FichePage", new Dictionary<string, string> {
				{ "fiche", ViewModel.Naam }
			});
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Forces a garbage collection every time the page leaves the screen.
			GC.Collect();
		}
	}
}
