/*
 * Presents a form for choosing an accessory by group, category, part and description, with a unit,
 * an amount and a bin location, then builds a JobAccRequestEntry and passes it to a
 * caller-supplied callback. Each selector button pushes a TreeSelect page, and the chosen value
 * comes back through the matching Set method. The dictionaries map the strings shown on the
 * buttons back to catalog entries and unit IDs loaded through Globals. ValidateSelection clears
 * later choices that no longer match earlier ones. Submit and Save-and-Next both go through
 * BuildAccessory: Submit then pops the page, while Save-and-Next resets the form but keeps the
 * group and category.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BranoTor.Extensions;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;

namespace BranoTor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddAccessoryForm : ContentPage
    {
        /// <summary>
        /// Category name to the first catalog entry seen with that category under the current group
        /// filter; rebuilt on every category button click.
        /// </summary>
        Dictionary<string, JobAccessoryEntry> _categoryMap = new Dictionary<string, JobAccessoryEntry>();
        /// <summary>
        /// Part ID to catalog entry; rebuilt by the part picker, and cut down by SetInfo to the
        /// single chosen entry.
        /// </summary>
        Dictionary<string, JobAccessoryEntry> _partMap = new Dictionary<string, JobAccessoryEntry>();
        /// <summary>
        /// Description to catalog entry; rebuilt by UpdateDescriptionMap, and cut down by SetInfo
        /// to the single chosen entry.
        /// </summary>
        Dictionary<string, JobAccessoryEntry> _descriptionMap = new Dictionary<string, JobAccessoryEntry>();
        /// <summary>
        /// Unit name to unit ID for the current item; the base unit is stored with ID 0, which
        /// later means a multiplier of 1.
        /// </summary>
        Dictionary<string, int> _unitMap = new Dictionary<string, int>();
        /// <summary>
        /// Entry being edited; when null, BuildAccessory creates a new one.
        /// </summary>
        JobAccRequestEntry _accessory;
        Action<JobAccRequestEntry> _callAfter;
        /// <summary>
        /// Catalog cache, filled on first use by GetItemsList.
        /// </summary>
        JobAccessoryList _items;
        /// <summary>
        /// Chosen location; BuildAccessory rejects a null value when a location is required.
        /// </summary>
        BinEntry _bin;
        /// <summary>
        /// Only the first constructor can change this; the edit constructor keeps the default, so a
        /// location is always required there.
        /// </summary>
        bool _requireLocation = true;

        /// <summary>
        /// Assigns _requireLocation before Init because Init reads it to decide whether to mark the
        /// location as required or hide it.
        /// </summary>
        public AddAccessoryForm(Action<JobAccRequestEntry> callAfter, bool requireLocation)
        {
            _requireLocation = requireLocation;

            Init(callAfter);
        }

        /// <summary>
        /// Used both for a new entry and for editing an existing one; a location is always required
        /// here.
        /// </summary>
        public AddAccessoryForm(Action<JobAccRequestEntry> callAfter, JobAccRequestEntry initialAsset = null)
        {
            Init(callAfter, initialAsset);
        }

        private void Init(Action<JobAccRequestEntry> callAfter, JobAccRequestEntry initialAsset = null)
        {
            InitializeComponent();

            btnSubmit.Clicked += BtnSubmit_Clicked;
            btnSaveAndNext.Clicked += BtnSaveAndNext_Clicked;
            
            btnGroup.Clicked += BtnGroup_Clicked;
            btnCategory.Clicked += BtnCategory_Clicked;
            btnPart.Clicked += BtnPart_Clicked;
            btnDescription.Clicked += BtnDesc_Clicked;
            btnUnit.Clicked += BtnUnit_Clicked;
            btnLocation.Clicked += BtnLocation_Clicked;
            
            lblPartId.SetRequired();
            lblPartDescription.SetRequired();

            if (_requireLocation)
            {
                lblBin.SetRequired();
            }
            else
            {
                // With the group hidden, BuildAccessory skips the location check because
                // _requireLocation is false.
                grpLocation.IsVisible = false;
            }

            lblAmount.SetRequired();

            if (initialAsset != null)
            {
                _accessory = initialAsset;
            }
                        
            // Not awaited: for an existing entry, the lookups after its first await finish later,
            // after _callAfter is assigned.
            SetDefaultsAsync();

            _callAfter = callAfter;
        }

        async Task<JobAccessoryList> GetItemsList()
        {
            if (_items == null)
            {
                _items = await Globals.getJobAccList();
            }

            return _items;
        }

        /// <summary>
        /// Fills every button from _accessory, or blanks them with placeholders when it is null.
        /// For an existing entry it also restores the bin and the unit list.
        /// </summary>
        async void SetDefaultsAsync()
        {
            _bin = null;
            
            btnGroup.SetInputText((_accessory != null ? _accessory.group : ""), "-ALL-");
            btnCategory.SetInputText((_accessory != null ? _accessory.category : ""), "-ALL-");
            btnPart.SetInputText((_accessory != null ? _accessory.partID : ""), "Select...");
            btnDescription.SetInputText((_accessory != null ? _accessory.description : ""), "Select...");
            
            txtRequestedAmount.Text = (_accessory != null ? _accessory.quantity.ToString() : "");

            btnUnit.SetInputText((_accessory != null ? _accessory.baseUnit : ""), "Select...");

            if (_accessory != null)
            {
                var locations = await Globals.getLocationList();

                _bin = locations.bins.FirstOrDefault(x => { return x.id == _accessory.binID; });
                                
                await FillUnitList(_accessory.baseUnit, _accessory.masterID);

                var unit = _accessory.unitID == 0 ? null : (await Globals.getAccUnitList()).getEntryWithID(_accessory.unitID);

                // The stored quantity is in base units, so it is divided back into the chosen
                // unit; for example, a stored 6000 with a unit quantity of 2000 shows 3.
                txtRequestedAmount.Text = (_accessory.quantity / (unit == null ? 1 : unit.quantity)).ToString();

                if (unit != null)
                { btnUnit.SetInputText(unit.unitName, "Select..."); }
            }

            btnLocation.SetInputText((_bin != null ? _bin.description : ""), "Select...");
        }

        /// <summary>
        /// The reset runs without further awaits because _accessory is null, so the group and
        /// category assignments below overwrite the blanks left by SetDefaultsAsync.
        /// </summary>
        private async void BtnSaveAndNext_Clicked(object sender, EventArgs e)
        {
            if (await BuildAccessory())
            {
                string group = _accessory.group;
                string category = _accessory.category;

                _accessory = null;

                SetDefaultsAsync();

                btnGroup.SetInputText(group, "Select...");
                btnCategory.SetInputText(category, "Select...");
            }
        }

        /// <summary>
        /// Callback from TreeSelect. A null value means nothing was picked, and the button is left
        /// unchanged.
        /// </summary>
        async Task SetGroup(object newValue)
        {
            if (newValue == null)
            { return; }

            string group = (string)newValue;

            btnGroup.SetInputText(group, "-ALL-");

            ValidateSelection();
        }

        private async void BtnGroup_Clicked(object sender, EventArgs e)
        {
            // Group names come synchronously from Globals, with -ALL- placed first.
            var groups = Globals.getJobAccGroupList();
            List<string> treeVals = new List<string>();
            treeVals.Add("-ALL-");
            foreach (var group in groups)
            {
                treeVals.Add(group);
            }

            TreeSelect ts = new TreeSelect(SetGroup, false, treeVals);
            await Navigation.PushAsync(ts);
        }

        async Task SetCategory(object newValue)
        {
            if (newValue == null)
            { return; }

            string category = (string)newValue;

            btnCategory.SetInputText(category, "-ALL-");

            ValidateSelection();
        }

        /// <summary>
        /// Lists each category once, in catalog order, keeping only items in the chosen group
        /// unless the group is -ALL-.
        /// </summary>
        private async void BtnCategory_Clicked(object sender, EventArgs e)
        {
            List<string> treeVals = new List<string>();
            string filter = btnGroup.GetInputText("Select...");
            _categoryMap.Clear();

            treeVals.Add("-ALL-");
            _categoryMap.TryAdd("-ALL", null);

            JobAccessoryList items = await GetItemsList();

            foreach (var item in items.jobAccs)
            {
                if (filter.Equals("-ALL-") || filter.Equals(item.group))
                {
                    if (!treeVals.Contains(item.category))
                    {
                        treeVals.Add(item.category);
                        _categoryMap.TryAdd(item.category, item);
                    }
                }
            }
            
            TreeSelect ts = new TreeSelect(SetCategory, false, treeVals);
            await Navigation.PushAsync(ts);
        }

        /// <summary>
        /// Cuts the part and description maps down to this one entry so that both buttons resolve
        /// to it. It then applies the item's default bin, if found, and picks the first unit key,
        /// which FillUnitList inserts as the base unit.
        /// </summary>
        async void SetInfo(JobAccessoryEntry jae)
        {
            _partMap.Clear();
            _descriptionMap.Clear();
            _partMap.TryAdd(jae.partID, jae);
            _descriptionMap.TryAdd(jae.description, jae);
            
            btnPart.SetInputText(jae.partID, "Select...");
            btnDescription.SetInputText(jae.description, "Select...");
           
            //Set the item's default bin
            var locations = await Globals.getLocationList();
            var defaultBin = locations.bins.FirstOrDefault(x => x.id == jae.defaultBinID);

            if (defaultBin != null)
            {
                await LocationSet(defaultBin);
            }                        
            
            await FillUnitList(jae.baseUnit, jae.masterID);
            btnUnit.SetInputText(_unitMap.First().Key, "Select...");
        }

        /// <summary>
        /// Fills in the item details only when the picked text exists in _partMap, that is, when it
        /// came from the latest part list.
        /// </summary>
        async Task SetPart(object newValue)
        {
            if (newValue == null)
            { return; }

            string selection = (string)newValue;

            btnPart.SetInputText(selection, "Select...");

            if (GetPartIDSelection() != null)
            { SetInfo(GetPartIDSelection()); }

            ValidateSelection();
        }
        
        /// <summary>
        /// Lists unique part IDs that match both the category and group filters; -ALL- disables
        /// either filter.
        /// </summary>
        private async void BtnPart_Clicked(object sender, EventArgs e)
        {
            List<string> treeVals = new List<string>();
            string filterCategory = btnCategory.GetInputText("Select...");
            string filterGroup = btnGroup.GetInputText("Select...");
            _partMap.Clear();

            JobAccessoryList items = await GetItemsList();

            foreach (var item in items.jobAccs)
            {
                if (filterCategory.Equals("-ALL-") || filterCategory.Equals(item.category))
                {
                    if (filterGroup.Equals("-ALL-") || filterGroup.Equals(item.group))
                    {
                        if (!treeVals.Contains(item.partID))
                        {
                            treeVals.Add(item.partID);
                            _partMap.TryAdd(item.partID, item);
                        }
                    }
                }
            }

            // Sorting happens before the one-time entry is inserted so that it stays at the top.
            treeVals.Sort();

            if (items.dbLinked)
            {
                treeVals.Insert(0, "New One-Time Item");
                // The placeholder entry has masterID 0 and an empty base unit; BuildAccessory
                // flags it as a one-time item by its part text.
                _partMap.TryAdd("New One-Time Item", new JobAccessoryEntry(0, "New One-Time Item", "", "", "", "", 0, ""));
            }
            
            TreeSelect ts = new TreeSelect(SetPart, false, treeVals);
            await Navigation.PushAsync(ts);
        }

        async Task SetDesc(object newValue)
        {
            if (newValue == null)
            { return; }

            string selection = (string)newValue;

            btnDescription.SetInputText(selection, "Select...");

            if (GetDescriptionSelection() != null)
            { SetInfo(GetDescriptionSelection()); }

            ValidateSelection();
        }

        /// <summary>
        /// Unlike the other pickers, this one passes true to TreeSelect.
        /// </summary>
        private async void BtnDesc_Clicked(object sender, EventArgs e)
        {
            List<string> treeVals = await UpdateDescriptionMap();

            TreeSelect ts = new TreeSelect(SetDesc, true, treeVals);
            await Navigation.PushAsync(ts);
        }

        /// <summary>
        /// Same filtering as the part list, plus a part filter: an empty part text matches every
        /// part. Returns the descriptions sorted, with duplicates dropped.
        /// </summary>
        async Task<List<string>> UpdateDescriptionMap()
        {
            List<string> treeVals = new List<string>();
            string filterCategory = btnCategory.GetInputText("Select...");
            string filterGroup = btnGroup.GetInputText("Select...");
            string filterPart = btnPart.GetInputText("Select...");

            _descriptionMap.Clear();

            JobAccessoryList items = await GetItemsList();
            
            foreach (var item in items.jobAccs)
            {
                if (filterCategory.Equals("-ALL-") || filterCategory.Equals(item.category))
                {
                    if (filterGroup.Equals("-ALL-") || filterGroup.Equals(item.group))
                    {
                        if (filterPart.Equals("") || filterPart.Equals(item.partID))
                        {
                            if (!treeVals.Contains(item.description))
                            {
                                treeVals.Add(item.description);
                                _descriptionMap.TryAdd(item.description, item);
                            }
                        }
                    }
                }
            }

            treeVals.Sort();

            return treeVals;
        }

        /// <summary>
        /// Only changes the button text; the unit ID is looked up later from _unitMap in
        /// GetUnitSelection.
        /// </summary>
        private async Task SetUnit(object newValue)
        {
            if (newValue == null)
            { return; }

            string selection = (string)newValue;

            btnUnit.SetInputText(selection, "Select...");
        }        
        
        /// <summary>
        /// The list is empty until FillUnitList has run for an item.
        /// </summary>
        private async void BtnUnit_Clicked(object sender, EventArgs e)
        {
            List<string> treeVals = new List<string>();

            foreach (var pair in _unitMap)
            {
                treeVals.Add(pair.Key);
            }

            TreeSelect ts = new TreeSelect(SetUnit, false, treeVals);
            await Navigation.PushAsync(ts);
        }

        /// <summary>
        /// The base unit goes in first with ID 0, followed by each unit whose masterID matches.
        /// TryAdd keeps the first ID when a unit name repeats.
        /// </summary>
        private async Task FillUnitList(string baseUnit, int masterID)
        {
            var units = await Globals.getAccUnitList();
            
            _unitMap.Clear();
            _unitMap.TryAdd(baseUnit, 0);

            foreach (var entry in units.accUnits)
            {
                if (entry.masterID == masterID)
                {
                    _unitMap.TryAdd(entry.unitName, entry.unitID);
                }
            }
        }

        /// <summary>
        /// Called both by TreeSelect and by SetInfo; the value is cast directly to BinEntry.
        /// </summary>
        private async Task LocationSet(object newValue)
        {
            _bin = (BinEntry)newValue;
            btnLocation.SetInputText(_bin.description, "Select...");
        }

        private async void BtnLocation_Clicked(object sender, EventArgs e)
        {
            // Locations come from the LocationListController type instead of a string list.
            TreeSelect ts = new TreeSelect(LocationSet, false, typeof(BranoTor.FilteredListControllers.LocationListController));
            await Navigation.PushAsync(ts);
        }

        /// <summary>
        /// Clears choices from the top down. A category entry from another group clears the
        /// category. A part whose category or group no longer matches clears the part, description
        /// and unit. A description that belongs to another part clears the description and unit.
        /// The unit button is then set to the base unit of the first catalog item whose part ID
        /// matches the part text.
        /// </summary>
        async Task ValidateSelection()
        {
            if (!string.IsNullOrEmpty(btnGroup.GetInputText("-ALL-"))
                && GetCategorySelection() != null && GetCategorySelection().group != btnGroup.GetInputText("Select..."))
            {
                btnCategory.SetInputText("", "-ALL-");
            }

            if (!string.IsNullOrEmpty(btnCategory.GetInputText("-ALL-"))
                && GetPartIDSelection() != null && (GetPartIDSelection().category != btnCategory.GetInputText("Select...")
                || (!btnGroup.GetInputText("Select...").Equals("-ALL-") && !GetPartIDSelection().group.Equals(btnGroup.GetInputText("Select...")))))
            {
                btnPart.SetInputText("", "Select...");
                btnDescription.SetInputText("", "Select...");
                btnUnit.SetInputText("", "Select...");
            }

            if (!string.IsNullOrEmpty(btnPart.GetInputText("Select...")) && GetDescriptionSelection() != null && GetDescriptionSelection().partID != GetPartIDSelection().partID)
            {
                btnDescription.SetInputText("", "Select...");
                btnUnit.SetInputText("", "Select...");
            }

            string filter = btnPart.GetInputText("Select...");

            JobAccessoryList items = await GetItemsList();

            foreach (var item in items.jobAccs)
            {
                if (filter.Equals("-ALL-") || filter.Equals(item.partID))
                {
                    btnUnit.SetInputText(item.baseUnit, "Select...");
                    break;
                }
            }            
        }

        private JobAccessoryEntry GetDescriptionSelection()
        {
            return GetEntry(_descriptionMap, btnDescription.GetInputText("Select..."));
        }

        private JobAccessoryEntry GetPartIDSelection()
        {
            return GetEntry(_partMap, btnPart.GetInputText("Select..."));
        }

        private JobAccessoryEntry GetCategorySelection()
        {
            return GetEntry(_categoryMap, btnCategory.GetInputText("Select..."));
        }

        /// <summary>
        /// An unknown unit name gives ID 0 through default(int), which BuildAccessory treats as the
        /// base unit.
        /// </summary>
        private KeyValuePair<string, int> GetUnitSelection()
        {
            int unitID = GetEntry(_unitMap, btnUnit.GetInputText("Select..."));
            return new KeyValuePair<string, int>(btnUnit.GetInputText("Select..."), unitID);
        }

        /// <summary>
        /// Returns null for entries, or 0 for unit IDs, when the map does not contain the key.
        /// </summary>
        private T GetEntry<T>(Dictionary<string, T> map, string key)
        {
            if (map == null || !map.ContainsKey(key))
            { return default(T); }

            return map[key];
        }

        /// <summary>
        /// Returns false after showing a popup if the amount is not numeric or a required location
        /// is missing. Otherwise it fills _accessory, calls the callback and returns true.
        /// </summary>
        async Task<bool> BuildAccessory()
        {
            bool createAcc = false;
            double qty;

            //Ensure quantity is valid
            if (!double.TryParse(txtRequestedAmount.Text, out qty))
            { Popup.ShowMessage("Invalid Entry", "Quantity required", "Ok"); return false; }

            //Location required?
            if (_requireLocation && _bin == null)
            { Popup.ShowMessage("Invalid Entry", "Location required", "Ok"); return false; }

            if (_accessory == null)
            {
                _accessory = new JobAccRequestEntry();
                createAcc = true;
            }

            // A resolved description copies all catalog fields and converts the amount into base
            // units; for example, 3 entered with a unit quantity of 2000 is stored as 6000.
            if (GetDescriptionSelection() != null)
            {
                _accessory.masterID = GetDescriptionSelection().masterID;
                _accessory.group = GetDescriptionSelection().group;
                _accessory.category = GetDescriptionSelection().category;
                _accessory.partID = GetDescriptionSelection().partID;
                _accessory.description = GetDescriptionSelection().description;
                _accessory.baseUnit = GetDescriptionSelection().baseUnit;

                //Adjust quantity for unit selection (lbs instead of 2000qty for example)
                _accessory.unitID = GetUnitSelection().Value;
                int unitID = _accessory.unitID;
                double unitQuantity = unitID == 0 ? 1 : (await Globals.getAccUnitList()).getEntryWithID(unitID).quantity;
                
                // For a new entry with no catalog match, the button texts are stored as free-text
                // fields and the amount is used unchanged.
                qty = _accessory.quantity = qty * unitQuantity;
            }
            else if (createAcc)
            {
                //If no types were selected and an accessory was not passed in, meaning it needs to be created, set the generic values
                _accessory.masterID = 0;
                _accessory.group = btnGroup.GetInputText("-ALL-");
                _accessory.category = btnCategory.GetInputText("-ALL-");
                _accessory.partID = btnPart.GetInputText("Select...");
                _accessory.description = btnDescription.GetInputText("Select...");
                _accessory.baseUnit = btnUnit.GetInputText("Select...");
                _accessory.unitID = 0;
            }
            else
            {
                //Adjust quantity for unit selection (lbs instead of 2000qty for example)
                _accessory.unitID = GetUnitSelection().Value;
                int unitID = _accessory.unitID;
                double unitQuantity = unitID == 0 ? 1 : (await Globals.getAccUnitList()).getEntryWithID(unitID).quantity;

                qty = _accessory.quantity = qty * unitQuantity;
            }

            // In the free-text branch, this is the only place the quantity is stored.
            _accessory.quantity = qty;

            // When no bin is chosen, the entry keeps any binID it already had.
            if (_bin != null)
                _accessory.binID = _bin.id;
            
            _accessory.IsOneTimeItem = _accessory.partID == "New One-Time Item";

            // Runs before Submit pops the page and before Save-and-Next clears the form.
            if (_callAfter != null)
            {
                _callAfter(_accessory);
            }

            return true;
        }

        private async void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            if (await BuildAccessory())
            {
                await Navigation.PopAsync();
            }
        }
    }
}
