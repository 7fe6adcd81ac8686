// Stand-in for the phone's analytics tracker (src/Android/Services/Analytics.cs sends hits to
// Google Analytics): prints "analytics screen NAME" and "analytics event CATEGORY ACTION LABEL".
using System;
using System.Collections.Generic;
using System.Linq;
using Spelfiches.Interfaces;

namespace AndroidDevice
{
    public class Analytics : IAnalytics
    {
        public void TrackScreen(string screenName, IDictionary<string, string> context)
        {
            var dimensions = context == null ? string.Empty : string.Concat(context.Select(entry => " " + entry.Key + "=" + entry.Value));
            Console.WriteLine("analytics screen " + screenName + dimensions);
        }

        public void TrackEvent(string category, string action, string label = null, int? value = null)
        {
            Console.WriteLine("analytics event " + category + " " + action + (label == null ? string.Empty : " " + label) + (value == null ? string.Empty : " " + value));
        }
    }
}
