/*
 * Shows the pressure classes from the cached presets as a flat filtered list. The labels are the
 * class strings themselves, with duplicates dropped. The selection is the typed input only when it
 * equals a label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor.FilteredListControllers {
class PressureClassFilteredListController : FilteredListController {
        private List<string> items;

        public PressureClassFilteredListController(FilteredInput fInput) : base(fInput) {
            fInput.TitleLabel = "Select a Pressure Class";
        }

        public override async Task Fill() {
            items = (await Globals.getPresets()).pressureClasses;
            SetInternalList();
        }

        public override void SetInternalList() {
            labels.Clear();
            // Until Fill has loaded items, labels stay cleared and the visible list is not
            // rebuilt.
            if (items == null)
                return;

            foreach(string s in items) {
                if(!labels.Contains(s))
                    labels.Add(s);
            }

            base.SetInternalList();
        }

        /// <summary>
        /// Only an exact, untrimmed match of the input returns a label; text that merely narrows
        /// the list returns null.
        /// </summary>
        public override async Task<object> GetSelectedObject() {
            int index = labels.IndexOf(inputForm.Input);
            if (index == -1) {
                return null;
            } else {
                return labels[index];
            }
        }

        private string ProjectHID(ProjectEntry pe) {
            return $"{pe.projectID}: {pe.name}";
        }
    }
}
