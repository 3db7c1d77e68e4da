using System.Linq;
using System.Threading.Tasks;

namespace BranoTor.FilteredListControllers {
    // Drives a TreeSelect page: the subclass fills inputForm.labels level by level.
    public class TreeListController {
        internal TreeSelect inputForm;
        internal object[] args;

        public TreeListController(TreeSelect fInput) {
            inputForm = fInput;
        }

        public virtual void AddArgs(object[] newArgs) {
            args = newArgs;
        }

        public virtual Task Fill() {
            return Task.CompletedTask;
        }

        // Get updated lists from the server if possible and update the current content.
        public virtual Task Update() {
            return Task.CompletedTask;
        }

        // Shows the current labels on the page.
        public virtual void SetInternalList() {
            // Assigns a copy of labels, so later edits to labels show only when this runs again.
            inputForm.List.ItemsSource = inputForm.labels.ToList();
        }

        public virtual Task OnItemSelected() {
            // By default any pick ends the page. Subclasses with deeper levels override this.
            return inputForm.NavigateBack();
        }

        // Called when the page goes back: the object handed to the page's callback.
        public virtual object GetSelectedObject() {
            return inputForm.selectedString;
        }
    }
}
