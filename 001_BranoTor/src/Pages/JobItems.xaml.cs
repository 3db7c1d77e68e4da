/*
 * Shows a job's accessories and assets as a list and lets the user add items through forms, a
 * camera scanner or typed item numbers, and edit or delete rows. Every change goes through
 * AddOrUpdateItem or RemoveItem, which edit the job's accessories and assets lists and then save
 * the current job. Camera scans are only collected into the barcodes list while the scanner is
 * open. They are looked up when the scanner page disappears, and each lookup opens an asset form
 * whose callback feeds back into AddAsset. The three action buttons are disabled while a scan or
 * entry is in progress and are re-enabled when it finishes.
 */
using Plugin.LocalNotification;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ZXing;

using BranoTor.Extensions;
using BranoTor.Enums;
using BranoTor.Helpers;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Utilities;
using BranoTor.Utilities.Barcode;

namespace BranoTor
{
    public partial class JobItems : ContentPage
    {
        #region Members

        /// <summary>
        /// A new scanner page is created for each camera session, and its result and disappearing
        /// handlers are attached to that new page.
        /// </summary>
        private ZXing.Net.Mobile.Forms.ZXingScannerPage _scanPage;

        /// <summary>
        /// The job being edited; its accessories and assets lists are the data behind the visible
        /// list and are changed in place.
        /// </summary>
        private Job _job;

        /// <summary>
        /// The text of the previous camera read. It starts empty, so the first duplicate read
        /// always shows its popup.
        /// </summary>
        private string _lastBarcode = "";

        /// <summary>
        /// A record of every barcode that's been scanned or typed since the camera was last opened (no need to check the list every time)
        /// </summary>
        private List<string> barcodes = new List<string>();

        /// <summary>
        /// The visible item list in the UI
        /// </summary>
        private ObservableCollection<ItemObject> visibleList = new ObservableCollection<ItemObject>();

        #endregion

        #region UI Functions

        /// <summary>
        /// Builds the list template and binds it to visibleList, then fills the list from the job.
        /// </summary>
        public JobItems(Job job)
        {
            InitializeComponent();
            _job = job;
            Title = job.name;

            btnAddAsset.Clicked += BtnAddAsset_Clicked;
            btnAddAcc.Clicked += BtnAddAcc_Clicked;
            btnScanItem.Clicked += BtnScanItem_Clicked;

            lstItems.ItemSelected += LstItems_ItemSelected;

            // Setup visible list
            var dt = new DataTemplate(typeof(ItemCell));
            // Each cell property binds to the ItemObject property of the same name.
            dt.SetBinding(ItemCell.ItemProperty, "Item");
            dt.SetBinding(ItemCell.QtyProperty, "Qty");
            dt.SetBinding(ItemCell.DescriptionProperty, "Description");
            lstItems.ItemTemplate = dt;
            lstItems.ItemsSource = visibleList;
            lstItems.SeparatorColor = Hue.ValnebexRed;
            // The connection is checked only once, here; the button does not reappear if a
            // connection comes up later.
            btnScanItem.IsVisible = Server.hasConnection;    // barcode lookup / add isn't possible unless we can talk to the server
            UpdateVisibleList();
        }

        /// <summary>
        /// The form gets AddAccessory as its callback and uses the job name as its title.
        /// </summary>
        private async void BtnAddAcc_Clicked(object sender, EventArgs e)
        {
            AddAccessoryForm page = new AddAccessoryForm(AddAccessory, false);
            page.Title = _job.name;
            await Navigation.PushAsync(page);
        }

        /// <summary>
        /// A null second argument opens the asset form with nothing prefilled, unlike the
        /// scanned-barcode path in ProcessBarcode.
        /// </summary>
        private async void BtnAddAsset_Clicked(object sender, EventArgs e)
        {
            AddAssetForm page = new AddAssetForm(AddAsset, null);
            page.Title = _job.name;
            await Navigation.PushAsync(page);
        }

        /// <summary>
        /// Add a new accessory from a callback
        /// </summary>
        /// <param name="accessory"></param>
        private async void AddAccessory(JobAccRequestEntry accessory)
        {
            // Accessories match on part, unit and, for one-time items only, description. For
            // example, adding 2 of a part already held as 3 makes the existing entry 5.
            var entry = _job.accessories.FirstOrDefault(x => x.partID == accessory.partID && x.unitID == accessory.unitID && (!x.IsOneTimeItem || x.description == accessory.description));
            if (entry == null)
            {
                entry = accessory;
            }
            else
            {
                entry.quantity += accessory.quantity;
            }
            // A new entry is appended by AddOrUpdateItem. For an existing entry, AddOrUpdateItem
            // finds the same object and writes back the quantity just summed.
            await AddOrUpdateItem(entry);
        }

        /// <summary>
        /// Add a new asset from a callback
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="qty"></param>
        private async void AddAsset(AssetRequestEntry asset, int qty)
        {
            // Assets match on type ID alone, so scanning two assets of the same type merges them
            // into one row.
            var entry = _job.assets.FirstOrDefault(x => x.typeID == asset.typeID);
            if (entry == null)
            {
                entry = asset;
                entry.quantity = qty;
            }
            else
            {
                entry.quantity += qty;
            }
            await AddOrUpdateItem(entry);
        }

        /// <summary>
        /// Present the user with an option of removing or editing this item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end fires this event again with null, which is ignored
            // here.
            if (e.SelectedItem == null)
                return;

            var choice = await DisplayActionSheet(
                ((ItemObject)e.SelectedItem).Item,
                "Cancel", "Delete Item", new string[] { "Adjust Quantity" });
            if (choice.Equals("Delete Item"))
            {
                await RemoveItem((ItemObject)e.SelectedItem);
            }
            else 
            if (choice.Equals("Adjust Quantity"))
            {
                await GetQuantity((ItemObject)e.SelectedItem);
            }
            // Deselecting the row lets the same row be tapped again later.
            lstItems.SelectedItem = null;
        }

        private async Task GetQuantity(ItemObject io)
        {
            int qty;
            var input = await Popup.GetSingleInput("Enter new quantity", io.Item, "Submit", "Cancel");
            // Only positive whole numbers are accepted. Input such as "0", "-1" or "abc" leaves
            // the quantity unchanged without any message.
            if (!String.IsNullOrEmpty(input) && Int32.TryParse(input, out qty) && qty > 0)
            {
                io.Qty = qty.ToString();
                // The edited ItemObject takes the ItemObject branch of AddOrUpdateItem, which
                // copies Qty back into the matching job entry.
                await AddOrUpdateItem(io);
            }
        }

        private async void BtnScanItem_Clicked(object sender, EventArgs e)
        {
            // The buttons stay disabled until the path finishes: Cancel re-enables them here, the
            // camera path in _scanPage_Disappearing, and the manual path in GetItemManually or
            // AddBarcode.
            SetButtonsEnabled(false);
            string value = await Popup.DisplayChoice("Barcode Entry", "Manual", new string[] { "Camera" });
            if (value.Equals("Cancel"))
            {
                SetButtonsEnabled(true);
                return;
            }
            else
            if (value.Equals("Camera"))
            {
                // The duplicate check is reset only when the camera opens, so manual entries since
                // the last camera session still count as duplicates.
                barcodes.Clear();
                _scanPage = ValnebexHelpers.DefaultScannerPage();
                _scanPage.OnScanResult += ScanPage_OnScanResult;
                _scanPage.Disappearing += _scanPage_Disappearing;
                _scanPage.Title = "Scan Item";
                await Navigation.PushAsync(_scanPage);

                // Scanning is held off until the user dismisses the focus hint. Reads that arrive
                // earlier are dropped by the IsScanning check in ScanPage_OnScanResult.
                _scanPage.IsScanning = false;
                await Popup.ShowMessage("Start Scan", "If needed, tap on the screen to adjust focus", "Start");
                _scanPage.IsScanning = true;
            }
            else
            {
                await GetItemManually();
            }
        }

        private async void _scanPage_Disappearing(object sender, EventArgs e)
        {
            // Turns the torch off when the scanner page disappears.
            if (_scanPage != null)
                _scanPage.IsTorchOn = false;

            // when done scanning, look up any barcodes that haven't already been added
            foreach (var barcode in barcodes.ToList())
            {
                // A barcode already shown in the list is skipped, so reopening the scanner does
                // not offer the same item again.
                if (!visibleList.Any(x => barcode.Equals(x.Barcode)))
                {
                    await LookupBarcode(barcode);
                }
            }
            SetButtonsEnabled(true);
        }

        private async Task GetItemManually()
        {
            // If the input is empty, or the value was already entered, the buttons are re-enabled
            // here. Otherwise AddBarcode re-enables them after its lookup.
            SetButtonsEnabled(false);
            string value = await Popup.GetSingleInput("", "Enter Item Number", "Submit", "Cancel");
            value = value.Trim(true);
            if (!String.IsNullOrEmpty(value))
            {
                if (!await AddBarcode(value, true))
                    SetButtonsEnabled(true);
            }
            else
                SetButtonsEnabled(true);
        }

        private void ScanPage_OnScanResult(Result result)
        {
            // This check is made on the scanner's callback thread before the main-thread work, so
            // reads after a pause has begun are dropped.
            if (!_scanPage.IsScanning)
                return;
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (result != null && result.Text != null)
                {
                    string resultText = result.Text.Trim(true);

                    // Need to stop scanning, because this becomes a delegate call, a second of which may occur before
                    // the user has a chance to view the popup;  once we know the status of the barcode read, we can
                    // resume scanning
                    _scanPage.IsScanning = false;
                    // Lookup is deferred to _scanPage_Disappearing so that several items can be
                    // scanned in one session without forms opening over the camera.
                    if (await AddBarcode(resultText, false)) // false, because the popup being displayed too often
                    {
                        await Popup.ShowMessage("Scanned", String.Format("Added: {0}", resultText), "Ok");
                    }
                    else
                    {
                        // A repeat of the same read stays quiet, while a duplicate of an earlier,
                        // different code is reported. For example, the sequence A, A, B, A shows
                        // Added A, Added B, then Duplicate A.
                        if (!resultText.Equals(_lastBarcode))
                        {
                            await Popup.ShowMessage("Scanned", String.Format("Duplicate: {0}", resultText), "Ok");
                        }
                    }
                    _lastBarcode = resultText;
                    await Task.Delay(2000);    // delay the next scan attempt by two seconds, to prevent rescanning the order
                    _scanPage.IsScanning = true;
                }
            });
        }

        /// <summary>
        /// Used to block new additions while a scan, manual entry or lookup is underway.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            btnScanItem.IsEnabled = enabled;
            btnAddAcc.IsEnabled = enabled;
            btnAddAsset.IsEnabled = enabled;
        }

        #endregion

        #region Logic

        /// <summary>
        /// Add a new barcode value to the list, look it up on the server
        /// </summary>
        private async Task<bool> AddBarcode(string value, bool immediateLookup)
        {
            if (!barcodes.Contains(value))
            {
                barcodes.Add(value);
                if (immediateLookup)
                {
                    await LookupBarcode(value);
                    SetButtonsEnabled(true);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Add a new item (or update and existing one) to the visible list and the job
        /// </summary>
        /// <param name="item"></param>
        private async Task AddOrUpdateItem(object item)
        {
            if (item is JobAccRequestEntry)
            {
                JobAccRequestEntry asItem = (JobAccRequestEntry)item;
                // Uses the same matching rule as AddAccessory, so an entry merged there is found
                // here, and only its quantity is overwritten.
                var entry = _job.accessories.FirstOrDefault(x => x.partID.Equals(asItem.partID) && x.unitID == asItem.unitID && (!x.IsOneTimeItem || x.description == asItem.description));

                if (entry != null)
                {
                    entry.quantity = asItem.quantity;
                }
                else
                {
                    _job.accessories.Add(asItem);
                }
            }
            else if (item is AssetRequestEntry)
            {
                AssetRequestEntry asItem = (AssetRequestEntry)item;
                var entry = _job.assets.FirstOrDefault(x => x.typeID.Equals(asItem.typeID));

                if (entry != null)
                {
                    entry.quantity = asItem.quantity;
                }
                else
                {
                    _job.assets.Add(asItem);
                }
            }
            else if (item is ItemObject)
            {
                // This is an edit from the user-selected event
                ItemObject asItem = (ItemObject)item;
                if (asItem.Type == ItemType.Accessory)
                {
                    // Maps the row back to its accessory using the strings written by
                    // UpdateVisibleList: Item holds partID and Key holds unitID as text.
                    var entry = _job.accessories.FirstOrDefault(x => x.partID.Equals(asItem.Item) && x.unitID.ToString() == asItem.Key && (!x.IsOneTimeItem || x.description == asItem.Description));
                    if (entry != null)
                    {
                        entry.quantity = Int32.Parse(asItem.Qty);
                    }
                }
                else
                if (asItem.Type == ItemType.Asset)
                {
                    // For asset rows, Item holds the type ID as text, so it is parsed back to an
                    // integer to find the entry.
                    int id = Int32.Parse(asItem.Item);
                    var entry = _job.assets.FirstOrDefault(x => x.typeID == id);
                    if (entry != null)
                    {
                        entry.quantity = Int32.Parse(asItem.Qty);
                    }
                }
            }

            await Globals.saveCurrentJob();
            UpdateVisibleList();
        }

        /// <summary>
        /// Remove an item from the visible list and from the job
        /// </summary>
        /// <param name="item"></param>
        private async Task RemoveItem(ItemObject item)
        {
            if (item.Type == ItemType.Accessory)
            {
                var entry = _job.accessories.FirstOrDefault(x => x.partID.Equals(item.Item) && x.unitID.ToString() == item.Key && (!x.IsOneTimeItem || x.description == item.Description));
                if (entry != null)
                {
                    _job.accessories.Remove(entry);
                }
            }
            else
            if (item.Type == ItemType.Asset)
            {
                // Assets are compared as text here, matching the string stored in Item by
                // UpdateVisibleList.
                var entry = _job.assets.FirstOrDefault(x => x.typeID.ToString().Equals(item.Item));
                if (entry != null)
                {
                    _job.assets.Remove(entry);
                }
            }
            visibleList.Remove(item);
            await Globals.saveCurrentJob();
        }

        /// <summary>
        /// This approach allows us to turn a barcode value into sometthing we can display on the jobe sheet
        /// </summary>
        /// <param name="barcode"></param>
        private async Task LookupBarcode(string barcode)
        {
            lstItems.BeginRefresh();
            var bar = new BarcodeReadEventArgs();
            await bar.InitAsync("camera", barcode, true);
            await ProcessBarcode(bar);
            lstItems.EndRefresh();
        }

        /// <summary>
        /// Handle a barcode read event
        /// </summary>
        /// <param name="e"></param>
        public async Task ProcessBarcode(BarcodeReadEventArgs e)
        {
            try
            {
                switch (e.type)
                {
                    case ScannedObjectType.ASSET_TYPE:
                        {
                            var at = (AssetTypeEntry)e.scannedItem;
                            AddAssetForm page = new AddAssetForm(AddAsset, new AssetRequestEntry(at.id, 0, at.description, 0, at.barcode));
                            page.Title = _job.name;
                            await Navigation.PushAsync(page);
                        }
                        break;
                    case ScannedObjectType.ASSET:
                        {
                            var asset = (AssetEntry)e.scannedItem;
                            AddAssetForm page = new AddAssetForm(AddAsset, new AssetRequestEntry(asset.typeID, asset.id, asset.description, 0, asset.barcode));
                            page.Title = _job.name;
                            await Navigation.PushAsync(page);
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the cast or the navigation is passed to the shared error
                // handler and is not rethrown.
                ValnebexErrorHandling.HandleError(ex, false);
            }
        }

        /// <summary>
        /// Rebuilds the whole list from the job, with accessories first and then assets. The string
        /// fields set here are the keys that RemoveItem and AddOrUpdateItem match against.
        /// </summary>
        private void UpdateVisibleList()
        {
            visibleList.Clear();
            foreach (var accItem in _job.accessories)
            {
                var item = new ItemObject();
                item.Type = ItemType.Accessory;
                item.Barcode = (accItem.barcode);
                item.Item = accItem.partID;
                // Only accessory rows get a Key, because accessories are matched by unit as well
                // as by part.
                item.Key = accItem.unitID.ToString();
                // The quantity is cast to int before it is shown, and GetQuantity parses this text
                // when the user edits it.
                item.Qty = ((Int32)accItem.quantity).ToString();
                item.Description = accItem.description;
                visibleList.Add(item);
            }
            foreach (var assetItem in _job.assets)
            {
                var item = new ItemObject();
                item.Type = ItemType.Asset;
                item.Barcode = (assetItem.barcode);
                item.Item = assetItem.typeID.ToString();
                item.Qty = ((Int32)assetItem.quantity).ToString();
                item.Description = assetItem.description;
                visibleList.Add(item);
            }
        }

        #endregion
    }
}
