/*
 * After the base LinearFittingEntry setup, puts the fitting's picture at the top of the entry
 * panel.
 */
using Xamarin.Forms;
using BranoTor.Objects;

namespace BranoTor
{
    // LinearFittingEntry headed by the fitting's picture (chosen by Preferences.useFittingWizardEntry).
    public class LinearFittingEntryWithPicture : LinearFittingEntry
    {
        /// <summary>
        /// Declared with new, so it hides rather than overrides the base Init: a call made through
        /// a LinearFittingEntry reference runs only the base method and adds no picture.
        /// </summary>
        public new void Init(FittingSetup initWith, Job job, Fitting fitting, bool isNewFitting = false)
        {
            base.Init(initWith, job, fitting, isNewFitting);
            if (string.IsNullOrEmpty(initWith?.fittingImage))
                return;
            var folder = initWith.fittingImageFolder ?? "";
            // On Android the folder is lowered and joined with an underscore (folder "Pumps" and
            // file "a.png" give "pumps_a.png"); other platforms use "folder/file".
            var file = Device.RuntimePlatform == Device.Android ? $"{folder.ToLower()}_{initWith.fittingImage}" : $"{folder}/{initWith.fittingImage}";
            this.FindByName<StackLayout>("pnlEntries").Children.Insert(0, new Image { Source = ImageSource.FromFile(file), HeightRequest = 200 });
        }
    }
}
