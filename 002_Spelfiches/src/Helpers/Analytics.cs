/*
 * Pages call the static TrackScreen or TrackEvent, and both go through Tracker. On first use,
 * Tracker fetches the registered IAnalytics from DependencyService under a lock and reuses it
 * afterwards, so the platform must register its tracker before the first call.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Spelfiches.Interfaces;

namespace Spelfiches.Helpers.Analytics
{
    /// <summary>
    /// Hands screens and events to the platform's IAnalytics, resolved once.
    /// </summary>
    public static class SharedManager
    {
        /// <summary>
        /// Volatile, so a thread that skips the lock still sees a fully published instance.
        /// </summary>
        static volatile IAnalytics _instance;
        static object _singleton = new object();

        static IAnalytics Tracker
        {
            get
            {
                if (_instance == null)
                {
                    lock (_singleton)
                    {
                        // Second check, because another thread may have set the tracker while this
                        // one waited for the lock.
                        if (_instance == null)
                        {
                            _instance = DependencyService.Get<IAnalytics>();
                        }
                    }
                }
                return _instance;
            }
        }

        public static void TrackScreen(string name, IDictionary<string, string> context = null)
        {
            Tracker.TrackScreen(name, context);
        }

        public static void TrackEvent(string category, string action, string label = null)
        {
            // No value argument is passed, so the tracker's int value is always null from here.
            Tracker.TrackEvent(category, action, label);
        }
    }
}
