using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Spelfiches.Controls;
using Spelfiches.Android.Renderers;

[assembly: ExportRenderer(typeof(NavigatableScrollView), typeof(NavigatableScrollViewRenderer))]
namespace Spelfiches.Android.Renderers
{
    /// <summary>
    /// Tells the NavigatableScrollView when the sheet is pulled past its bottom or top edge, towards
    /// a page that exists.
    /// </summary>
    public class NavigatableScrollViewRenderer : ScrollViewRenderer
    {
        #region Constructors

        public NavigatableScrollViewRenderer () : base () { }

        #endregion

        #region Methods

        /// <summary>
        /// A scroll that would go past an edge arrives clamped to that edge: the top at 0, the
        /// bottom past it.
        /// </summary>
        protected override void OnOverScrolled (int scrollX, int scrollY, bool clampedX, bool clampedY)
        {
            base.OnOverScrolled (scrollX, scrollY, clampedX, clampedY);

            var view = this.Element as NavigatableScrollView;

            if (view != null && clampedY) {
                if (scrollY > 0 && view.HasNextPage) {
                    view.DidPullAtBottom ();
                } else if (scrollY == 0 && view.HasPreviousPage) {
                    view.DidPullAtTop ();
                }
            }
        }

        #endregion
    }
}
