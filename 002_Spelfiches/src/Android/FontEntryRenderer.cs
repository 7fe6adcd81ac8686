/*
 * Renders a FontEntry as a native Android EditText with a transparent background, an asset
 * typeface, a placeholder with its own colour, horizontal alignment and an optional rounded white
 * border. OnElementChanged caches the control and applies password mode, text and alignment.
 * Property notifications then re-apply text for "Font" and alignment for "XAlign", or both when
 * the name is empty. OnDraw adds the border on top of the normal drawing whenever HasBorder is
 * set.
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

[assembly: ExportRenderer(typeof(Spelfiches.Controls.FontEntry), typeof(Spelfiches.Android.FontEntryRenderer))]
namespace Spelfiches.Android
{
	/// <summary>
	/// FontEntryRenderer
	/// </summary>
	public class FontEntryRenderer : EntryRenderer
	{
		/// <summary>
		/// Cached native editor; UpdateText writes through it and depends on OnElementChanged
		/// having set it first.
		/// </summary>
		private EditText view;
		/// <summary>
		/// One Paint reused for every border draw; its colour, width and style are reset on each
		/// draw.
		/// </summary>
		private Paint p = new Paint();

		public FontEntryRenderer() : base()
		{
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
		{
			base.OnElementChanged(e);

			//get native control
			this.view = this.Control;
			// The transparent background removes the default Android underline, so only the
			// optional border drawn in OnDraw frames the field.
			this.view.SetBackgroundColor(global::Android.Graphics.Color.Transparent);

			var element = (FontEntry)this.Element;

			// Password input is only set up here, when the element is first attached; a later
			// change to IsPassword is not picked up by the property handler.
			if (element.IsPassword)
			{
				this.Control.InputType = global::Android.Text.InputTypes.ClassText | global::Android.Text.InputTypes.TextVariationPassword;
			}

			this.UpdateText(element);
			this.UpdateTextAlignment(element);
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			var element = (FontEntry)this.Element;

			if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Font")
			{
				this.UpdateText(element);
			}
			if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "XAlign")
			{
				this.UpdateTextAlignment(element);
			}
		}

		private void UpdateText(FontEntry mEntry)
		{
			//set text
			var formatted = (FormattedString)this.Element.Text;
			this.view.TextFormatted = formatted.ToAttributed(Xamarin.Forms.Font.Default, mEntry.TextColor, this.view);

			//set font
			if (mEntry.FontFamily != null)
			{
				this.view.Typeface = Typeface.CreateFromAsset(Xamarin.Forms.Forms.Context.Assets, string.Format("{0}.ttf", GetFontFamily(mEntry.FontFamily)));
			}

			//set size
			if (mEntry.FontSize > 0)
			{
				this.view.TextSize = (float)mEntry.FontSize;
			}

			// An empty or null placeholder leaves any existing hint in place, but the hint colour
			// below is applied every time.
			if (!string.IsNullOrEmpty(mEntry.Placeholder))
				this.Control.Hint = mEntry.Placeholder;
			
			this.Control.SetHintTextColor(mEntry.PlaceholderColor.ToAndroid());
		}

		private void UpdateTextAlignment(FontEntry mEntry)
		{
			switch (mEntry.XAlign)
			{
				case Xamarin.Forms.TextAlignment.Center:
					// Center centres the text both horizontally and vertically; the other two
					// cases pin it to one side and centre it vertically only.
					this.Control.Gravity = GravityFlags.Center;
					break;
				case Xamarin.Forms.TextAlignment.Start:
					this.Control.Gravity = GravityFlags.Start | GravityFlags.CenterVertical;
					break;
				case Xamarin.Forms.TextAlignment.End:
					this.Control.Gravity = GravityFlags.End | GravityFlags.CenterVertical;
					break;
			}
		}

		protected override void OnDraw(global::Android.Graphics.Canvas canvas)
		{
			base.OnDraw(canvas);

			//draw border
			if (((FontEntry)Element).HasBorder)
			{
				// Stroke width and corner radius are given in density-independent units; on a
				// screen with density 2 the border is 3 pixels wide with 6-pixel corner radii.
				float density = global::Android.App.Application.Context.Resources.DisplayMetrics.Density;
				p.Color = global::Android.Graphics.Color.White;
				p.StrokeWidth = 1.5f * density;
				p.SetStyle(Paint.Style.Stroke);
				// The rectangle covers the renderer's whole bounds, so half of the stroke falls
				// outside the view and is clipped.
				var rect = new Rect(0, 0, Width, Height);
				var rectf = new RectF(rect);
				canvas.DrawRoundRect(rectf, 3 * density, 3 * density, p);
			}
		}
			
		private static string GetFontFamily(string family)
		{
			// Appends "-Regular" when no weight is present, for example "OpenSans" becomes
			// "OpenSans-Regular", and the caller adds ".ttf".
			if (family != null && family.IndexOf("-") == -1)
				family = family + "-Regular";
			return family;
		}
	}
}
