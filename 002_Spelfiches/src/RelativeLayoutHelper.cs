using Xamarin.Forms;

namespace Spelfiches
{
    public static class RelativeLayoutHelper
    {
        /// <summary>
        /// Adds a view to the relativeLayout and positions it.
        /// 
        /// The toParentPct positions the view in the middle of the layout.
        /// 
        /// The toSelfPct centers the view at its' center.
        /// 
        /// The offsetX and offsetY positions the object at the specified offset.
        /// 
        /// For example:  if you wanted to place view in the middle of the layout,
        /// then AddCentered(layout, view) or AddCentered(layout, view, 0.5, 0.5, 0.5, 0.5, 0, 0)  are equivalent.
        /// 
        /// If the center of the view should be placed at the middle of width, but at 40% height,
        /// then AddCentered(layout, view, 0.5, 0.4) or AddCentered(layout, view, 0.5, 0.4, 0.5, 0.5,0,0) are equivalent.
        /// 
        /// If the bottom of the view should be placed at the middle of width, but at 40% height,
        /// then AddCentered(layout, view, 0.5, 0.4, 0.5, 1, 0, 0) would work.
        /// 
        /// If you want to place view 10 pixels from the right, and 30 pixels from the bottom, then,
        /// AddCentered(layout, view, 1, 1, 1, 1, -10, -30) would position it.
        /// 
        /// It also handles width / height changes after construction by forcing layout of the parent.
        /// </summary>
        /// <param name="layout">The RelativeLayout to add the view to</param>
        /// <param name="view">The view to display in the RelativeLayout</param>
        /// <param name="toParentPctX">Percentage toward the right side of the layout</param>
        /// <param name="toParentPctY">Percentage + toward the bottom of the layout</param>
        /// <param name="toSelfPctX">Percentage of the view that would be centered</param>
        /// <param name="toSelfPctY">Percentage of the view that would be centered</param>
        /// <param name="offsetX">Offset of the view - positive is to the right</param>
        /// <param name="offsetY">Offset of the view - positive is towards the bottom</param>
        public static void AddCentered(RelativeLayout layout, View view, double toParentPctX = 0.5, double toParentPctY = 0.5, double toSelfPctX = 0.5, double toSelfPctY = 0.5, double offsetX = 0, double offsetY = 0)
		{
			// Left edge = parent.Width * toParentPctX - view.Width * toSelfPctX + offsetX. For
			// example, a 400-wide parent and a 100-wide view with the defaults give 200 - 50 =
			// 150, which centres the view.
			Constraint horizontalCenterView = Constraint.RelativeToParent(
                parent => parent.Width * toParentPctX  - view.Width * toSelfPctX + offsetX);
			
			// The same for the top edge. With a 600-high parent, a 40-high view, toParentPctY 0.4
			// and toSelfPctY 1: 240 - 40 = 200, so the bottom sits at 240.
			Constraint verticalCenterView = Constraint.RelativeToParent(
                parent => parent.Height * toParentPctY - view.Height * toSelfPctY + offsetY);
			// Null width and height constraints leave the view at its own size.
			layout.Children.Add(view, horizontalCenterView, verticalCenterView, null, null);
			// The constraints read view.Width and view.Height, which change once the view is
			// measured, so the parent must lay out again when they do.
			UpdateConstraintsBasedOnWidth(layout, view);
		}

        /// <summary>
        /// Adds a view into the RelativeLayout at the specified location
        /// 
        /// toParentPctX - percentage of the parent's width to place this view at
        /// toParentPctY - percentage of the parent's height to place this view at
        /// offsetX - additional pixels offset from the x dimension
        /// offsetY - additional pixels offset from the y dimension
        /// 
        /// When the parents size changes, this view will be laid out again to adjust for the proper location
        /// </summary>
        /// <param name="layout">The RelativeLayout to add the view to</param>
        /// <param name="view">The view to display in the RelativeLayout</param>
        /// <param name="toParentPctX">Percentage toward the right side of the layout</param>
        /// <param name="toParentPctY">Percentage toward the bottom of the layout</param>
        /// <param name="offsetX">Offset of the view - positive is to the right</param>
        /// <param name="offsetY">Offset of the view - positive is towards the bottom</param>
        public static void Add(RelativeLayout layout, View view, double toParentPctX = 0.5, double toParentPctY = 0.5, double offsetX = 0, double offsetY = 0)
        {
            // The view's top-left corner is placed at the fraction. The view's size is never read
            // here, so no relayout hook is needed.
            Constraint horizontalView = Constraint.RelativeToParent(
                parent => parent.Width * toParentPctX + offsetX);
            
            Constraint verticalView = Constraint.RelativeToParent(
                parent => parent.Height * toParentPctY + offsetY);
            layout.Children.Add(view, horizontalView, verticalView, null, null);
        }

		/// <summary>
		/// Since during construction, the relativelayout either doesn't know how things are
		/// sized, or its size changes after the initial layout, this method updates the children
		/// by forcing relayouting.
		/// </summary>
		/// <param name="layout">The RelativeLayout in question</param>
		/// <param name="view">The View to observe changes in width and height on, as the parent must be invalidated and layed out again</param>
		public static void UpdateConstraintsBasedOnWidth(RelativeLayout layout, View view)
		{
			view.PropertyChanged += (sender, e) =>
			{
				// Property names are compared as strings. A change to either width or height
				// forces the layout to lay out again.
				if (e.PropertyName == "Width")
				{
					layout.ForceLayout();
				} 
				else if (e.PropertyName == "Height")
				{
					layout.ForceLayout();
                }
			};
		}

        /// <summary>
        /// Lays out the child to be anchored in the center of the RelativeLayout.
        /// 
        /// This method ensures that no matter what the height of the items contained is,
        /// the items will still lay out symmetrically.
        /// </summary>
        /// <param name="layout">The Layout</param>
        /// <param name="view">The View being added</param>
        /// <param name="toParentPctX">The amount from the left of the parent in terms of 0.0 - 1.0 percentage of screen width</param>
        /// <param name="toParentPctY">The amount from the top of the parent in terms of 0.0 - 1.0 percentage of screen height</param>
        /// <param name="toParentPctWidth">The amount of horizontal space the child should occupy</param>
        /// <param name="offset">The amount of offset you wish to apply to the positioning logic.  Useful for positioning views while scrolling.</param>
        public static void AddWithOffsetAndConstantHeight(
            RelativeLayout layout,
            View view,
            double toParentPctX = 0.5,
            double toParentPctY = 0.5,
            double height = 45,
            double offset = 0.0,
            double toParentPctWidth = 0.8)
        {
            // X is the view's left edge at toParentPctX of the parent width, not its centre. To
            // centre a view of width fraction w, pass (1 - w) / 2, for example 0.1 for the default
            // 0.8. The offset applies to Y only, and the height stays constant.
            layout.Children.Add (view, 
                Constraint.RelativeToParent (parent => (parent.Width * toParentPctX)),
                Constraint.RelativeToParent (parent => parent.Height * toParentPctY + offset),
                Constraint.RelativeToParent (parent => parent.Width * toParentPctWidth),
                Constraint.Constant (height));
        }
    }
}
