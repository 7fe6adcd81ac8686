/*
 * Row cell for a list of game cards that places its parts at fixed positions in an absolute layout
 * 118 units tall. Builders add a dotted separator line, an upper-cased title, a shortened
 * description and a horizontal icon strip, each inset 20 units on both sides of the screen width.
 * UpdateIcons reads age, terrain and type from the FicheViewModel in the binding context and
 * refills the strip made by CreateIcons, so CreateIcons has to run first. The image cache is
 * static and therefore shared by every cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using Spelfiches;
using Spelfiches.ViewModels;
using Spelfiches.Helpers;
using Spelfiches.Controls;

namespace Spelfiches.Views
{
	class FicheCell : ViewCell
	{
        /// <summary>
        /// Registered under the name "Naam" even though its wrapper is Name; the list's item
        /// template binds to it.
        /// </summary>
        public static readonly BindableProperty NameProperty = BindableProperty.Create("Naam", typeof(string), typeof(FicheCell), string.Empty);
		public static readonly BindableProperty UitlegProperty = BindableProperty.Create("Uitleg", typeof(string), typeof(FicheCell), string.Empty);

		const double padding = 20;
		
		static Queue cellQueue = new Queue(10);
		
		/// <summary>
		/// Keyed by image path and shared by all cells; each CreateIcons call replaces its entries
		/// with new Image instances.
		/// </summary>
		static Dictionary<string, Image> imageCache = new Dictionary<string, Image>();
		
		AbsoluteLayout absoluteLayout;
		StackLayout iconStack;

		public FicheCell()
		{
			absoluteLayout = new AbsoluteLayout();
			
			View = absoluteLayout;
			
			// Fixed row height that leaves room for the separator at y 0, the title at 10, the
			// description from 36 to 76 and the icons from 83.
			Height = 118;
		}

		public string Name
		{
			get { return (string)GetValue(NameProperty); }
			set { SetValue(NameProperty, value); }
		}

		public string Uitleg
		{
			get { return (string)GetValue(UitlegProperty); }
			set { SetValue(UitlegProperty, value); }
		}
		
		void CreateTitle()
		{
			var titleLabel = new FontLabel() {
				FontFamily = "OpenSans-Bold",
                FontSize = 15,
				TextColor = Color.White,
                LineBreakMode = LineBreakMode.TailTruncation
			};
			
			titleLabel.SetBinding(Label.TextProperty, new Binding("Naam", converter: new GenericValueConverter(value => {
                return (value as string).ToUpper();
			})));
				
			AbsoluteLayout.SetLayoutBounds(titleLabel, new Rectangle(padding, 10, App.ScreenSize.Width - 40, 20));
			AbsoluteLayout.SetLayoutFlags(titleLabel, AbsoluteLayoutFlags.None);
			
			absoluteLayout.Children.Add(titleLabel);
		}
		
		void CreateUitleg()
		{
			var uitlegLabel = new FontLabel() {
				FontFamily = "OpenSans-Semibold",
				FontSize = 11,
				TextColor = Color.White,
				LineBreakMode = LineBreakMode.WordWrap,
				LineHeight = 13
			};
			
			// The text comes from the item's DescriptionNoFormatting, not from the Uitleg
			// property. It is cut to a character count of 30% of the screen width: at a width of
			// 320 the limit is 96, so a 120-character text shows its first 96 characters plus
			// "...".
			uitlegLabel.SetBinding(Label.TextProperty, new Binding("DescriptionNoFormatting", converter: new GenericValueConverter(value => {
				string shortText = value as string;
				int characters = shortText.Length;
                int limit = (int)(0.3 * App.ScreenSize.Width);
                if (characters <= limit)
                    return shortText;
                return shortText.Substring(0, limit) + "...";
			})));
			
			AbsoluteLayout.SetLayoutBounds(uitlegLabel, new Rectangle(padding, 36, App.ScreenSize.Width - 40, 40));
			AbsoluteLayout.SetLayoutFlags(uitlegLabel, AbsoluteLayoutFlags.None);
			
			absoluteLayout.Children.Add(uitlegLabel);
		}
		
		void CreateSeparator()
		{
			var separator = new Image() { Source = "dotted_line.png", Aspect = Aspect.Fill };
			var sepFrame = new Frame { 
				HasShadow = false, 
				BackgroundColor = Color.Transparent,
				Content = separator,
				HorizontalOptions = LayoutOptions.Fill,
				Padding = new Xamarin.Forms.Thickness(0)
			};
			
			AbsoluteLayout.SetLayoutBounds(sepFrame, new Rectangle(padding, 0, App.ScreenSize.Width - 40, 1));
			AbsoluteLayout.SetLayoutFlags(sepFrame, AbsoluteLayoutFlags.None);
			
			absoluteLayout.Children.Add(sepFrame);
		}
		
		void CreateIcons()
		{
			iconStack = new StackLayout() { Orientation = StackOrientation.Horizontal, Padding = new Thickness(0), Spacing = 3 };
			
			// Build cache of images
			foreach (var icon in Icons.GetAllIcons())
			{
				imageCache[icon] = new Image() { Source = icon };
			}
			
			// Add separator to cache
			imageCache["separator.png"] = new Image() { Source = "separator.png" };
			
			// Only the position is fixed; AutoSize lets the strip take the width and height of the
			// icons it holds.
			AbsoluteLayout.SetLayoutBounds(iconStack, new Rectangle(padding, 83, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
			AbsoluteLayout.SetLayoutFlags(iconStack, AbsoluteLayoutFlags.None);
			
			absoluteLayout.Children.Add(iconStack);
		}
		
		void UpdateIcons()
		{
			var leeftijd = (BindingContext as FicheViewModel).Leeftijd;
			var terrein = (BindingContext as FicheViewModel).Terrein;
			var type = (BindingContext as FicheViewModel).Type;
			
			// Add type
			var typeIcon = Icons.GetTypeIcon(type);
			
			// Clearing first keeps repeated calls from appending a second set of icons.
			iconStack.Children.Clear();
			
			// Add leeftijd
			foreach (var l in leeftijd)
			{
				var leeftijdIcon = Icons.GetLeeftijdIcon(l);
				if (!String.IsNullOrEmpty(leeftijdIcon))
				{
					var leeftijdImage = new Image() { Source = leeftijdIcon };
					iconStack.Children.Add(leeftijdImage);
				}
			}
			
			// Add separator
			if (leeftijd.Count() > 0 && terrein.Count() > 0)
			{
				var image = new Image() { Source = "separator.png" };
				iconStack.Children.Add(image);
			}
			
			// Add terrein
			foreach (var t in terrein)
			{
				var terreinIcon = Icons.GetTerreinIcon(t);
				if (!String.IsNullOrEmpty(terreinIcon))
				{
					var terreinImage = new Image() { Source = terreinIcon };
					iconStack.Children.Add(terreinImage);
				}
			}
			
			// Add separator
			if (leeftijd.Count() > 0 || terrein.Count() > 0)
			{
				if (!String.IsNullOrEmpty(typeIcon))
				{
					var image = new Image() { Source = "separator.png" };
					iconStack.Children.Add(image);
				}
			}
			
			if (!String.IsNullOrEmpty(typeIcon))
			{
				var typeImage = new Image() { Source = typeIcon };
				iconStack.Children.Add(typeImage);
			}
		}
	}
}
