using System.Collections.Generic;

namespace Spelfiches.Interfaces
{
	/// <summary>
	/// Sends screens and events to the platform's analytics tracker.
	/// </summary>
	public interface IAnalytics
	{
		void TrackScreen(string screenName, IDictionary<string, string> context);

		void TrackEvent(string category, string action, string label = null, int? value = null);
	}
}
