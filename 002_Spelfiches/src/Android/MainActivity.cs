/*
 * The app's Android activity: it starts Xamarin.Forms, loads App, and passes device shakes on to
 * it. OnCreate stores the activity in a static field and records the version string and screen
 * size on App. It then creates the sensor manager and shake detector, which OnResume and OnPause
 * rely on. OnResume starts usage tracking and shake detection, and OnPause stops both. HearShake
 * forwards at most one shake per second to App.UserDidShake.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using SpelFiches.Android.Services;
using Application = Android.App.Application;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using HockeyApp;
using Android.Content;

namespace Spelfiches.Android
{
    /// <summary>
    /// Orientation and screen-size changes are handled by the activity itself instead of recreating
    /// it.
    /// </summary>
    [Activity(Label = "Games App", ConfigurationChanges =global::Android.Content.PM.ConfigChanges.Orientation | global::Android.Content.PM.ConfigChanges.ScreenSize, Icon = "@drawable/actionbar_icon", Theme = "@style/Theme.Spelfiches", ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : FormsAppCompatActivity, ShakeDetector.IListener
    {
        ShakeDetector shakeDetector;
        public static MainActivity SharedInstance;
        /// <summary>
        /// Time of the last forwarded shake; null until the first one.
        /// </summary>
        DateTime? lastShake;

        global::Android.Hardware.SensorManager sensorManager;

        protected override void OnCreate(Bundle bundle)
        {
            ToolbarResource = Resource.Layout.Toolbar;

            SharedInstance = this;
            base.OnCreate(bundle);

            RegisterVersionNumber();
            RegisterScreenSize();

            Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());

            sensorManager = (global::Android.Hardware.SensorManager)GetSystemService(global::Android.Content.Context.SensorService);
            shakeDetector = new ShakeDetector(this);
        }

        public void HearShake()
        {
            // Only forwarded shakes update lastShake, so shakes at 0, 400 and 1200 ms forward the
            // first and third, since 1200 − 0 exceeds 1000.
            if (lastShake == null || DateTime.Now - lastShake.Value > TimeSpan.FromMilliseconds(1000)) //limits the overload of the event, since it fires severl times per given shake
            {
                lastShake = DateTime.Now;
                ((App)Xamarin.Forms.Application.Current).UserDidShake();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();

            Tracking.StartUsage(this);

            shakeDetector.Start(sensorManager);
        }

        protected override void OnPause()
        {
            Tracking.StopUsage(this);

            shakeDetector.Stop();

            base.OnPause();
        }

        void RegisterVersionNumber()
        {
            var context = this.ApplicationContext;

            // Version name and code joined with a dot: "1.2" and 7 give "1.2.7".
            var versionNumber = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName + "." +
                context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode;

            App.Version = versionNumber;
        }

        void RegisterScreenSize()
        {
            // Width and height in density-independent units: 1080 pixels at density 3.0 gives 360.
            App.ScreenSize = new Xamarin.Forms.Size(Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density, Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density);
            App.ScreenWidthInPixels = Resources.DisplayMetrics.WidthPixels;
            App.ScreenHeightInPixels = Resources.DisplayMetrics.HeightPixels;
        }
    }
}
