#region Headers

using System;

using System.Threading.Tasks;

using Xamarin.Forms;

namespace Spelfiches
{
    using System.Globalization;

    using Renlelix;

    using Spelfiches.Helpers;
    using Spelfiches.Models;
    using Spelfiches.Views;

    #endregion

    public delegate void OnShake (object sender, EventArgs e);

    /// <summary>
    /// Configures RenlelixKit (model types, bundled database, token, channels, synced and offline
    /// content) before creating the main page.
    /// </summary>
    public class App : Application
    {
        #region Static Fields

        /// <summary>
        /// A single nl-BE culture shared app-wide for formatting.
        /// </summary>
        public static CultureInfo GlobalCultureInfo = new CultureInfo("nl-BE");

        /// <summary>
        /// A plain static flag with no locking around it.
        /// </summary>
        public static bool IsSynchronizing = false;

        public static Size ScreenSize;

        public static int ScreenWidthInPixels;

        public static int ScreenHeightInPixels;

        public static string Version;

        public static string CurrentTab;

        #endregion

        #region Variables

        public event OnShake Onshake;

        #endregion

        #region Constructors
        public App() {
            // Fiche and News are registered before the database preload and sync setup below.
            RenlelixKit.RegisterSubclass<Fiche>();
            RenlelixKit.RegisterSubclass<News>();

            RenlelixKit.PreloadDatabaseWith("data.sqlite");

            // Set your API token
            RenlelixKit.InitializeWithToken("YOUR_RENLELIX_API_TOKEN");

            // This is optional, but helps for using channels in your apps
            RenlelixKit.ApplicationWithChannels(true);

            // Optionally, you can tell RenlelixKit to synch the config with the server
            RenlelixKit.SynchronizeConfigurationFor("spelfiches", "nieuws");

            // Optionally, you can tell RenlelixKit to enable offline storage for specific items, so they will be stored locally.
            RenlelixKit.ApplicationWithOfflineAccessTo("spelfiches", "nieuws");

            MainPage = new RootNavigationPage();
        }
        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Raises Onshake, and does nothing when no handler is subscribed.
        /// </summary>
        public void UserDidShake()
        {
            if (Onshake != null)
            {
                this.Onshake(this, EventArgs.Empty);
            }
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
            Task.Run(() => {
                RenlelixKit.SynchronizeAsync();
            });
        }

        #endregion
    }
}
