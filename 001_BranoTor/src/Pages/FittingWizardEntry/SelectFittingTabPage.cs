using System.Collections.Generic;
using Xamarin.Forms;
using BranoTor.Objects;

namespace BranoTor
{
    // Pick the type of a new fitting: one FittingListPage tab per library of the presets.
    public class SelectFittingTabPage : TabbedPage
    {
        public SelectFittingTabPage(Job job)
        {
            Title = "Add Fitting";
            Fill(job);
        }

        /// <summary>
        /// Async void, so the constructor returns before the presets load and tabs appear later; a
        /// null library list gives no tabs.
        /// </summary>
        async void Fill(Job job)
        {
            var presets = await Globals.getPresets();
            foreach (var lib in presets.libraries ?? new List<LibrarySetup>())
            {
                var page = new FittingListPage(job) { ParentPage = this };
                page.Init(lib, presets);
                Children.Add(page);
            }
        }
    }
}
