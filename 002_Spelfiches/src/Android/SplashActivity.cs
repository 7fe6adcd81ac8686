/*
 * Launch activity that shows the splash theme and initialises Insights if it is not already set
 * up. After about a second it starts MainActivity with a fade and finishes itself; NoHistory keeps
 * it off the back stack.
 */
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Analytics;
using Android.OS;

namespace Spelfiches.Android
{
	[Activity (Label = "Games App", MainLauncher = true, NoHistory = true, Theme="@style/Theme.Splash", ConfigurationChanges=ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
	public class SplashActivity : Activity
	{   
		public SplashActivity ()
		{
		}

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);

			if (!Xamarin.Insights.IsInitialized) {
				Xamarin.Insights.Initialize ("YOUR_INSIGHTS_API_KEY", Application.Context, false);
			}

			// The pause keeps the splash theme on screen for one second before the main activity
			// starts.
			Thread.Sleep (1000);
			StartActivity (new Intent (this, typeof(MainActivity)).AddFlags (ActivityFlags.NoAnimation));
			// Called right after StartActivity so the fade animations replace the transition that
			// NoAnimation suppressed.
			OverridePendingTransition (Resource.Animation.activityfadein, Resource.Animation.activityfadeout);
			Finish ();
		}
	}
}
