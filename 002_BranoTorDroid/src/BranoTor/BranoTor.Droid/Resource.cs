/*
 * Refreshes Android resource ID values through a static constructor when this partial Resource
 * class is first used.
 */
#pragma warning disable 1591

namespace BranoTor.Droid
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "12.1.99.123")]
    public partial class Resource
    {
        static Resource()
        {
            // Runs once, before the class is first accessed.
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
    }
}
#pragma warning restore 1591
