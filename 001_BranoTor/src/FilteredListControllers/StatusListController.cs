/*
 * Lists the statuses for one ItemType as a flat filtered list. The type is passed in through
 * AddArgs and the statuses come from ValnebexStatusLists. The labels are the status strings with
 * duplicates dropped. The selection is the typed input only when it equals a label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Enums;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor.FilteredListControllers {
class StatusListController : FilteredListController {
        private ItemType statusType;
        private List<string> items;

        public StatusListController(FilteredInput fInput) : base(fInput) {
            fInput.TitleLabel = "Select a Status";
        }
        /// <summary>
        /// newArgs[0] must be an ItemType; null leaves statusType at its default, and the base args
        /// field is not set.
        /// </summary>
        public override void AddArgs(object[] newArgs) {
            if (newArgs != null) {
                statusType = (ItemType)newArgs[0];
            }
        }
        public override async Task Fill() {
            // GetListOfType returns null after a caught error or for a type it has no case for;
            // SetInternalList then leaves labels empty.
            items = await ValnebexStatusLists.GetListOfType(statusType);
            SetInternalList();
        }

        /// <summary>
        /// Nothing is fetched again; labels are rebuilt from the items already loaded.
        /// </summary>
        public override async Task Update() {
            SetInternalList();
        }

        public override void SetInternalList() {
            labels.Clear();
            if (items == null)
                return;

            foreach(string s in items) {
                if(!labels.Contains(s))
                    labels.Add(s);
            }

            base.SetInternalList();
        }

        /// <summary>
        /// Only an exact, untrimmed match of the input returns a label; otherwise null.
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
