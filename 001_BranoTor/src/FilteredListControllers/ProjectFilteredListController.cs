/*
 * Project picker whose labels read "projectID: name". The labels come first from the cached
 * project list, and when connected a server refresh runs in the background. Each project adds
 * exactly one label, in the same order as items, so a label's index in labels is its project's
 * index in items. GetSelectedObject resolves the trimmed input to that ProjectEntry. When the
 * input matches no label and entry is allowed, it asks the user and can create a new project on
 * the server.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor.FilteredListControllers {
    class ProjectFilteredListController : FilteredListController {
        private List<ProjectEntry> items;

        public ProjectFilteredListController(FilteredInput fInput) : base(fInput) {
            fInput.TitleLabel = "Select a Project";
        }

        public override async Task Fill() {
            items = (await Globals.getProjectList()).projects;
            SetInternalList();
            // The refresh runs only when connected, and its task is discarded so Fill returns with
            // the cached list.
            if(Server.hasConnection)
                _ = Update();
        }

        public override async Task Update() {
            await Server.refreshProjectList();
            foreach(ProjectEntry pe in (await Globals.getProjectList()).projects) {
                if (!items.Contains(pe))
                    items.Add(pe);
            }

            SetInternalList();
        }

        public override void SetInternalList() {
            labels.Clear();
            if (items == null)
                return;

            // Repeats get a " (duplicate)" suffix instead of being skipped, keeping labels
            // index-aligned with items; e.g. two projects 12 "Main" give "12: Main" and "12: Main
            // (duplicate)".
            foreach(ProjectEntry pe in items) {
                if (!labels.Contains(ProjectHID(pe)))
                    labels.Add(ProjectHID(pe));
                else
                    labels.Add($"{ProjectHID(pe)} (duplicate)");
            }

            base.SetInternalList();
        }

        public override async Task<object> GetSelectedObject() {
            // Input is trimmed before lookup, and ProjectHID trims names, so "12: Main " still
            // finds project 12.
            int index = labels.IndexOf(inputForm.Input.Trim());
            if (index == -1) {
                if (inputForm.canEnter) {
                    // The prompt appears only for unmatched input on a form that allows entry, and
                    // only the exact answer "Yes" proceeds.
                    if (await Popup.DisplayChoice($"Create a new project with the name: {inputForm.Input}?", "", new string[] {"Yes", "No"}) == "Yes") {
                        //Create a new one.
                        if (!Server.hasConnection) {
                            // Without a connection no project is created; the user sees the error
                            // and null is returned.
                            Popup.ShowDisconnectedError("Can't create a new project without a connection.");
                            return null;
                        }
                        // Whitespace-only input returns null even after the user chose "Yes".
                        if (!string.IsNullOrEmpty(inputForm.Input.Trim())) {
                            Popup.ShowLoading("Creating Project");
                            ProjectEntry project = await Globals.CreateNewProject(inputForm.Input.Trim());
                            Popup.HideLoading();
                            return project;
                        } else {
                            return null;
                        }
                    } else {
                        return null;
                    }
                } else {
                    return null;
                }
            } else {
                // Valid because labels holds one entry per project in items order, with duplicates
                // suffixed rather than dropped.
                return items[index];
            }
        }

        /// <summary>
        /// Trims the name so labels can match the trimmed input used in GetSelectedObject.
        /// </summary>
        private string ProjectHID(ProjectEntry pe) {
            return $"{pe.projectID}: {pe.name.Trim()}";
        }
    }
}
