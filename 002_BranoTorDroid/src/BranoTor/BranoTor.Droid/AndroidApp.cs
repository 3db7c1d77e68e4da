using System;
using Android.App;

[assembly: Xamarin.Forms.Dependency(typeof(BranoTor.Droid.AndroidApp))]
namespace BranoTor.Droid
{
    // The Android head's app information (IApp): the installed version from the package, the latest from the store.
    public class AndroidApp : IApp
    {
        public string GetVersionNumber()
        {
            return Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).VersionName;
        }

        public string GetBuildNumber()
        {
            return Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).LongVersionCode.ToString();
        }

        public bool CompareVersions()
        {
            // Returns false when the store version does not parse. The installed VersionName must
            // parse, or this throws. A store version of 1.4.2 against an installed 1.4 gives true.
            return Version.TryParse(PlayStore.LatestVersion(Application.Context.PackageName), out var published) && published > Version.Parse(GetVersionNumber());
        }
    }
}
