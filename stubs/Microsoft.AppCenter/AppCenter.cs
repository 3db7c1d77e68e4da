// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes: no service, events kept in memory.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		/// <summary>
		/// Ignores both the secret and the services, while the real AppCenter.Start configures and
		/// starts the SDK services.
		/// </summary>
		public static void Start(string appSecret, params Type[] services)
		{
		}
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static readonly List<KeyValuePair<string, Dictionary<string, string>>> TrackedEvents = new List<KeyValuePair<string, Dictionary<string, string>>>();

		public static void TrackEvent(string name, Dictionary<string, string> properties = null)
		{
			lock (TrackedEvents)
				TrackedEvents.Add(new KeyValuePair<string, Dictionary<string, string>>(name, properties));
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
	}
}
