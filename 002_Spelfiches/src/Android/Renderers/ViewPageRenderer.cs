/*
 * Each time a ViewPage's native view is attached to a window, the background of its parent Android
 * view group is cleared so whatever lies behind it shows through. Any failure is written to the
 * console and otherwise ignored.
 */
using System;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Spelfiches;
using Android.Graphics.Drawables;
using Spelfiches.Android.Renderers;

[assembly: ExportRenderer(typeof(Spelfiches.Views.ViewPage), typeof(ViewPageRenderer))]
namespace Spelfiches.Android.Renderers
{
    public class ViewPageRenderer : PageRenderer
    {
        #region Constructors

        public ViewPageRenderer ()
        {
        }

        #endregion

        #region Methods

        protected override void OnAttachedToWindow ()
        {
            base.OnAttachedToWindow ();

            try {
                // Attempt to change the Windows background to null. Just do it silently -- doesn't matter if we fail.
                if (ViewGroup.Parent != null) {
                    // If the parent is not a ViewGroup, the as cast gives null and the next line
                    // throws; the catch below logs that case.
                    var parent = ViewGroup.Parent as global::Android.Views.ViewGroup;
                    parent.Background = null;
                }
            } catch (Exception ex) {
                Console.WriteLine ("Could not set background to null: {0}", ex);
            }
        }

        #endregion
    }
}
