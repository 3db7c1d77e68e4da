/*
 * Drives a tree-style location picker over bins from the cached location list. The server refresh
 * adds new bins to that list. Only one level is shown at a time: root bins with parentID 0 while
 * no bin is open, otherwise the children of the open bin. SetInternalList rebuilds
 * inputForm.labels and showingBins together, so GetSelectedObject can turn the selected
 * description back into its bin. Choosing a bin that has children opens it as the next level;
 * choosing a leaf navigates back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor.FilteredListControllers {
class LocationListController : TreeListController {
        private List<BinEntry> allBins;
        private List<BinEntry> showingBins;
        private BinEntry _currentBin;

        public LocationListController(TreeSelect fInput) : base(fInput) {
            fInput.TitleLabel = "Select a Location";
        }

        public override async Task Fill() {
            allBins = (await Globals.getLocationList()).bins;
            SetInternalList();

            // Update is started but not awaited, so Fill completes once the cached list is shown
            // and the server refresh finishes later, rebuilding the list again.
            Update();
        }

        public override async Task Update() {
            await Server.refreshLocations();
            foreach(BinEntry be in (await Globals.getLocationList()).bins) {
                // Only bins that allBins.Contains reports as absent are appended, so bins already
                // loaded keep their place and are not doubled.
                if (!allBins.Contains(be))
                    allBins.Add(be);
            }

            SetInternalList();
        }

        public override void SetInternalList() {
            inputForm.labels.Clear();
            showingBins = new List<BinEntry>();
            if (allBins == null)
                return;

            try {
                foreach (BinEntry be in allBins) {
                    // Labels are unique by description: a later bin at the same level with an
                    // already listed description is skipped and cannot be selected.
                    if (!inputForm.labels.Contains(be.description)) {
                        // && binds tighter than ||, so this reads as (no open bin and a root) or
                        // (a child of the open bin); e.g. with _currentBin.id 5 only bins whose
                        // parentID is 5 are listed.
                        if (_currentBin == null && be.parentID == 0 || _currentBin != null && _currentBin.id == be.parentID) {
                            showingBins.Add(be);
                            inputForm.labels.Add(be.description);
                        }
                    }
                    
                }
            } catch(Exception e) {
                ValnebexErrorHandling.HandleError(e);
            }

            base.SetInternalList();
        }

        /// <summary>
        /// A bin counts as a branch when any bin in allBins names it as parent; opening it rebuilds
        /// the list one level down and records its description as the selection, while a leaf
        /// leaves selectedString unchanged and returns.
        /// </summary>
        public override async Task OnItemSelected() {
            BinEntry be = (BinEntry)GetSelectedObject();
            if(allBins.Any(x => x.parentID == be.id)) {
                _currentBin = be;
                SetInternalList();
                inputForm.selectedString = be.description;
                inputForm.TitleLabel = $"Selected: {be.description}";
            } else {
                await inputForm.NavigateBack();
            }
        }

        public override object GetSelectedObject() {
            // Matches inputForm.selectedString against the current level only; returns null when
            // no shown bin has that description.
            BinEntry be = showingBins.FirstOrDefault(x => x.description.Equals(inputForm.selectedString));
            if (be == null) {
                return null;
            } else {
                return be;
            }
        }

        private string ProjectHID(ProjectEntry pe) {
            return $"{pe.projectID}: {pe.name}";
        }
    }
}
