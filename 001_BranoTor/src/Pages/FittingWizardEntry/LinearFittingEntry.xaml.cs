/*
 * Builds an editing page for one fitting from a FittingSetup template, adding a row for each
 * visible setup entry whose type matches a known EntryType and filling it from the fitting's entry
 * dictionary or the entry's default. Init must run before any button handler, because Save, the
 * menu and GetValue all read the _job and _fitting it sets. Save copies each row's Value back into
 * the dictionary under its Map key, adds the fitting to the job if it is not already there, and
 * saves the current job. Both save buttons, Copy Fitting and 3D View go through Save first, while
 * Delete edits the job's list directly.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Mobile;
using BranoTor.Enums;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Utilities;

namespace BranoTor
{
    public partial class LinearFittingEntry : ContentPage
    {
        /// <summary>
        /// Rows created in Init. Save writes back only rows in this list, so a row added to the
        /// panel but not here would show but never be saved.
        /// </summary>
        List<NameValueCell> _entries = new List<NameValueCell>();
        Fitting _fitting;
        private FittingSetup _setup;
        private bool _isNewFitting;
        private Job _job;

        public LinearFittingEntry()
        {
            InitializeComponent();
            btnMenu.Clicked += BtnMenu_Clicked;
            btnSave.Clicked += BtnSave_Clicked;
            btnSaveAndNext.Clicked += BtnSaveAndNext_Clicked;
        }

        public void SetUnsaved()
        {
        }

        public void SetSaved()
        {
        }

        /// <summary>
        /// Save catches its own exceptions, so the page is popped even when saving failed.
        /// </summary>
        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            await Save();
            await Navigation.PopAsync();
        }

        /// <summary>
        /// The page is popped before the tab page is asked to open fitting selection. Save shows
        /// and hides its own overlay inside this one.
        /// </summary>
        private async void BtnSaveAndNext_Clicked(object sender, EventArgs e)
        {
            Popup.ShowLoading();
            await Save();
            await Navigation.PopAsync();
            await JobTabPage.Instance.GoToSelectNewFitting();
            Popup.HideLoading();
        }

        private async Task Save()
        {
            try
            {
                Popup.ShowLoading("Saving");
                // Indexer assignment overwrites or adds the key, so every row's current value
                // lands in the dictionary.
                foreach (var e in _entries)
                {
                    _fitting.entry[e.Map] = e.Value;
                }

                // This check stops a new fitting from being added again when it is saved more than
                // once.
                if (!_job.fittings.Contains(_fitting))
                {
                    _job.fittings.Add(_fitting);
                }

                await Globals.saveCurrentJob();
                SetSaved();
            }
            catch (Exception ex)
            {
                Utilities.ValnebexErrorHandling.HandleError(ex);
            }
            finally
            {
                // Runs on success or failure, so the list refresh and the overlay hide always
                // happen; the 500 ms delay keeps the overlay up briefly after the save.
                JobTabPage.Instance.UpdateVisibleList();
                await Task.Delay(500);
                Popup.HideLoading();
            }
        }

        private async void BtnMenu_Clicked(object sender, EventArgs e)
        {
            var result = "";

            // Without a fitting from Init there is nothing to delete, copy or view, so no sheet is
            // shown.
            if (_fitting == null)
            {
                return;
            }

            // The sheet returns the text of the tapped button, and the switch below matches on
            // those same strings, so a renamed button needs its case label changed too.
            result = await DisplayActionSheet(
                    "",
                    "Cancel",
                    "Delete",
                    new string[] { "3D View", "Copy Fitting" }
            );

            switch (result)
            {
                case "Delete":
                    var confirm = await Popup.ShowMessage("Delete Fitting", "Are you sure?", "Yes", "No");
                    if (confirm == true)
                    {
                        Popup.ShowLoading("Removing");
                        try
                        {
                            // The fitting is removed before saving, and the page is popped only
                            // after the save and refresh succeed; on an error the page stays open.
                            _job.fittings.Remove(_fitting);
                            await Globals.saveCurrentJob();
                            JobTabPage.Instance.UpdateVisibleList();
                            await Navigation.PopAsync();
                        }
                        catch (Exception ex)
                        {
                            Utilities.ValnebexErrorHandling.HandleError(ex);
                        }
                        finally
                        {
                            Popup.HideLoading();
                        }
                    }
                    break;
                case "Copy Fitting":
                    Popup.ShowLoading("Copying");
                    try
                    {
                        // Saving first makes the clone carry the values now on screen and ensures
                        // the original is in the job before the copy is added after it. The page
                        // stays on the original fitting.
                        await Save();
                        var jobFittings = _job.fittings;
                        var copy = await _fitting.Clone();
                        jobFittings.Add(copy);
                        await Globals.saveCurrentJob();
                        JobTabPage.Instance.UpdateVisibleList();
                        Popup.ShowToast("Copied!");
                    }
                    catch (Exception ex)
                    {
                        Utilities.ValnebexErrorHandling.HandleError(ex);
                    }
                    finally
                    {
                        Popup.HideLoading();
                    }
                    break;
                case "3D View":
                    // Saved first so the 3D view reflects the edited values.
                    await Save();
                    var view3D = new View3D();
                    view3D.Init(_fitting, _fitting.name, "");
                    await Navigation.PushAsync(view3D);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Case-insensitive substring test, also tried with spaces removed from the name. For
        /// example, name "Pipe Size" with map "[PipeSize]" gives "pipesize" inside "[pipesize]", so
        /// it returns true and the label is just the name; name "Length" with map "[L1]" returns
        /// false.
        /// </summary>
        private bool NameMapEqual(string name, string map)
        {
            var nm = name.ToLower();
            var mp = map.ToLower();

            return mp.Contains(nm) || mp.Contains(nm.Replace(" ", ""));
        }

        public void Init(FittingSetup initWith, Job job, Fitting fitting, bool isNewFitting = false)
        {
            _job = job;
            _isNewFitting = isNewFitting;
            if (_isNewFitting)
            {
                SetUnsaved();
            }
            else
            {
                SetSaved();
            }

            _fitting = fitting;
            _setup = initWith;

            try
            {
                Title = initWith.name;
                // An existing fitting at index 2 of 5 shows "3 of 5"; a fitting not yet in a job
                // of 5 shows "6 of 6", counting itself.
                if (job.fittings.Contains(fitting))
                {
                    txtFittingCount.Text = string.Format("{0} of {1}", job.fittings.IndexOf(fitting) + 1, job.fittings.Count);
                }
                else
                {
                    txtFittingCount.Text = string.Format("{0} of {0}", job.fittings.Count + 1);
                }
                foreach (var item in initWith.entries)
                {
                    // Missing keys are filled with the default or "", so the dictionary holds
                    // every map of the setup, including hidden entries, before any row reads it.
                    if (!fitting.entry.ContainsKey(item.map))
                    {
                        fitting.entry.Add(item.map, item.defaultValue == null ? "" : item.defaultValue);
                    }

                    if (item.visible == true && fitting.entry.ContainsKey(item.map))
                    {
                        // item.type is cast directly; a value matching no case below falls to
                        // default and gets no row.
                        var entryType = (EntryType)item.type;

                        switch (entryType)
                        {
                            case EntryType.SingleLine:
                                var entry = new SingleLineCell();
                                if (NameMapEqual(item.name, item.map))
                                {
                                    entry.Name = item.name;
                                }
                                else
                                {
                                    // When name and map differ, the map is shown on a second line
                                    // with surrounding brackets trimmed, such as "Length\n(L1)".
                                    entry.Name = string.Format("{0}\n({1})", item.name, item.map.TrimStart('[').TrimEnd(']'));
                                }

                                entry.Numeric = item.Numeric;
                                entry.Map = item.map;
                                entry.Value = GetValue(item, fitting);
                                pnlEntries.Children.Add(entry);
                                _entries.Add(entry);
                                break;
                            case EntryType.Dropdown:
                                var dropdown = new DropdownCell(item.GetOptions());
                                if (NameMapEqual(item.name, item.map))
                                {
                                    dropdown.Name = item.name;
                                }
                                else
                                {
                                    dropdown.Name = string.Format("{0}\n({1})", item.name, item.map.TrimStart('[').TrimEnd(']'));
                                }

                                dropdown.Map = item.map;
                                dropdown.Value = GetValue(item, fitting);
                                pnlEntries.Children.Add(dropdown);
                                _entries.Add(dropdown);
                                break;
                            case EntryType.MultiLine:
                                var mlEntry = new MultiLineCell();
                                if (NameMapEqual(item.name, item.map))
                                {
                                    mlEntry.Name = item.name;
                                }
                                else
                                {
                                    mlEntry.Name = string.Format("{0}\n({1})", item.name, item.map.TrimStart('[').TrimEnd(']'));
                                }

                                mlEntry.Map = item.map;
                                mlEntry.Value = GetValue(item, fitting);
                                // Only multi-line rows are hooked to SetUnsaved on change.
                                mlEntry.OnValueChanged += SetUnsaved;
                                pnlEntries.Children.Add(mlEntry);
                                _entries.Add(mlEntry);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops building the remaining rows; rows already added stay on the
                // page and in _entries.
                Utilities.ValnebexErrorHandling.HandleError(e);
            }
        }

        /// <summary>
        /// A stored value wins unless it is null or empty, in which case the setup default is
        /// returned, which may itself be null. The indexer needs the key present, which Init
        /// ensures before calling this.
        /// </summary>
        private string GetValue(FittingEntrySetup entry, Fitting fitting)
        {
            if (fitting != null && !string.IsNullOrEmpty(fitting.entry[entry.map]))
            {
                return fitting.entry[entry.map];
            }
            else
            {
                return entry.defaultValue;
            }
        }
    }
}
