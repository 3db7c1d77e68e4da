namespace BranoTor
{
	// Platform app information, resolved through DependencyService.
	public interface IApp
	{
		string GetBuildNumber();
		string GetVersionNumber();
		// True when a newer version of the app is available.
		bool CompareVersions();
	}
}
