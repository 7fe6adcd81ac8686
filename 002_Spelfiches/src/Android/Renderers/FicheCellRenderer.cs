/*
 * Turns a FicheCell into a native row by inflating the NativeCell layout and filling its two text
 * views with the cell's Name and Uitleg. Every call inflates a new view and writes a console line.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Widget;
using Spelfiches.Android;
using Spelfiches.Android.Renderers;

[assembly: ExportRenderer (typeof(Spelfiches.Views.FicheCell), typeof(FicheCellRenderer))]
namespace Spelfiches.Android.Renderers
{
	public class FicheCellRenderer : ViewCellRenderer
	{
		public FicheCellRenderer ()
		{

		}		
	
		protected override global::Android.Views.View GetCellCore (Cell item, global::Android.Views.View convertView, global::Android.Views.ViewGroup parent, global::Android.Content.Context context)
		{
			var formsCell = (Spelfiches.Views.FicheCell)item;

			// Inflation goes through the context's LayoutInflater, so the context passed in has to
			// be an Activity or the cast throws.
			var nativeCell = ((global::Android.App.Activity)context).LayoutInflater.Inflate (Resource.Layout.NativeCell, null);

			nativeCell.FindViewById<TextView> (Resource.Id.Text1).Text = formsCell.Name;
			nativeCell.FindViewById<TextView>(Resource.Id.Text2).Text =  formsCell.Uitleg;
				
			Console.WriteLine ("create new cell");
			return nativeCell;
		}
	}
}
