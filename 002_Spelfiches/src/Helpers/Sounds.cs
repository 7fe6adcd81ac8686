/*
 * Holds sound file names, resolves the platform sound player once through DependencyService, and
 * picks a random click or notification sound name.
 */
using System;
using System.Timers;
using Xamarin.Forms;
using Spelfiches.Interfaces;

namespace Spelfiches.Helpers
{
    public static class Sounds
    {
        public const string Button1 = "Birdy_Button1.wav";
        public const string Button2 = "Birdy_Button2.wav";
        public const string Button3 = "Birdy_Button3.wav";
        public const string Done = "Birdy_Done2.wav";
        public const string Error = "Birdy_Error1.wav";
        public const string Notification1 = "Birdy_Notification1.wav";
        public const string Notification2 = "Birdy_Notification2.wav";
        public const string Notification3 = "Birdy_Notification3.wav";
        public const string Notification4 = "Birdy_Notification4.wav";
        public const string Notification5 = "Birdy_Notification5.wav";
        public const string Notification6 = "Birdy_Notification6.wav";

        /// <summary>
        /// Volatile so a thread that skips the lock still sees a fully assigned service from
        /// another thread.
        /// </summary>
        static volatile ISoundService _instance;
        static object _singleton = new object();
        public static ISoundService Player
        {
            get
            {
                // Double-checked locking: the unlocked check avoids taking the lock once the
                // service is set, and the second check inside stops two threads from both
                // resolving it. If DependencyService returns null, the field stays null and the
                // lookup is tried again on the next call.
                if (_instance == null)
                {
                    lock (_singleton)
                    {
                        if (_instance == null)
                        {
                            _instance = DependencyService.Get<ISoundService>();
                        }
                    }
                }
                return _instance;
            }
        }

        public static string RandomClick()
        {
            var randomGenerator = new Random ();
            // The upper bound of Next is exclusive, so choice is 0, 1 or 2 and each click sound is
            // equally likely.
            var choice = randomGenerator.Next (0, 3);
            switch (choice)
            {
                case 0:
                    return Button1;
                case 1:
                    return Button2;
                case 2:
                    return Button3;
                default:
                    return Button1;
            }
        }

        public static string RandomNotification()
        {
            var randomGenerator = new Random ();
            // Yields 0 to 5, one value for each of the six notification sounds.
            var choice = randomGenerator.Next (0, 6);
            switch (choice)
            {
                case 0:
                    return Notification1;
                case 1:
                    return Notification2;
                case 2:
                    return Notification3;
                case 3:
                    return Notification4;
                case 4:
                    return Notification5;
                case 5:
                    return Notification6;
                default:
                    return Notification1;
            }
        }
    }
}
