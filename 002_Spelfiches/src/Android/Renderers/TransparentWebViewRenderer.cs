/*
 * Registered for every WebView, this renderer makes the native Android control's background
 * transparent and switches it to a software rendering layer. Both settings are applied only while
 * an element is attached, so a detach, where Element is null, leaves the control alone.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Content;
using Android.Graphics;

using Spelfiches.Helpers;
using Spelfiches.Android.Renderers;

[assembly: ExportRenderer(typeof(WebView), typeof(TransparentWebViewRenderer))]
namespace Spelfiches.Android.Renderers
{
    public class TransparentWebViewRenderer : WebViewRenderer
    {
        #region Constructors

        public TransparentWebViewRenderer () { }

        #endregion

        #region Variables

        private WebView webview;

        #endregion

        #region Methods

        protected override void OnElementChanged (ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged (e);

            this.webview = this.Element;

            if (this.webview != null) {
                // Control is the native web view created by the base call above, so this must run
                // after base.OnElementChanged.
                this.Control.SetBackgroundColor (Xamarin.Forms.Color.Transparent.ToAndroid ());
                this.Control.SetLayerType (global::Android.Views.LayerType.Software, null);
            }
        }

        #endregion
    }
}
