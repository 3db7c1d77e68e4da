// Stand-in for the Play Store's listing of the installed app: the latest published version is the setting
// PLAYSTORE_LATEST_VERSION (an environment variable); unset, the installed version is the latest.
using System;

namespace Android.App
{
	public static class PlayStore
	{
		public static string LatestVersion(string packageName)
		{
			return Environment.GetEnvironmentVariable("PLAYSTORE_LATEST_VERSION");
		}
	}
}
