/*
 * Replaces the renderer used for every NavigationPage. When the page's bar background colour
 * changes, the renderer repaints its own background in that colour. On Android 5.0 (API 21) and
 * later it also tints the activity's status bar in a darker shade of the same colour, through the
 * shared MainActivity window.
 */
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Support.V7.Widget;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Spelfiches.Android.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using NavigationPageRenderer = Xamarin.Forms.Platform.Android.AppCompat.NavigationPageRenderer;
using Xamarin.Forms.Platform.Android.AppCompat;
using Android.Graphics;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(NavigationPage), typeof(MainNavigationPageRenderer))]

namespace Spelfiches.Android.Renderers
{
    public class MainNavigationPageRenderer : NavigationPageRenderer
    {
        /// <summary>
        /// If the element property (BarBackgroundColorProperty) has changed,
        /// then we change the status bar color as well
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if(Element != null)
            {
                // Only a change of the bar background colour triggers a repaint; other property
                // changes are left to the base renderer.
                if (e.PropertyName == NavigationPage.BarBackgroundColorProperty.PropertyName)
                    ChangeStatusBarColor(Element.BarBackgroundColor);
            }
        }

        private void ChangeStatusBarColor(Xamarin.Forms.Color formsColor)
        {
            // Forms channels run from 0 to 1 and are scaled to 0 to 255 with truncation, so 0.5
            // gives 127.
            this.SetBackgroundColor(Color.Rgb((int)(255 * formsColor.R), (int)(255 * formsColor.G), (int)(255 * formsColor.B)));

            // Status bar colouring exists only from API 21, so older devices get only the bar
            // background.
            if ((int)Build.VERSION.SdkInt >= 21)
            {
                Color androidColor = Color.Rgb((int)(255 * formsColor.R), (int)(255 * formsColor.G), (int)(255 * formsColor.B));

                var window = ((Activity)MainActivity.SharedInstance).Window;
                // Drawing system bar backgrounds must be enabled, and translucent status cleared,
                // for SetStatusBarColor to have a visible effect.
                window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
                window.ClearFlags(WindowManagerFlags.TranslucentStatus);

                float[] hsv = new float[3];
                Color.ColorToHSV(androidColor, hsv);
                // Lowering brightness to 80% darkens the shade, for example RGB 127,127,255
                // becomes about 102,102,204.
                hsv[2] *= .8f; // value component
                androidColor = Color.HSVToColor(hsv);

                window.SetStatusBarColor(androidColor);
            }
        }
    }
}
