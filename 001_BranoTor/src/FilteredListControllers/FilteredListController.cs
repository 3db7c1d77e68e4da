using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Extensions;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor.FilteredListControllers {
    /// <summary>
    /// Base for filtered pick lists. Subclasses fill labels, and the text typed in inputForm.Input
    /// narrows what the bound list shows.
    /// </summary>
    public class FilteredListController {
        internal FilteredInput inputForm;
        internal object[] args;
        internal List<string> labels = new List<string>();
        private ObservableCollection<string> visibleItems = new ObservableCollection<string>();
        private List<FilteredListItem> internalItems = new List<FilteredListItem>();

        public FilteredListController(FilteredInput fInput) {
            inputForm = fInput;
            // Bound only once. UpdateVisibleItems edits this same collection in place, so the page
            // sees adds and removes without a new ItemsSource.
            inputForm.List.ItemsSource = visibleItems;
        }

        /// <summary>
        /// Place to add objects needed when creating the list.
        /// </summary>
        public virtual void AddArgs(object[] newArgs) {
            args = newArgs;
        }

        /// <summary>
        /// Fill the list with values.
        /// </summary>
        public virtual Task Fill() {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Get updated lists from the server if possible and update the current content.
        /// </summary>
        public virtual Task Update() {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when the page is about to go back, this returns the selected object.
        /// </summary>
        /// <returns></returns>
        public virtual async Task<object> GetSelectedObject() {
            await Task.Delay(1);
            return null;
        }

        public string TopVisibleItem {
            get {
                // Null when nothing passes the filter.
                if (visibleItems == null || visibleItems.Count == 0) return null;
                return visibleItems[0];
            }
        }

        public virtual void SetInternalList() {
            UpdateVisibleList();
        }


        //*******************************
        //INTERNAL CLASS METHODS
        //*******************************

        #region Internals
        /// <summary>
        /// Update the list in terms of all the base items, so it includes all the relevant items.
        /// </summary>
        public void UpdateVisibleList() {
            internalItems.Clear();

            // Only the first of several equal labels is kept, and its FilteredListItem carries
            // that first index into labels.
            for (var i = 0; i < labels.Count; i++) {
                // Empty input shows every label. Otherwise only labels that pass the Contains
                // extension check against the input are kept.
                if (inputForm.Input.Length > 0) {
                    if (!internalItems.Any(x => x.DisplayName.Equals(labels[i]))
                        && labels[i].Contains(inputForm.Input, true)) {
                        internalItems.Add(new FilteredListItem(i, labels[i]));
                    }
                } else {
                    if (!internalItems.Any(x => x.DisplayName.Equals(labels[i])))
                        internalItems.Add(new FilteredListItem(i, labels[i]));
                }
            }

            UpdateVisibleItems();
        }

        /// <summary>
        /// Update what's visible on the list now, should be called after the internal list is updated.
        /// </summary>
        private void UpdateVisibleItems() {
            try {
                // New matches are added first, then stale ones are removed from the end backwards
                // so RemoveAt does not shift unvisited indexes. An item that shows again is
                // appended at the end.
                for (var i = 0; i < internalItems.Count; i++) {
                    if (!visibleItems.Contains(internalItems[i].DisplayName)) {
                        visibleItems.Add(internalItems[i].DisplayName);
                    }
                }
                for (var i = visibleItems.Count - 1; i > -1; i--) {
                    if (!internalItems.Any(x => x.DisplayName.Equals(visibleItems[i]))) {
                        visibleItems.RemoveAt(i);
                    }
                }
                // Shows "Set" when the input is empty or is exactly a visible item, and "Create"
                // otherwise. This applies only on pages that allow entering new values.
                if (inputForm.canEnter)
                    inputForm.BtnSet.Text = string.IsNullOrEmpty(inputForm.Input) || visibleItems.IndexOf(inputForm.Input) > -1 ? "Set" : "Create";
            } catch(Exception e) {
                ValnebexErrorHandling.HandleErrorAsync(e);
            }
        }

        #endregion
    }
}
