/*
 * Renders a FontButton as a native Android button whose text uses a typeface loaded from the app's
 * assets and an optional explicit size. OnElementChanged caches the native control and applies
 * text, font and size once. Later property notifications re-run the same UpdateText step, which
 * writes through that cached view.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Android.Views;
using Android.App;
using Android.Content.Res;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Spelfiches.Controls;
using Spelfiches.Android;

[assembly: ExportRenderer(typeof(Spelfiches.Controls.FontButton), typeof(Spelfiches.Android.FontButtonRenderer))]
namespace Spelfiches.Android
{
	/// <summary>
	/// FontButtonRenderer
	/// </summary>
	public class FontButtonRenderer : ButtonRenderer
	{
		/// <summary>
		/// Native button cached in OnElementChanged; UpdateText writes through it, so it has to be
		/// set before UpdateText first runs.
		/// </summary>
		private global::Android.Widget.Button view;

		public FontButtonRenderer() : base()
		{

		}

		protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
		{
			base.OnElementChanged(e);

			//get native control
			this.view = this.Control;

			var element = (FontButton)this.Element;

			this.UpdateText(element);
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			var element = (FontButton)this.Element;

			// An empty property name means every property may have changed. Changes announced
			// under any other name than "Font" leave the native text, typeface and size as they
			// are.
			if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Font")
			{
				this.UpdateText(element);
			}
		}

		private void UpdateText(FontButton mButton)
		{
			//set text
			var formatted = (FormattedString)this.Element.Text;
			// The plain Text string is converted to a FormattedString and then to Android
			// attributed text, coloured with the element's TextColor.
			this.view.TextFormatted = formatted.ToAttributed(Xamarin.Forms.Font.Default, mButton.TextColor, this.view);

			//set font
			if (mButton.FontFamily != null)
			{
				// The asset file name is the normalised family plus ".ttf", for example "OpenSans"
				// becomes "OpenSans-Regular.ttf".
				this.view.Typeface = Typeface.CreateFromAsset(Xamarin.Forms.Forms.Context.Assets, string.Format("{0}.ttf", GetFontFamily(mButton.FontFamily)));
			}

			//set size
			if (mButton.FontSize > 0)
			{
				// Only a positive FontSize replaces the native size; zero or a negative value
				// keeps whatever size the control already has.
				this.view.TextSize = (float)mButton.FontSize;
			}
		}

		private static string GetFontFamily(string family)
		{
			// A family without a hyphen gets the Regular weight, so "OpenSans" gives
			// "OpenSans-Regular" while "OpenSans-Bold" is returned unchanged.
			if (family != null && family.IndexOf("-") == -1)
				family = family + "-Regular";
			return family;
		}
	}
}
