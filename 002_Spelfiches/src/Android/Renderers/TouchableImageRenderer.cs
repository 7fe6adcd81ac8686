/*
 * Turns raw Android touches on a TouchableImage into begin, end and click callbacks on that
 * element. OnElementChanged hooks OnTouchEvent to the native Touch event. A down stores the view's
 * frame, each move compares the finger with that frame, and an up decides whether a click
 * happened. The two flags keep begin and end from being reported twice in a row.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Graphics;
using Android.Views;

using Spelfiches.Controls;
using Spelfiches.Android.Renderers;

[assembly: ExportRenderer(typeof(TouchableImage), typeof(TouchableImageRenderer))]
namespace Spelfiches.Android.Renderers
{
    public class TouchableImageRenderer : ImageRenderer
    {
        #region Variables

        /// <summary>
        /// Frame of the view in its parent's coordinates, captured at the last down; it is null
        /// until the first down arrives.
        /// </summary>
        private Rect rect;

        private bool _didStart;
        private bool _didEnd;

        TouchableImage view;

        #endregion

        #region Constructors

        public TouchableImageRenderer () : base() { }

        #endregion

        #region Methods

        protected override void OnElementChanged (ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged (e);

            // The direct cast throws if the element is not a TouchableImage; the assembly
            // attribute registers this renderer only for that type.
            this.view = (TouchableImage) this.Element;

            // The handler is taken off first, so a renderer given a new element keeps one.
            this.Touch -= OnTouchEvent;
            if (this.view != null) {
                this.Touch += OnTouchEvent;
            }
        }

        private void OnTouchEvent (object sender, TouchEventArgs args)
        {
            // Perform a down or up. Down sets a Rect (current framing),
            // up checks if it has moved from initial spot
            if (args.Event.Action == MotionEventActions.Down) {
                this.rect = new Rect (this.Left, this.Top, this.Right, this.Bottom);
                this._didEnd = false;
                this._didStart = true;
                this.view.DidBeganTouch (sender, args);
            }
            if (args.Event.Action == MotionEventActions.Up) {
                // only set if its not set in MotionEventActions.Move
                if (!this._didEnd) {
                    this._didEnd = true;
                    this._didStart = true;
                    this.view.DidEndTouch (sender, args);
                }
                if (this.rect != null) {
                    // GetX and GetY are relative to the view, so adding Left and Top puts the
                    // point in the same parent coordinates as rect. A release inside the frame
                    // counts as a click even if the finger left it and came back.
                    if (this.rect.Contains (this.Left + (int)args.Event.GetX (), this.Top + (int)args.Event.GetY ())) {
                        this.view.DidClick (sender, args);
                    }
                }
                return;
            }

            if (args.Event.Action == MotionEventActions.Move) {
                // user moved outside bounding box
                if (this.rect != null && !this.rect.Contains (this.Left + (int)args.Event.GetX (), this.Top + (int)args.Event.GetY ())) {
                    if (!this._didEnd) {
                        this._didEnd = true;
                        this._didStart = false;
                        this.view.DidEndTouch (sender, args);
                    }
                } else {
                    // Coming back inside the frame after an end reports a fresh begin.
                    if (!this._didStart) {

                        this._didEnd = false;
                        this._didStart = true;
                        this.view.DidBeganTouch (sender, args);
                    }
                }
            }
        }

        #endregion
    }
}
