/*
 * Renders a ScrollableListView as a native Android ListView without dividers. The list's Forms
 * Header sits in a Container added as the list's non-selectable header row.
 * NativeAndroidListViewAdapter supplies the rows, and a new adapter is built whenever the element
 * or its ItemsSource changes. Item taps are mapped back to the ItemsSource entry and passed on to
 * the element.
 */
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Graphics.Drawables;
using Spelfiches.Android;
using Spelfiches.Android.Renderers;
using Spelfiches.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;

using AndroidListView = Android.Widget.ListView;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using Android.Views;

[assembly: ExportRenderer(typeof(ScrollableListView), typeof(ScrollableListViewRenderer))]
namespace Spelfiches.Android.Renderers
{
	/// <summary>
	/// ScrollableListView renderer for android
	/// </summary>
	public class ScrollableListViewRenderer : ViewRenderer<ScrollableListView, AndroidListView>
	{
		/// <summary>
		/// Native header row that hosts the renderer of the element's Header; created once together
		/// with the ListView.
		/// </summary>
		private Container headerView;
		private IVisualElementRenderer headerRenderer;

		/// <summary>
		/// Container
		/// </summary>
		internal class Container : AViewGroup 
		{
			/// <summary>
			/// Renderer of the Forms header currently shown; OnMeasure assumes it has been set.
			/// </summary>
			private IVisualElementRenderer child;

			public Container (Context context) : base (context) {}

			public IVisualElementRenderer Child {
				// Swapping the child detaches the previous renderer's view first, so the container
				// never holds more than one header.
				set {
					if (child != null)
						RemoveView(child.ViewGroup);
					child = value;
					AddView(value.ViewGroup);
				}
			}

			protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
			{
				VisualElement view = child.Element;
				Context context = Forms.Context;

				// The available pixel width is converted to Forms units, and the header is sized
				// for that width with unlimited height.
				int width = (int)context.FromPixels(MeasureSpecFactory.GetSize(widthMeasureSpec));
				SizeRequest size = child.Element.GetSizeRequest(width, double.PositiveInfinity);

				// Laying out the Forms element fixes its Width and Height, which the two specs
				// below are then built from.
				child.Element.Layout (new Rectangle (0, 0, width, size.Request.Height));

				int widthSpec = MeasureSpecFactory.MakeMeasureSpec ((int)context.ToPixels (view.Width), MeasureSpecMode.Exactly);
				int heightSpec = MeasureSpecFactory.MakeMeasureSpec ((int)context.ToPixels (view.Height), MeasureSpecMode.Exactly);
				child.ViewGroup.Measure (widthMeasureSpec, heightMeasureSpec);
				// The container reports the size the Forms layout chose, while its child is
				// measured with the incoming specs.
				SetMeasuredDimension (widthSpec, heightSpec);
			}

			protected override void OnLayout (bool changed, int l, int t,
				int r, int b)
			{
				if (child == null)
					return;
				// Lets the header renderer push the Forms layout down to its native views.
				child.UpdateLayout ();
			}
		}

		internal static class MeasureSpecFactory
		{
			public static int MakeMeasureSpec (int size, MeasureSpecMode mode)
			{
				// Combines a pixel size with a mode, which is correct as long as the size fits in
				// the low 30 bits.
				return size + (int)mode;
			}

			public static int GetSize (int measureSpec)
			{
				// The top two bits of a measure spec hold the mode; clearing them leaves the size,
				// so an Exactly spec for 720 pixels gives 720.
				const int ModeMask = unchecked((int)0xc0000000);
				return (int)( measureSpec & ~ModeMask );
			}
		}

		public ScrollableListViewRenderer() : base()
		{
			
		}

		protected override void OnElementChanged (ElementChangedEventArgs<ScrollableListView> e)
		{
			base.OnElementChanged(e);

			// The native ListView and header container are created only once; later element
			// changes reuse them.
			if (Control == null) {
				var tableView = new AndroidListView (Forms.Context);
				tableView.Divider = null;
				tableView.DividerHeight = 0;

				SetNativeControl (tableView);

				headerView = new Container (Forms.Context);
				// The header is not selectable and occupies position 0, which shifts every item's
				// position by one.
				tableView.AddHeaderView (headerView, null, false); 
			} 

			if (e.OldElement != null) {
				// The handler is detached from the control before it is attached again below, so a
				// reused control fires it once per tap.
				Control.ItemClick -= clicked;
			}

			// Without a new element, as when the page is torn down, there is no header to show.
			if(e.NewElement != null)
			{
				Control.Adapter = new NativeAndroidListViewAdapter(Forms.Context as Activity, e.NewElement);

				Control.ItemClick += clicked;

				UpdateHeader ();
			}
		}

		void clicked(object sender, global::Android.Widget.AdapterView.ItemClickEventArgs e) {
			// Subtracting one skips the header row: tapping the first item reports position 1 and
			// selects ItemsSource element 0.
			Element.NotifyItemSelected (Element.ItemsSource.Cast<object> ().ElementAt (e.Position - 1));
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			if(e.PropertyName == ItemsView<Cell>.ItemsSourceProperty.PropertyName)
			{
				// A new adapter re-snapshots the items, because the adapter keeps a copy instead
				// of watching the source.
				Control.Adapter = new NativeAndroidListViewAdapter (Forms.Context as Activity, Element); 
			}

			if (e.PropertyName == "Header") {
				UpdateHeader ();
			}
		}

		private void UpdateHeader ()
		{
			VisualElement header = Element.Header;
			// A renderer is created for the current Header, and the container replaces any earlier
			// one with it.
			headerRenderer = RendererFactory.GetRenderer(header);
			headerView.Child = headerRenderer;	
		}
	}
}
