/*
 * Supplies the rows of a native Android ListView from a snapshot of FicheViewModel items taken
 * from a ScrollableListView's ItemsSource. GetView inflates the NativeCell layout, or reuses a
 * recycled one. It then fills the name, description and like count and shows or hides a row of
 * icons for age group, terrain, game type and favourite state. Item ids are simply positions, and
 * the list only changes when a new adapter is built or Items is assigned.
 */
using System.Linq;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using Spelfiches.Controls;
using Spelfiches.ViewModels;
using Android.App;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;
using Android.Graphics.Drawables;
using System;

namespace Spelfiches.Android
{
	/// <summary>
	/// Native android list view adapter
	/// </summary>
	public class NativeAndroidListViewAdapter : BaseAdapter<FicheViewModel>
	{
		/// <summary>
		/// Activity whose LayoutInflater creates new row views.
		/// </summary>
		readonly Activity context;

		/// <summary>
		/// Items are copied from ItemsSource at construction and each must be a FicheViewModel, or
		/// the cast throws. A list whose ItemsSource is not bound yet starts empty.
		/// </summary>
		private IList<FicheViewModel> tableItems = new List<FicheViewModel>(); 
		/// <summary>
		/// Any null ItemsSource is treated as an empty sequence, so such a list shows no rows
		/// instead of failing.
		/// </summary>
		public NativeAndroidListViewAdapter (Activity context, ScrollableListView view)
		{
			this.context = context;
			tableItems = new List<FicheViewModel>();
			foreach (var item in view.ItemsSource ?? new object[0]) {
				tableItems.Add ((FicheViewModel)item);
			}
		}

		public IEnumerable<FicheViewModel> Items {
			// Replaces the rows with a copy of the given sequence.
			set { tableItems = value.ToList ();}
		}

		public override FicheViewModel this[int position] {  get { return tableItems [position]; }}

		/// <summary>
		/// Ids are positions, so an id identifies a row only until the list contents change.
		/// </summary>
		public override long GetItemId (int position) { return position;}
		
		public override int Count { get { return tableItems.Count; }}

		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			var item = tableItems [position];
			var view = convertView;
			// Typefaces are set only on freshly inflated rows; a recycled convertView already
			// carries them from when it was created.
			if (view == null) { // no view to re-use, create new	
				view = context.LayoutInflater.Inflate (Resource.Layout.NativeCell, null);
				view.FindViewById<TextView> (Resource.Id.Text1).SetTypeface (Typeface.CreateFromAsset (global::Android.App.Application.Context.Assets, "OpenSans-Bold.ttf"), TypefaceStyle.Normal);
				view.FindViewById<TextView> (Resource.Id.Text2).SetTypeface (Typeface.CreateFromAsset (global::Android.App.Application.Context.Assets, "OpenSans-Semibold.ttf"), TypefaceStyle.Normal);
				view.FindViewById<TextView> (Resource.Id.Likes).SetTypeface (Typeface.CreateFromAsset (global::Android.App.Application.Context.Assets, "OpenSans-Bold.ttf"), TypefaceStyle.Normal);
			}
			view.FindViewById<TextView> (Resource.Id.Text1).Text = item.Naam.ToUpper();
			view.FindViewById<TextView> (Resource.Id.Text2).Text = item.UitlegNoFormatting;
			view.FindViewById<TextView> (Resource.Id.Likes).Text = item.Likes.ToString();
            // Every icon is set on each call, hidden as well as shown, because a recycled row
            // still holds the visibility left by the item it showed before.
            view.FindViewById<ImageView>(Resource.Id.ImageLvlPreSchool).Visibility = ViewStateFor(item.Leeftijd.Contains("3-5 infants"));
            view.FindViewById<ImageView>(Resource.Id.ImageLvlPrimarySchool).Visibility = ViewStateFor(item.Leeftijd.Contains("6-11 primary school"));
			view.FindViewById<ImageView>(Resource.Id.ImageLvlHighSchool).Visibility = ViewStateFor(item.Leeftijd.Contains("12-15 teenagers"));
			// The terrain group icon appears only when the item has both an age group and a
			// terrain entry.
			view.FindViewById<ImageView>(Resource.Id.ImageGround).Visibility = ViewStateFor(item.Leeftijd.Count() > 0 && item.Terrein.Count() > 0);
            view.FindViewById<ImageView>(Resource.Id.ImageGroundInside).Visibility = ViewStateFor(item.Terrein.Contains("inside"));
            view.FindViewById<ImageView>(Resource.Id.ImageGroundSportshall).Visibility = ViewStateFor(item.Terrein.Contains("sports hall"));
            view.FindViewById<ImageView>(Resource.Id.ImageGroundPaved).Visibility = ViewStateFor(item.Terrein.Contains("paved area"));
            view.FindViewById<ImageView>(Resource.Id.ImageGroundLawn).Visibility = ViewStateFor(item.Terrein.Contains("lawn"));
            view.FindViewById<ImageView>(Resource.Id.ImageGroundFors).Visibility = ViewStateFor(item.Terrein.Contains("forest"));
            view.FindViewById<ImageView>(Resource.Id.ImageGroundSandpit).Visibility = ViewStateFor(item.Terrein.Contains("sandpit"));
            // The type group icon appears only when the item has terrain entries and a non-empty
            // Type string.
            view.FindViewById<ImageView>(Resource.Id.ImageType).Visibility = ViewStateFor(item.Terrein.Count() > 0 && !string.IsNullOrEmpty(item.Type));
			// Type is a string, so these checks are substring matches on it.
			view.FindViewById<ImageView>(Resource.Id.ImageGroupSetupRunning).Visibility = ViewStateFor(item.Type.Contains("animating"));
			view.FindViewById<ImageView>(Resource.Id.ImageGroupSetupQuiet).Visibility = ViewStateFor(item.Type.Contains("quiet"));
			view.FindViewById<ImageView>(Resource.Id.ImageGroupSetupTask).Visibility = ViewStateFor(item.Type.Contains("task"));
			view.FindViewById<ImageView>(Resource.Id.ImageGroupSetupIntro).Visibility = ViewStateFor(item.Type.Contains("introduction"));
            // Exactly one of the two favourite icons is visible for any item.
            view.FindViewById<ImageView>(Resource.Id.ImageFavourite).Visibility = ViewStateFor(item.Liked);
            view.FindViewById<ImageView>(Resource.Id.ImageNotFavourite).Visibility = ViewStateFor(!item.Liked);
            return view;
		}

        /// <summary>
        /// The view state that shows a view when <paramref name="visibility"/> is true and hides it
        /// otherwise.
        /// </summary>
        private ViewStates ViewStateFor(bool visibility)
        {
            // Gone rather than Invisible, so hidden icons take no space in the row.
            if (visibility) return ViewStates.Visible; else return ViewStates.Gone;
        }
	}
}
