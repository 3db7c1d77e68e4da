/*
 * Builds a list of items whose status and location will be changed on the server, and sends it.
 * Items come from a typed barcode, the camera scanner or the Find Items page. Each barcode is
 * first recorded in `barcodes`, then resolved into a `BarcodeReadEventArgs`. `ProcessBarcode`
 * turns the result into `UpdateItem`s, which are merged into `mItems`, or into a status or bin
 * choice. `visibleList` is rebuilt from `mItems` after every change so the list view shows the
 * merged rows. Status and location are picked on pushed pages that call back into `StatusSet` and
 * `LocationSet`, and Update needs status, location and at least one item before it calls
 * `Server.updateItems`.
 */
using Acr.UserDialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using BranoTor.Utilities.Barcode;
using BranoTor.Objects;
using BranoTor.Extensions;
using ZXing.Net.Mobile.Forms;
using BranoTor.Helpers;
using BranoTor.Utilities;
using BranoTor.Enums;
using Xamarin.Forms.Xaml;
using BranoTor.UIObjects;

namespace BranoTor
{
    public partial class UpdateStatus : ContentPage
    {
        /// <summary>
        /// Static, so every instance of this page shares it; each constructor replaces it with a
        /// new controller that also becomes the page's BindingContext.
        /// </summary>
        static UpdateStatusController _usc;
        /// <summary>
        /// Last value read by the camera, kept so scanning the same code twice in a row shows no
        /// repeated "Duplicate" popup.
        /// </summary>
        private string _lastBarcode = "";
        private string _status;
        /// <summary>
        /// Set only through `LocationSet`; `BtnUpdate_Clicked` reads `_bin.id` after checking only
        /// that the location button has text.
        /// </summary>
        private BinEntry _bin;
        private ZXingScannerPage _scanPage;
        /// <summary>
        /// Display rows derived from `mItems`; they are snapshots, so any change to `mItems` must
        /// be followed by `UpdateVisibleList`.
        /// </summary>
        ObservableCollection<ItemObject> visibleList = new ObservableCollection<ItemObject>();
		/// <summary>
		/// Keyed by `UpdateItem.ToString()`, so two items with the same key merge into one row with
		/// their quantities added.
		/// </summary>
		Dictionary<string, UpdateItem> mItems = new Dictionary<string, UpdateItem>();

		/// <summary>
		/// Every barcode entered so far; the value stays null until a lookup has run, and its
		/// `handled` flag tells `LookupAll` whether the lookup still needs doing.
		/// </summary>
		Dictionary<string, BarcodeReadEventArgs> barcodes = new Dictionary<string, BarcodeReadEventArgs>();

		public UpdateStatus()
        {
            InitializeComponent();

            BindingContext = _usc = new UpdateStatusController();

            btnAddItem.Clicked += BtnAddItem_Clicked;
            btnUpdate.Clicked += BtnUpdate_Clicked;
            btnLocation.Clicked += BtnLocation_Clicked;
            btnStatus.Clicked += BtnStatus_Clicked;
            lstItems.ItemSelected += LstItems_ItemSelected;

            // Each cell binds to the `Item`, `Qty` and `Description` properties of an `ItemObject`
            // in `visibleList`.
            DataTemplate dt = new DataTemplate(typeof(ItemCell));
            dt.SetBinding(ItemCell.ItemProperty, "Item");
            dt.SetBinding(ItemCell.QtyProperty, "Qty");
            dt.SetBinding(ItemCell.DescriptionProperty, "Description");
            lstItems.ItemTemplate = dt;
            lstItems.ItemsSource = visibleList;
            lstItems.HasUnevenRows = true;
            lstItems.SeparatorColor = Hue.ValnebexRed;
        }

        /// <summary>
        /// Callback for the `TreeSelect` page and for scanned bin barcodes; the value must be a
        /// `BinEntry` or the cast throws.
        /// </summary>
        async Task LocationSet(Object newValue)
        {
            _bin = (BinEntry)newValue;
            btnLocation.SetInputText(_bin.description, "Select...");
        }

        /// <summary>
        /// Callback for the status picker and for scanned status barcodes; expects a string.
        /// </summary>
        void StatusSet(Object newValue)
        {
            _status = (string)newValue;
            btnStatus.SetInputText(_status, "Select...");
        }

        /// <summary>
        /// Works out one combined `ItemType` from the types in `mItems` so the status list can be
        /// filtered. Asset plus Fabricated gives `AssetAndFabricated`, and Accessory plus
        /// Fabricated gives `AccessoryAndFabricated`. All three types fall back to `Undefined`, and
        /// so does an empty list.
        /// </summary>
        private async void BtnStatus_Clicked(object sender, EventArgs e)
        {
            ItemType type = ItemType.Undefined;
            List<ItemType> allTypes = new List<ItemType>();
            foreach (KeyValuePair<string, UpdateItem> i in mItems)
            {
                if (!allTypes.Contains(i.Value.type))
                {
                    allTypes.Add(i.Value.type);
                }
            }
            if (allTypes.Contains(ItemType.Asset))
                type = ItemType.Asset;
            if (allTypes.Contains(ItemType.Accessory))
            {
                if (type == ItemType.Asset)
                    type = ItemType.AssetAndAccessory;
                else
                    type = ItemType.Accessory;
            }
            if (allTypes.Contains(ItemType.Fabricated))
            {
                if (type == ItemType.Asset)
                    type = ItemType.AssetAndFabricated;
                else if (type == ItemType.Accessory)
                    type = ItemType.AccessoryAndFabricated;
                else if (type == ItemType.AssetAndAccessory)
                    type = ItemType.Undefined;
                else
                    type = ItemType.Fabricated;

            }
            // The combined type is handed to `StatusListController` as its constructor argument;
            // the chosen value comes back through `StatusSet`.
            var page = new FilteredInput(StatusSet, btnStatus.GetInputText(), false, typeof(FilteredListControllers.StatusListController), new object[] { type });
            await Navigation.PushAsync(page);
        }

        async void BtnLocation_Clicked(object sender, EventArgs e)
        {
            var page = new TreeSelect(LocationSet, false, typeof(FilteredListControllers.LocationListController));
            await Navigation.PushAsync(page);
        }

        /// <summary>
        /// Clearing the selection at the end raises this event again with a null item, which the
        /// first check ignores.
        /// </summary>
        private async void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;
            string choice;
            // Only fabricated items offer "Set Quantity"; other items can only be deleted.
            if (((ItemObject)e.SelectedItem).Type == ItemType.Fabricated)
            {
                choice = await DisplayActionSheet(((ItemObject)e.SelectedItem).Item, "Cancel", "Delete Item", "Set Quantity");
            }
            else
            {
                choice = await DisplayActionSheet(((ItemObject)e.SelectedItem).Item, "Cancel", "Delete Item");
            }
            if (choice.Equals("Delete Item"))
                RemoveItem((ItemObject)e.SelectedItem);
            else if (choice.Equals("Set Quantity"))
            {
                int qty;
                var input = await Popup.GetSingleInput("Enter new quantity", ((ItemObject)e.SelectedItem).Item, "Submit", "Cancel");
                if (!String.IsNullOrEmpty(input))
                {
                    if (int.TryParse(input, out qty))
                    {
                        // Only positive integers are accepted; input such as "0", "-2" or "abc"
                        // leaves the quantity unchanged without a message.
                        if (qty > 0)
                        {
                            ItemObject obj = (ItemObject)e.SelectedItem;
                            // The edit goes into `mItems` through the row's key, and the list is
                            // rebuilt because the row itself is a copy.
                            mItems[obj.Key].quantity = qty;
                            UpdateVisibleList();
                        }
                    }
                }
            }
            lstItems.SelectedItem = null;
        }

        /// <summary>
        /// Opens a new scanner page and keeps scanning paused until the user dismisses the focus
        /// hint, then turns scanning on.
        /// </summary>
        private async Task ScanItem()
        {
            _scanPage = ValnebexHelpers.DefaultScannerPage();

            // Handlers are attached to each new page instance; `_scanPage` always points at the
            // latest one.
            _scanPage.OnScanResult += ScanPage_OnScanResult;

            _scanPage.Disappearing += _scanPage_Disappearing;
            _scanPage.Title = "Scan Item";

            await Navigation.PushAsync(_scanPage);
            _scanPage.IsScanning = false;

            await Popup.ShowMessage("Start Scan", "If needed, tap on the screen to adjust focus", "Start");

            _scanPage.IsScanning = true;

        }

        /// <summary>
        /// When the scanner closes, the torch is switched off and every barcode collected during
        /// scanning is looked up, since scan results are added without an immediate lookup.
        /// `LookupAll` runs without being awaited.
        /// </summary>
        private void _scanPage_Disappearing(object sender, EventArgs e)
        {
            if (_scanPage != null)
            {
                _scanPage.IsTorchOn = false;
            }
            LookupAll();
        }

        private async Task LookupAll()
        {
            // Iterates over a copy because `LookupBarcode` writes back into `barcodes`, which
            // would break enumeration of the live dictionary.
            foreach (var kvp in barcodes.ToList<KeyValuePair<string, BarcodeReadEventArgs>>())
            {
                // Skips barcodes that already have a visible row and those whose earlier lookup
                // was marked handled; a null value means no lookup has run yet.
                if (!visibleList.Any(x => kvp.Key.Equals(x.Barcode)))
                {
                    if (kvp.Value == null || !kvp.Value.handled)
                        await LookupBarcode(kvp.Key);
                }
            }
        }

        private async void BtnUpdate_Clicked(object sender, EventArgs e)
        {
            // Checks run in order (status, then location, then items), and the first missing entry
            // stops the send.
            if (String.IsNullOrEmpty(btnStatus.GetInputText()))
            {
                await Popup.ShowMessage("Missing Entry", $"Status must be set", "Ok");
                return;
            }
            if (String.IsNullOrEmpty(btnLocation.GetInputText()))
            {
                await Popup.ShowMessage("Missing Entry", $"Location must be set", "Ok");
                return;
            }
            if (mItems.Count == 0)
            {
                await Popup.ShowMessage("Missing Entry", $"Items must be added", "Ok");
                return;
            }
            Popup.ShowLoading("Sending");
            List<UpdateItem> listToSend = new List<UpdateItem>();
            foreach (KeyValuePair<string, UpdateItem> i in mItems)
            {
                listToSend.Add(i.Value);
            }
            // The project is taken from the first item only; the count check above guarantees
            // there is one.
            string res = await Server.updateItems(listToSend, _status, _bin.id, listToSend[0].project);
            Popup.HideLoading();
            // Only the exact reply "OK" counts as success, and the page then closes. On failure
            // the page closes only when the dialog returns false.
            if (res.Equals("OK"))
            {
                await Popup.ShowMessage("Update Status", $"An update request has been sent to the server.", "Ok");
                await Navigation.PopAsync();
            }
            else
            {
                bool answer = await Popup.ShowMessage("Failed", $"Failed to updated status on the server.", "Back", "Menu");
                if (!answer)
                    await Navigation.PopAsync();
            }
        }

        private async void BtnAddItem_Clicked(object sender, EventArgs e)
        {
            var choice = await Popup.DisplayChoice("Entry Type", "", "Find Items", "Scan Barcode", "Manual Barcode");
            switch (choice)
            {
                case "Manual Barcode":
                    await ManualEntry();
                    break;
                case "Find Items":
                    // `CheckStatus` returns the chosen items through `ResultsFound`.
                    var check = new CheckStatus(ResultsFound, true);
                    check.Title = "Find Items";
                    await Navigation.PushAsync(check);
                    break;
                case "Scan Barcode":
                    await ScanItem();
                    break;
            }
        }

        /// <summary>
        /// A null result means nothing was chosen. `EndRefresh` for the `BeginRefresh` here is
        /// called by `UpdateVisibleList` through `addItems`.
        /// </summary>
        void ResultsFound(List<UpdateItem> foundItems)
        {
            if (foundItems == null)
                return;
            lstItems.BeginRefresh();
            // No barcode args are passed, so these items keep whatever `scannedBarcode` they
            // already carry.
            addItems(foundItems, null);
        }

        private async Task ManualEntry()
        {
            var value = await Popup.GetSingleInput("", "Enter Item Number", "Submit", "Cancel");
            value = value.Trim(true);
            // Typed entries are looked up straight away, whereas camera scans wait until the
            // scanner page closes.
            if (!String.IsNullOrEmpty(value))
                AddBarcode(value, true);
        }

        /// <summary>
        /// Reads that arrive while scanning is paused are dropped. Otherwise scanning pauses, the
        /// barcode is recorded, and scanning resumes after 2 seconds. For example, reading A, then
        /// A, then B, then A shows "Added A", nothing, "Added B" and then "Duplicate A".
        /// </summary>
        private void ScanPage_OnScanResult(Result result)
        {
            if (!_scanPage.IsScanning)
                return;

            Device.BeginInvokeOnMainThread(async () =>
            {
                if (result != null && result.Text != null)
                {
                    string value = result.Text.Trim(true);
                    _scanPage.IsScanning = false;
                    if (await AddBarcode(value, false))
                    {
                        await Popup.ShowMessage("Scanned", $"Added: {value}", "Ok");
                    }
                    else if (!value.Equals(_lastBarcode))
                    {
                        await Popup.ShowMessage("Scanned", $"Duplicate: {value}", "Ok");
                    }
                    _lastBarcode = value;
                    await Task.Delay(2000);
                    _scanPage.IsScanning = true;
                }
            });
        }

        /// <summary>
        /// Used while a lookup is running so that adding or sending cannot start halfway through.
        /// </summary>
        void SetButtonsEnabled(bool enabled)
        {
            btnAddItem.IsEnabled = enabled;
            btnUpdate.IsEnabled = enabled;
        }

        /// <summary>
        /// Returns true only for a barcode not seen before; the new entry starts with a null value
        /// until looked up.
        /// </summary>
        async Task<bool> AddBarcode(string value, bool immediateLookup)
        {
            if (!barcodes.ContainsKey(value))
            {
                barcodes.TryAdd(value, null);
                if (immediateLookup)
                {
                    await LookupBarcode(value);
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Removes the row and its merged item, but the `barcodes` entry remains, so entering that
        /// barcode again is reported as a duplicate.
        /// </summary>
        void RemoveItem(ItemObject item)
        {
            visibleList.Remove(item);
            mItems.Remove(item.Key);
        }

        /// <summary>
        /// Disables the buttons and shows the refresh indicator during the lookup; the `finally`
        /// block restores both even if the lookup throws.
        /// </summary>
        async Task LookupBarcode(string barcode)
        {
            SetButtonsEnabled(false);
            lstItems.BeginRefresh();
            try
            {
                BarcodeReadEventArgs bar = new BarcodeReadEventArgs();
                await bar.InitAsync("camera", barcode, true);
                // Stored before processing so the `handled` flag set by `ProcessBarcode` is seen
                // by later `LookupAll` passes.
                barcodes[barcode] = bar;
                await ProcessBarcode(bar);
            }
            finally
            {
                lstItems.EndRefresh();
                SetButtonsEnabled(true);
            }
        }

        public async Task ProcessBarcode(BarcodeReadEventArgs e)
        {
            try
            {
                // A `Job` is checked first, whatever its barcode type. Each of its assets becomes
                // an Asset `UpdateItem` tagged with the job's name and id.
                if (e.scannedItem != null && e.scannedItem is Job)
                {
                    Job job = (Job)e.scannedItem;
                    foreach (var asset in job.assets)
                    {
                        UpdateItem ui = new UpdateItem();
                        ui.type = ItemType.Asset;
                        ui.quantity = asset.quantity;
                        ui.barcode = asset.barcode;
                        ui.description = asset.description;
                        ui.shortDescription = asset.barcode;
                        ui.dbID = asset.assetID;
                        ui.job = job.name;
                        ui.jobID = job.dbID;
                        addItems(ui, e);
                    }
                    // The popup is not awaited; the job's accessories are not added.
                    if (job.accessories.Count > 0)
                        Popup.ShowMessage("Accessories Skipped", "Accessories can only be added using a manifest or via Find Items.", "Ok");
                    e.handled = true;
                }

                // Nothing more happens once the job branch has handled the barcode.
                if (e.handled)
                    return;

                // Each branch marks the barcode as handled. A type not listed here leaves it
                // unhandled, so `LookupAll` will try it again.
                switch (e.type)
                {


                    case ScannedObjectType.MANIFEST:
                        Manifest m = (Manifest)e.scannedItem;
                        addItems(m.items, e);
                        e.handled = true;
                        break;
                    case ScannedObjectType.JOB_FILE:
                        addItems((List<UpdateItem>)e.scannedItem, e);
                        e.handled = true;
                        break;
                    case ScannedObjectType.ASSET:
                        AssetEntry a = (AssetEntry)e.scannedItem;
                        // For a single asset, the full update item is fetched from the server by
                        // the asset's id.
                        addItems(await Server.retrieveUpdateItemFromServer(ItemType.Asset, a.id), e);
                        e.handled = true;
                        break;
                    case ScannedObjectType.JOBINV:
                    case ScannedObjectType.FABRICATED:
                        // These types may carry either one item or a list, so the branch checks
                        // which it got.
                        if (e.scannedItem is UpdateItem)
                        {
                            addItems((UpdateItem)e.scannedItem, e);
                        }
                        else
                        {
                            addItems((List<UpdateItem>)e.scannedItem, e);
                        }
                        e.handled = true;
                        break;
                    case ScannedObjectType.UNKNOWN:
                        // An unrecognised barcode still gets a row: quantity 1, zero ids, and a
                        // description saying it must be checked on the server.
                        UpdateItem item = new UpdateItem();
                        item.type = ItemType.Undefined;
                        item.shortDescription = e.scannedBarcode;
                        item.description = "Need to Check Server";
                        item.quantity = 1;
                        item.dbID = 0;
                        item.projectID = 0;
                        item.barcode = e.barcode;
                        addItems(item, e);
                        e.handled = true;
                        break;
                    case ScannedObjectType.ASTATUS:
                        {
                            // For status barcodes the payload is an index into the status list for
                            // that item type; a value of 3 selects `lst[3]`, while 0 or less
                            // clears the status selection.
                            int val = (int)e.scannedItem;
                            if (val > 0)
                            {
                                var lst = await Lists.ValnebexStatusLists.GetListOfType(ItemType.Asset);
                                StatusSet(lst[val]);
                            }
                            else
                            {
                                btnStatus.SetInputText("", "Select...");
                            }
                            e.handled = true;
                        }
                        break;
                    case ScannedObjectType.INVSTATUS:
                        {
                            int val = (int)e.scannedItem;
                            if (val > 0)
                            {
                                var lst = await Lists.ValnebexStatusLists.GetListOfType(ItemType.Accessory);
                                StatusSet(lst[val]);
                            }
                            else
                            {
                                btnStatus.SetInputText("", "Select...");
                            }
                            e.handled = true;
                        }
                        break;
                    case ScannedObjectType.FABSTATUS:
                        {
                            int val = (int)e.scannedItem;
                            if (val > 0)
                            {
                                var lst = await Lists.ValnebexStatusLists.GetListOfType(ItemType.Fabricated);
                                StatusSet(lst[val]);
                            }
                            else
                            {
                                btnStatus.SetInputText("", "Select...");
                            }
                            e.handled = true;
                        }
                        break;
                    case ScannedObjectType.BIN:
                        {
                            var list = await Globals.getLocationList();
                            // The payload is an index into the bin list. The bin's id is saved to
                            // preferences before the location is shown.
                            BinEntry thisBin = list.bins[(int)e.scannedItem];
                            Globals.GetPreferences().updateItemsBinID = thisBin.id;
                            Globals.GetPreferences().Save();
                            await LocationSet(thisBin);
                            e.handled = true;
                        }
                        break;
                }

            }
            catch (Exception exc)
            {
                // A failure is passed to the error handler; if it happened before `handled` was
                // set, `LookupAll` will retry the barcode later.
                ValnebexErrorHandling.HandleError(exc);
            }
        }

        /// <summary>
        /// Wraps a single item in a list so every path goes through the same merge.
        /// </summary>
        void addItems(UpdateItem item, BarcodeReadEventArgs brea)
        {
            addItems(new List<UpdateItem> { item }, mItems.Count, brea);
        }

        void addItems(List<UpdateItem> items, BarcodeReadEventArgs brea = null)
        {
            addItems(items, mItems.Count, brea);
        }

        /// <summary>
        /// Stamps each item with the scanned barcode, if any, then merges it into `mItems` by its
        /// `ToString()` key. If the key already holds quantity 2 and the new item has 3, the row
        /// shows 5. Each merged item clears the status button text, so status must be chosen again
        /// before Update.
        /// </summary>
        private void addItems(List<UpdateItem> items, int startIndex, BarcodeReadEventArgs brea)
        {
            if (items != null)
            {
                if (items.Count > 0)
                {
                    foreach (UpdateItem i in items)
                    {
                        if (brea != null)
                            i.scannedBarcode = brea.barcode;
                        string key = i.ToString();
                        if (!mItems.ContainsKey(key))
                        {
                            mItems.TryAdd(key, i);
                        }
                        else
                        {
                            mItems[key].quantity = mItems[key].quantity + i.quantity;
                        }
                        btnStatus.SetInputText("", "Select...");
                    }
                }
            }
            // Runs even for a null or empty list, which also ends any refresh indicator a caller
            // started.
            UpdateVisibleList();
        }

        void UpdateVisibleList()
        {
            // Rebuilds all rows from scratch in `mItems` order, so deleted or edited items show
            // correctly.
            visibleList.Clear();
            foreach (var kvp in mItems)
            {
                ItemObject obj = new ItemObject();
                obj.Key = kvp.Key;
                obj.Barcode = kvp.Value.scannedBarcode;
                obj.Type = kvp.Value.type;
                // Fabricated rows show the barcode; all other rows show the short description.
                if (kvp.Value.type == ItemType.Fabricated)
                {
                    obj.Item = kvp.Value.barcode;
                }
                else
                {
                    obj.Item = kvp.Value.shortDescription;
                }
                // Quantity is converted to int for display.
                obj.Qty = ((int)kvp.Value.quantity).ToString();
                // A "Name" property takes the place of the description. Status and "LocDesc" are
                // added as extra lines when present.
                if (kvp.Value.property.ContainsKey("Name"))
                {
                    obj.Description = kvp.Value.property["Name"];
                }
                else
                {
                    obj.Description = kvp.Value.description;
                }
                if (!String.IsNullOrEmpty(kvp.Value.status))
                {
                    obj.Description += $" \nStatus: {kvp.Value.status}";
                }
                if (kvp.Value.property.ContainsKey("LocDesc"))
                {
                    obj.Description += $" \nLoc: {kvp.Value.property["LocDesc"]}";
                }
                visibleList.Add(obj);
            }
            // Ends the refresh indicator started by `LookupBarcode` or `ResultsFound`.
            lstItems.EndRefresh();
        }
    }

    /// <summary>
    /// Page binding context; `ScanBarcode` runs a one-off scan and passes the text to the callback,
    /// or an empty string when the scan returns null.
    /// </summary>
    public class UpdateStatusController
    {
        public async Task ScanBarcode(Action<string> AfterScan)
        {
            var scanner = new MobileBarcodeScanner();
            var result = await scanner.Scan();
            AfterScan(result != null ? result.Text : "");
        }
    }
}
