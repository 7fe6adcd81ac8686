/*
 * Implements IAnalytics on Android by sending screen views and events to Google Analytics through
 * one Tracker. The tracker is created when the service is constructed and is reused for every hit.
 */
using System.Collections.Generic;
using Android.App;
using Android.Gms.Analytics;
using Spelfiches.Helpers;
using Spelfiches.Interfaces;
using Xamarin.Forms;
using Spelfiches.Android.Services;
using Android.Util;
using Spelfiches.Android;

[assembly: Dependency (typeof (Analytics))]
namespace Spelfiches.Android.Services
{
	/// <summary>
	/// Analytics event service for android
	/// </summary>
	public class Analytics : IAnalytics
	{
		public Tracker Tracker;

		public static readonly string TrackingId = "UA-XXXXXXXX-X";

		public Analytics()
		{
			Tracker = GoogleAnalytics.GetInstance (Xamarin.Forms.Forms.Context).NewTracker (TrackingId);
		}

		public void TrackScreen(string screenName, IDictionary<string, string> context)
		{
			Tracker.SetScreenName (screenName);
			var screenViewBuilder = new global::Android.Gms.Analytics.HitBuilders.ScreenViewBuilder ();
			if (context != null) {
				int i = 1;
				foreach (KeyValuePair<string, string> entry in context) {
					// Custom dimensions are numbered from 1 in the order the dictionary enumerates
					// its entries; the keys themselves are not sent.
					screenViewBuilder.SetCustomDimension (i, entry.Value);
					i++;
				}
			}

			Tracker.Send(screenViewBuilder.Build());
		}

		public void TrackEvent(string category, string action, string label = null, int? value = null)
		{
			// Label and value are added only when supplied, so a bare event carries just category
			// and action.
			var builder = new global::Android.Gms.Analytics.HitBuilders.EventBuilder ().SetCategory (category).SetAction (action);
			if (label != null)
				builder.SetLabel (label);
			if (value != null)
				builder.SetValue ((long)value);
			Tracker.Send (builder.Build ());
		}
	}
}
