/*
 * Edits one job across tabs for accessories, assets, fittings and job properties. Three observable
 * display lists are bound to the list views and rebuilt from the job's own collections after
 * changes. Item edits go through AddOrUpdateItem or RemoveItem, which change the job's lists, save
 * the current job through Globals and update the displayed rows. Barcodes come from the scanner
 * page or from typed entry. They are de-duplicated in a per-session list and looked up either at
 * once or when the scanner page disappears, and the lookup ends in the add-asset form. Property
 * edits are held in fields and written back to the job and saved whenever the page disappears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using BranoTor.Enums;
using BranoTor.Extensions;
using BranoTor.FilteredListControllers;
using BranoTor.Helpers;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Utilities;
using BranoTor.Utilities.Barcode;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;

namespace BranoTor
{
    public partial class JobTabPage : TabbedPage
    {
        /// <summary>
        /// Each constructor sets this, so it always points at the most recently created job page.
        /// </summary>
        public static JobTabPage Instance;

        /// <summary>
        /// Scanner page from the latest GetBarcode call, kept so the scan and disappearing handlers
        /// can toggle scanning and the torch.
        /// </summary>
        private ZXingScannerPage _scanPage = null;

        private Job _job;
        private ProjectEntry _project;
        private string _pressureClass;
        private DateTime _startDate;
        private DateTime _requestDate;

        /// <summary>
        /// Text from the previous scan result; a repeat of exactly this text produces no duplicate
        /// message.
        /// </summary>
        private string _lastBarcode = "";
        /// <summary>
        /// Barcodes gathered in the current scan session or by typed entry. GetBarcode clears it,
        /// AddBarcode uses it to reject repeats, and the scanner's disappearing handler walks it
        /// for lookups.
        /// </summary>
        private List<string> barcodes = new List<string>();

        /// <summary>
        /// These collections are the ItemsSource of the three lists, so UpdateVisibleList clearing
        /// and refilling them updates the screen directly.
        /// </summary>
        private ObservableCollection<ItemObject> visibleAccList = new ObservableCollection<ItemObject>();
        private ObservableCollection<ItemObject> visibleAssetList = new ObservableCollection<ItemObject>();
        private ObservableCollection<ItemObject> visibleFittingsList = new ObservableCollection<ItemObject>();

        /// <summary>
        /// Leaves _job null and wires no handlers. Only the XAML load and the remote-entry tab
        /// removal run, so anything that reads _job needs the Job constructor.
        /// </summary>
        public JobTabPage()
        {
            InitializeComponent();
            Instance = this;

            CheckREO();
        }

        public JobTabPage(Job j)
        {
            InitializeComponent();
            Instance = this;

            _job = j;
            this.Title = _job.name;
            this.BarBackgroundColor = Color.Silver;
            this.BarTextColor = Color.Black;

            // Events
            btnAddAcc.Clicked += BtnAddAcc_Clicked;
            btnAddAsset.Clicked += BtnAddAsset_Clicked;
            btnAddFitting.Clicked += BtnAddFitting_Clicked;

            btnTransmit1.Clicked += BtnTransmit_Clicked;
            btnTransmit2.Clicked += BtnTransmit_Clicked;
            btnTransmit3.Clicked += BtnTransmit_Clicked;
            btnTransmit4.Clicked += BtnTransmit_Clicked;

            // Job Accs List
            DataTemplate itemTemplate = new DataTemplate(typeof(ItemCell));
            // This single template is reused for the asset list, since accessories and assets both
            // display as ItemObject rows.
            itemTemplate.SetBinding(ItemCell.ItemProperty, "Item");
            itemTemplate.SetBinding(ItemCell.QtyProperty, "Qty");
            itemTemplate.SetBinding(ItemCell.DescriptionProperty, "Description");

            lstAccs.ItemTemplate = itemTemplate;
            lstAccs.ItemsSource = visibleAccList;
            lstAccs.SeparatorColor = Hue.ValnebexRed;
            lstAccs.HasUnevenRows = true;
            lstAccs.ItemSelected += LstAccs_ItemSelected;

            // Asset List
            lstAssets.ItemTemplate = itemTemplate;
            lstAssets.ItemsSource = visibleAssetList;
            lstAssets.SeparatorColor = Hue.ValnebexRed;
            lstAssets.HasUnevenRows = true;
            lstAssets.ItemSelected += LstAssets_ItemSelected;

            // Fittings List
            DataTemplate fittingTemplate = new DataTemplate(typeof(FittingCell));
            fittingTemplate.SetBinding(FittingCell.NumberProperty, "Number");
            fittingTemplate.SetBinding(FittingCell.ItemProperty, "Item");
            fittingTemplate.SetBinding(FittingCell.QtyProperty, "Qty");
            fittingTemplate.SetBinding(FittingCell.DescriptionProperty, "Description");
            fittingTemplate.SetBinding(FittingCell.ImageProperty, "Thumb");
            lstFittings.ItemTemplate = fittingTemplate;
            lstFittings.ItemsSource = visibleFittingsList;
            lstFittings.SeparatorColor = Hue.ValnebexRed;
            lstFittings.ItemSelected += LstFittings_ItemSelected;
            lstFittings.HasUnevenRows = true;

            // The lists and transmit labels need _job and the templates set above.
            // InitPropertiesTab wires the property buttons and defaults before LoadJobProperties,
            // which is started without being awaited, fills them from the job.
            UpdateVisibleList();
            UpdateTransmitButton();

            InitPropertiesTab();
            LoadJobProperties();
            CheckREO();
        }

        /// <summary>
        /// Remove Accessories and Assets tabs if REO is enabled
        /// </summary>
        private void CheckREO()
        {
            // Called from both constructors, so remote-entry-only users never see the accessory
            // and asset tabs whichever constructor built the page.
            if (Globals.GetPreferences().remoteEntryOnly == true)
            {
                Children.Remove(tabAssets);
                Children.Remove(tabJobAcc);
            }
        }

        private void InitPropertiesTab()
        {
            btnStartDate.Clicked += BtnStartDate_Clicked;
            btnRequestDate.Clicked += BtnRequestDate_Clicked;
            btnProject.Clicked += BtnProject_Clicked;
            btnPressureClass.Clicked += BtnPressureClass_Clicked;

            lblProject.SetRequired();
            lblJob.SetRequired();
            lblPressureClass.SetRequired();

            // SetDefaultPressure is async void, so the preset pressure class is applied once the
            // presets load. UpdateDates fills any unset date with the current time.
            SetDefaultPressure();
            UpdateDates();

            if (Globals.GetPreferences().remoteEntryOnly == true)
            {
                grpCustomer.IsVisible = false;
            }
        }

        private async void LstAssets_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end raises ItemSelected again with null; this guard
            // ignores that event. Clearing also lets the same row be tapped again.
            if (e.SelectedItem == null)
            {
                return;
            }

            string result = await DisplayActionSheet(((ItemObject)e.SelectedItem).Item, "Cancel", "Delete Item", "Adjust Quantity");
            if (result.Equals("Delete Item"))
            {
                await RemoveItem((ItemObject)e.SelectedItem);
            }
            else if (result.Equals("Adjust Quantity"))
            {
                await GetQuantity((ItemObject)e.SelectedItem);
            }

            lstAssets.SelectedItem = null;
        }

        private async void LstFittings_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            // Fitting rows are built in the same order as _job.fittings, so a row's position in
            // the display list is the index of its fitting.
            var index = visibleFittingsList.IndexOf((ItemObject)e.SelectedItem);
            var fitting = _job.fittings[index];

            if (fitting == null)
            {
                return;
            }

            string result = await DisplayActionSheet("", "Cancel", "Delete", "3D View", "Edit Fitting", "Copy Fitting");
            switch (result)
            {
                case "Delete":
                    // Deleting asks for confirmation first. The loading popup is hidden in finally
                    // whether or not the save or refresh throws.
                    bool delete = await Popup.ShowMessage("Delete Fitting", "Are you sure?", "Yes", "No");

                    if (delete == true)
                    {
                        Popup.ShowLoading("Removing");
                        try
                        {
                            _job.fittings.Remove(fitting);

                            await Globals.saveCurrentJob();

                            UpdateVisibleList();
                        }
                        catch (Exception ex)
                        {
                            ValnebexErrorHandling.HandleError(ex, false);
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
                        // Create Clone of item
                        _job.fittings.Add(await fitting.Clone());

                        await Globals.saveCurrentJob();

                        UpdateVisibleList();

                        // The clone was appended to the job, so after the rebuild it is the last
                        // row, which is scrolled into view.
                        lstFittings.ScrollTo(visibleFittingsList.Last(), ScrollToPosition.MakeVisible, true);

                        Popup.ShowToast("Copied!");
                    }
                    catch (Exception ex)
                    {
                        ValnebexErrorHandling.HandleError(ex, false);
                    }
                    finally
                    {
                        Popup.HideLoading();
                    }

                    break;

                case "3D View":
                    View3D pg3d = new View3D();
                    pg3d.Init(fitting, fitting.name);
                    await Navigation.PushAsync(pg3d);

                    break;

                case "Edit Fitting":
                    Popup.ShowLoading();
                    // A preference chooses between the picture-based wizard entry page and the
                    // plain linear entry page. Both are initialised with the fitting's setup, the
                    // job and the existing fitting.
                    if (Globals.GetPreferences().useFittingWizardEntry)
                    {
                        try
                        {
                            var entryPage = new LinearFittingEntryWithPicture();
                            entryPage.Init(await fitting.getSetup(), _job, fitting, false);
                            await Navigation.PushAsync(entryPage);
                        }
                        catch (Exception ex)
                        {
                            ValnebexErrorHandling.HandleError(ex, false);
                        }
                    }
                    else
                    {
                        try
                        {
                            var entryPage = new LinearFittingEntry();
                            entryPage.Init(await fitting.getSetup(), _job, fitting, false);
                            await Navigation.PushAsync(entryPage);
                        }
                        catch (Exception ex)
                        {
                            ValnebexErrorHandling.HandleError(ex, false);
                        }
                    }

                    // Reached after either branch, including when creating or pushing the entry
                    // page threw, so the loading popup doesn't stay up.
                    Popup.HideLoading();
                    break;
            }

            lstFittings.SelectedItem = null;
        }

        private async void LstAccs_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            string result = await DisplayActionSheet(((ItemObject)e.SelectedItem).Item, "Cancel", "Delete Item", "Edit Item");
            if (result.Equals("Delete Item"))
            {
                await RemoveItem((ItemObject)e.SelectedItem);
            }
            else if (result.Equals("Edit Item"))
            {
                ItemObject acc = (ItemObject)e.SelectedItem;
                // Key holds the unit ID as text (set in UpdateVisibleList), so parsing it recovers
                // the accessory's unitID.
                int unitID = int.Parse(acc.Key);

                // Accessories match on part and unit. One-time items must also have the same
                // description, so several one-time entries for one part can sit side by side in
                // the job.
                JobAccRequestEntry savedItem = _job.accessories.FirstOrDefault(x => x.partID == acc.Item && x.unitID == unitID && (x.IsOneTimeItem == false || x.description == acc.Description));

                // The form reports back through UpdateAccessory, which replaces the quantity
                // rather than adding to it.
                var accPage = new AddAccessoryForm(UpdateAccessory, savedItem);
                accPage.Title = this.Title;
                await Navigation.PushAsync(accPage);
            }

            lstAccs.SelectedItem = null;
        }

        private async void BtnTransmit_Clicked(object sender, EventArgs e)
        {
            // Checked first, so nothing is saved or sent while offline.
            if (Server.hasConnection == false)
            {
                Popup.ShowDisconnectedError("Can't transmit a job without a connection.");

                return;
            }

            bool stop = false;
            // A button reading ReTransmit (see UpdateTransmitButton) means the job was sent
            // before, so the user must confirm an overwrite. Cancelling skips both saving and
            // sending.
            if (((Button)sender).Text.Equals("Transmit") == false)
            {
                bool result = await Popup.ShowMessage("Overwrite Job", "This will overwite the job on the server, are you sure you want to continue?", "Overwrite", "Cancel");
                stop = result == false;
            }

            if (stop == false)
            {
                Popup.ShowLoading("Transmitting");

                await Globals.saveCurrentJob();

                // stop is false inside this block, so transmitJob is always passed true here.
                await Server.transmitJob(!stop);
                Popup.HideLoading();

                // With fitting verification skipped, the user is told that sending continues in
                // the background after the loading popup closes.
                if (Globals.GetPreferences().skipFittingVerification)
                {
                    await Popup.ShowMessage("Job Transmission Started", "Job will be transmitted to the server in the background.", "Ok");
                }
            }

            // Runs after every outcome, including a cancelled overwrite, and re-reads
            // _job.transmitted for the label.
            UpdateTransmitButton();
        }

        private void UpdateTransmitButton()
        {
            // All four transmit buttons share one label: ReTransmit once the job is marked
            // transmitted, Transmit otherwise.
            btnTransmit1.Text = btnTransmit2.Text = btnTransmit3.Text = btnTransmit4.Text = _job.transmitted == true ? "ReTransmit" : "Transmit";
        }

        private async void BtnAddFitting_Clicked(object sender, EventArgs e)
        {
            await GoToSelectNewFitting();
        }

        public async Task GoToSelectNewFitting()
        {
            await Navigation.PushAsync(new SelectFittingTabPage(_job));
        }

        private async Task<string> GetEntryType()
        {
            return await Popup.DisplayChoice("Entry Type:", "", "Scan Barcode", "Type Barcode", "Find Item");
        }

        private async void BtnAddAcc_Clicked(object sender, EventArgs e)
        {
            string choice = await GetEntryType();
            // Any result other than the three choices, such as a dismissed prompt, leaves the job
            // unchanged.
            switch (choice)
            {
                case "Scan Barcode":
                    // Scanned and typed barcodes both go through the shared lookup, and
                    // ProcessBarcode only acts on assets and asset types, whichever tab started
                    // the entry.
                    await GetBarcode();

                    break;

                case "Type Barcode":
                    await GetItemManually();

                    break;

                case "Find Item":
                    var accPage = new AddAccessoryForm(AddAccessory, false);
                    accPage.Title = _job.name;
                    await Navigation.PushAsync(accPage);

                    break;
            }
		}

        private async void BtnAddAsset_Clicked(object sender, EventArgs e)
        {
            string choice = await GetEntryType();
            switch (choice)
            {
                case "Scan Barcode":
                    await GetBarcode();

                    break;

                case "Type Barcode":
                    await GetItemManually();

                    break;

                case "Find Item":
                    var assetPage = new AddAssetForm(AddAsset);
                    assetPage.Title = _job.name;
                    await Navigation.PushAsync(assetPage);

                    break;
            }
		}

        /// <summary>
        /// Merges into an existing matching entry by adding quantities. For example, 3 already in
        /// the job plus 2 added gives 5, and AddOrUpdateItem then finds the same entry, writes that
        /// total and saves.
        /// </summary>
        private async void AddAccessory(JobAccRequestEntry accessory)
        {
            // Check to see if its already a part of the job
            var entry = _job.accessories.FirstOrDefault(x => x.partID == accessory.partID && x.unitID == accessory.unitID && (x.IsOneTimeItem == false || x.description == accessory.description));
            if (entry == null)
            {
                entry = accessory;
            }
            else
            {
                entry.quantity += accessory.quantity;
            }

            await AddOrUpdateItem(entry);
        }

        /// <summary>
        /// Same matching as AddAccessory, but the quantity is replaced: an entry of 3 edited to 2
        /// ends at 2.
        /// </summary>
        private async void UpdateAccessory(JobAccRequestEntry accessory)
        {
            // Check to see if its already a part of the job
            var entry = _job.accessories.FirstOrDefault(x => x.partID == accessory.partID && x.unitID == accessory.unitID && (x.IsOneTimeItem == false || x.description == accessory.description));
            if (entry == null)
            {
                entry = accessory;
            }
            else
            {
                entry.quantity = accessory.quantity;
            }

            await AddOrUpdateItem(entry);
        }

        /// <summary>
        /// Assets merge by type ID only. A new entry takes qty as its quantity; an existing one
        /// grows by it, so 4 plus 1 gives 5.
        /// </summary>
        private async void AddAsset(AssetRequestEntry asset, int qty)
        {
            // Check to see if its already a part of the job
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
        /// Only positive whole numbers are accepted. Empty, non-numeric, zero or negative input
        /// leaves the quantity alone; otherwise AddOrUpdateItem copies Qty onto the matching job
        /// entry.
        /// </summary>
        private async Task GetQuantity(ItemObject io)
        {
            string result = await Popup.GetSingleInput("Enter new quantity", io.Item, "Submit");
            if (string.IsNullOrEmpty(result) == false && int.TryParse(result, out int value) && value > 0)
            {
                io.Qty = value.ToString();
                await AddOrUpdateItem(io);
            }
        }

        /// <summary>
        /// When the scanner closes, the torch is turned off and each barcode gathered in the
        /// session is looked up in turn, unless a row with that barcode is already shown as an
        /// accessory or asset. Iterating a ToList copy keeps later changes to barcodes during the
        /// awaits from breaking the loop.
        /// </summary>
        private async void _scanPage_Disappearing(object sender, EventArgs e)
        {
            if (_scanPage != null)
            {
                _scanPage.IsTorchOn = false;
            }

            foreach (string barcode in barcodes.ToList())
            {
                if (visibleAccList.Any(x => barcode.Equals(x.Barcode)) == false && visibleAssetList.Any(x => barcode.Equals(x.Barcode)) == false)
                {
                    await LookupBarcode(barcode);
                }
            }

            SetButtonsEnabled(true);
        }

        /// <summary>
        /// Starts a fresh scan session: it clears collected barcodes, builds a new scanner page and
        /// subscribes both handlers.
        /// </summary>
        private async Task GetBarcode()
        {
            barcodes.Clear();
            _scanPage = ValnebexHelpers.DefaultScannerPage();
            _scanPage.OnScanResult += ScanPage_OnScanResult;
            _scanPage.Disappearing += _scanPage_Disappearing;

            _scanPage.Title = "Scan Item";
            await Navigation.PushAsync(_scanPage);
            // Scanning stays off until the user dismisses the start prompt, so focus can be
            // adjusted first and no result arrives behind the prompt.
            _scanPage.IsScanning = false;

            await Popup.ShowMessage("Start Scan", "If needed, tap on the screen to adjust focus", "Start");
            _scanPage.IsScanning = true;
        }

        private async Task GetItemManually()
        {
            // The add buttons stay disabled during input and lookup. AddBarcode re-enables them
            // after an immediate lookup; otherwise the branches below do it when nothing was
            // added.
            SetButtonsEnabled(false);
            string result = await Popup.GetSingleInput("", "Enter Item Number", "Submit");
            result = result.Trim(true);

            if (string.IsNullOrEmpty(result) == false)
            {
                if (await AddBarcode(result, true) == false)
                {
                    SetButtonsEnabled(true);
                }
            }
            else
            {
                SetButtonsEnabled(true);
            }
        }

        private void ScanPage_OnScanResult(ZXing.Result result)
        {
            // For some reason, the result method seems to run asynchornously, this solves the dumplicate barcode issue
            if (_scanPage.IsScanning == false)
            {
                // Results that arrive while scanning is paused for a previous result are dropped
                // here.
                return;
            }

            // Handling runs on the main thread. Scanning is paused until two seconds after the
            // message is dismissed, so repeated reads of the same code in that window are ignored.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The camera will sometimes raise the OnScanResult event twice without the barcode text ever clearing, this gets around that issue
                if (result != null && result.Text != null)
                {
               
                    string resultText = result.Text.Trim(true);
                    
                    _scanPage.IsScanning = false;
                    // Passing false defers the lookup until the scanner page disappears, so
                    // several codes can be collected in one session.
                    if (await AddBarcode(resultText, false))
                    {
                        await Popup.ShowMessage("Scanned", $"Added: {resultText}", "Ok");
                    }
                    else if (resultText.Equals(_lastBarcode) == false) // Patch for an issue where the scan page does not clear the result text after the last result event
                    {
                        await Popup.ShowMessage("Scanned", $"Duplicate: {resultText}", "Ok");
                    }

                    // Scanning A then A again shows nothing the second time, because it matches
                    // this last text. Scanning A, B, then A shows "Duplicate: A", because A is in
                    // the session list but isn't the last text.
                    _lastBarcode = resultText;

                    await Task.Delay(2000);
                    _scanPage.IsScanning = true;
                }
            });
        }

        /// <summary>
        /// Only the accessory and asset add buttons are toggled; the fitting and transmit buttons
        /// keep their state.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            btnAddAcc.IsEnabled = enabled;
            btnAddAsset.IsEnabled = enabled;
        }

        /// <summary>
        /// Returns false, without a lookup, for a barcode already collected in this session. A new
        /// barcode is recorded and, when immediateLookup is set, looked up at once and the buttons
        /// re-enabled.
        /// </summary>
        private async Task<bool> AddBarcode(string value, bool immediateLookup)
        {
            if (barcodes.Contains(value) == false)
            {
                barcodes.Add(value);

                if (immediateLookup == true)
                {
                    await LookupBarcode(value);
                    SetButtonsEnabled(true);
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts three shapes. Job accessory and asset entries are matched with the same keys
        /// used elsewhere and either overwrite the existing quantity or are appended when new. An
        /// ItemObject row only updates an existing entry's quantity from its Qty text and never
        /// adds one. Every path ends by saving the job and rebuilding the display lists.
        /// </summary>
        private async Task AddOrUpdateItem(object item)
        {
            if (item is JobAccRequestEntry)
            {
                // Update the JobAccRequestEntry object
                var parsed = (JobAccRequestEntry)item;
                var listItem = _job.accessories.FirstOrDefault(x => x.partID.Equals(parsed.partID) && x.unitID == parsed.unitID && (x.IsOneTimeItem == false || x.description == parsed.description));
                if (listItem != null)
                {
                    listItem.quantity = parsed.quantity;
                }
                else
                {
                    _job.accessories.Add(parsed);
                }
            }
            else if (item is AssetRequestEntry)
            {
                // Update the AssetRequestEntry object
                var parsed = (AssetRequestEntry)item;
                var listItem = _job.assets.FirstOrDefault(x => x.typeID.Equals(parsed.typeID));
                if (listItem != null)
                {
                    listItem.quantity = parsed.quantity;
                }
                else
                {
                    _job.assets.Add(parsed);
                }
            }
            else if (item is ItemObject)
            {
                // Convert and call above methods
                var parsed = (ItemObject)item;
                if (parsed.Type == ItemType.Accessory)
                {
                    // Row fields are text, so the unit ID is compared as a string here, and Qty
                    // must parse as an int or int.Parse throws.
                    var listItem = _job.accessories.FirstOrDefault(x => x.partID.Equals(parsed.Item) && x.unitID.ToString() == parsed.Key && (x.IsOneTimeItem == false || x.description == parsed.Description));
                    if (listItem != null)
                    {
                        listItem.quantity = int.Parse(parsed.Qty);
                    }
                }
                else if (parsed.Type == ItemType.Asset)
                {
                    // Item holds the asset type ID as text from UpdateVisibleList; a non-numeric
                    // value makes Int32.Parse throw.
                    int id = Int32.Parse(parsed.Item);
                    var listItem = _job.assets.FirstOrDefault(x => x.typeID == id);

                    if (listItem != null)
                    {
                        listItem.quantity = int.Parse(parsed.Qty);
                    }
                }
            }

            await Globals.saveCurrentJob();

            UpdateVisibleList();
        }

        private async Task RemoveItem(ItemObject item)
        {
            // Update the JobAccRequestEntry object
            if (item.Type == ItemType.Accessory)
            {
                // Uses the same part, unit and one-time description rule as the other accessory
                // lookups, comparing the unit ID as text against Key.
                var listItem = _job.accessories.FirstOrDefault(x => x.partID.Equals(item.Item) && x.unitID.ToString() == item.Key && (x.IsOneTimeItem == false || x.description == item.Description));
                if (listItem != null)
                {
                    _job.accessories.Remove(listItem);
                }
            }
            // Update the AssetRequestEntry object
            else if (item.Type == ItemType.Asset)
            {
                var listItem = _job.assets.FirstOrDefault(x => x.typeID.ToString().Equals(item.Item));
                if (listItem != null)
                {
                    _job.assets.Remove(listItem);
                }
            }

            // The row is removed from both display lists instead of rebuilding them; only the list
            // that holds it changes.
            visibleAccList.Remove(item);
            visibleAssetList.Remove(item);

            await Globals.saveCurrentJob();
        }

        /// <summary>
        /// Shows both lists' refresh indicators while the barcode is resolved. The lookup is tagged
        /// with the camera source even for typed barcodes, and the result is then passed to
        /// ProcessBarcode.
        /// </summary>
        private async Task LookupBarcode(string barcode)
        {
            lstAccs.BeginRefresh();
            lstAssets.BeginRefresh();

            var readEvent = new BarcodeReadEventArgs();
            await readEvent.InitAsync("camera", barcode, true);
            await ProcessBarcode(readEvent);

            lstAccs.EndRefresh();
            lstAssets.EndRefresh();
        }

        public async Task ProcessBarcode(BarcodeReadEventArgs e)
        {
            try
            {
                // A scanned asset or asset type opens the add-asset form, prefilled from the
                // scanned record. An asset type passes its own id as the type ID and 0 where a
                // scanned asset passes its id. Other types are ignored, and errors are reported
                // without being rethrown.
                switch (e.type)
                {
                    case ScannedObjectType.ASSET:
                        var asset = (AssetEntry)e.scannedItem;
                        var aPage = new AddAssetForm(AddAsset, new AssetRequestEntry(asset.typeID, asset.id, asset.description, 0, asset.barcode));
                        aPage.Title = _job.name;
                        await Navigation.PushAsync(aPage);

                        break;

                    case ScannedObjectType.ASSET_TYPE:
                        var assetType = (AssetTypeEntry)e.scannedItem;
                        var AtPage = new AddAssetForm(AddAsset, new AssetRequestEntry(assetType.id, 0, assetType.description, 0, assetType.barcode));
                        AtPage.Title = _job.name;
                        await Navigation.PushAsync(AtPage);

                        break;
                }
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleError(ex, false);
            }
        }

        /// <summary>
        /// Rebuilds all three lists from scratch in the job's order. Because this is async void,
        /// callers carry on before the fitting rows, which each wait for their setup, have all been
        /// added.
        /// </summary>
        public async void UpdateVisibleList()
        {
            visibleAccList.Clear();
            visibleAssetList.Clear();
            visibleFittingsList.Clear();

            foreach (var a in _job.accessories)
            {
                var i = new ItemObject()
                {
                    Type = ItemType.Accessory,
                    Barcode = a.barcode,
                    Item = a.partID,
                    Key = a.unitID.ToString(),
                    Qty = ((int)a.quantity).ToString(),
                    Description = a.description
                };

                visibleAccList.Add(i);
            }

            foreach (var a in _job.assets)
            {
                var i = new ItemObject()
                {
                    Type = ItemType.Asset,
                    Barcode = a.barcode,
                    Item = a.typeID.ToString(),
                    Qty = ((int)a.quantity).ToString(),
                    Description = a.description
                };

                visibleAssetList.Add(i);
            }

            // Fitting rows are numbered from 1, so three fittings show as 1, 2 and 3, matching the
            // positions that LstFittings_ItemSelected uses.
            int fitIndex = 0;
            foreach (var f in _job.fittings)
            {
                FittingObject fit = new FittingObject()
                {
                    Number = ++fitIndex,
                    Thumb = LoadImageForSetup(await f.getSetup()),
                    Type = ItemType.Fabricated,
                    Item = f.GetName(),
                    Qty = f.GetQuantity().ToString(),
                    Description = f.GetDescription()
                };
                visibleFittingsList.Add(fit);
            }
        }

        private ImageSource LoadImageForSetup(FittingSetup fs)
        {
            try
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    // On Android the folder and image are joined with an underscore and the folder
                    // is lowercased; for example, folder Elbows and image e1.png give
                    // elbows_e1.png. Other platforms use folder/image. Any exception yields null,
                    // so the row has no thumbnail.
                    return ImageSource.FromFile($"{fs.fittingImageFolder.ToLower()}_{fs.fittingImage}");
                }
                else
                {
                    return ImageSource.FromFile($"{fs.fittingImageFolder}/{fs.fittingImage}");
                }
            }
            catch { }

            return null;
        }


		#region Properties Tab

		/// <summary>
		/// Picks the project whose ID or name equals the job's id; with no match the project
		/// display keeps its current text. Dates read from the job go through UpdateDates, which
		/// replaces default dates with the current time.
		/// </summary>
		public async Task LoadJobProperties()
		{
			// Load Project
			ProjectEntry p = (await Globals.getProjectList()).projects.FirstOrDefault(x => x.projectID.Equals(_job.id) || x.name.Equals(_job.id));
			this.Title = _job.name;
			if (p != null)
			{
				ProjectSet(p);
			}

			// Load Job
			txtJob.Text = _job.name;

			// Load Pressure Class
			PressureClassSet(_job.pressureClass);

			// Load Customer
			txtCustomer.Text = _job.customer;

			// Load Dates
			_startDate = _job.startDate;
			_requestDate = _job.requestedDate;
			UpdateDates();

			// Load Comments
			txtComments.Text = _job.comments;

			// This prevents the user from changing the project and job after its created
			btnProject.IsEnabled = false;
			txtJob.IsEnabled = false;
		}

		private void PressureClassSet(object newValue)
		{
			// Used both as a FilteredInput callback and directly, so the selected value is cast to
			// string before trimming.
			_pressureClass = ((string)newValue).Trim(true);
			btnPressureClass.SetInputText(_pressureClass, "Select...");
		}

		private async void BtnPressureClass_Clicked(object sender, EventArgs e)
		{
			var page = new FilteredInput(PressureClassSet, btnPressureClass.GetInputText("Select..."), false, typeof(PressureClassFilteredListController));
			await Navigation.PushAsync(page);
		}

		private void ProjectSet(object newValue)
		{
			_project = (ProjectEntry)newValue;
			// A null selection leaves the previous project text on the button. A blank name falls
			// back to the project ID as the label.
			if (_project == null)
			{
				return;
			}

			string value = _project.name.Trim(true);
			if (string.IsNullOrEmpty(value))
			{
				value = _project.projectID.ToString();
			}

			btnProject.SetInputText(value, "Select...");
		}

		private async void BtnProject_Clicked(object sender, EventArgs e)
		{
			var page = new FilteredInput(ProjectSet, btnProject.GetInputText("Select..."), true, typeof(ProjectFilteredListController));
			await Navigation.PushAsync(page);
		}

		private async void BtnRequestDate_Clicked(object sender, EventArgs e)
		{
			_requestDate = await ValnebexDatePicker.Show("Request Date", _requestDate);
			UpdateDates();
		}

		private void UpdateDates()
		{
			// Unset dates become the current time before display. Both buttons use the current
			// culture's short date pattern.
			if (_startDate == default)
			{
				_startDate = DateTime.Now;
			}

			if (_requestDate == default)
			{
				_requestDate = DateTime.Now;
			}

			btnStartDate.Text = _startDate.ToString("d");
			btnRequestDate.Text = _requestDate.ToString("d");
		}

		private async void BtnStartDate_Clicked(object sender, EventArgs e)
		{
			_startDate = await ValnebexDatePicker.Show("Start Date", _startDate);
			UpdateDates();
		}

		private async void SetREOProject()
		{
			// Remote entry only users get a dedicated project that is auto-created if it doesn't already exsist, this makes everything else in this object are easier to manage
			string projectName = string.Format("CustomerEntry_{0}", Globals.GetPreferences().userName);
			// The project name is CustomerEntry_ followed by the user name, so user abc gets
			// CustomerEntry_abc. It is matched exactly among existing projects and created when
			// missing.
			var projects = (await Globals.getProjectList()).projects;

			// See if that project already exists
			var p = projects.FirstOrDefault(x => x.name.Equals(projectName));

			// If not, create it
			if (p == null)
			{
				p = await Globals.CreateNewProject(projectName);
			}
			ProjectSet(p);
		}

		private async void SetDefaultPressure()
		{
			// Awaits the presets and then applies their default pressure class; callers don't wait
			// for this.
			FittingsSetup presets = await Globals.getPresets();
			PressureClassSet(presets.defaultPressure);
		}

		#endregion Properties Tab

		protected override void OnDisappearing()
		{
			// Runs whenever the page hides, including when another page is pushed over it. It
			// copies the property-tab fields onto the job and saves it, so edits survive
			// navigation.
			Device.BeginInvokeOnMainThread(async () =>
			{
				// Prepare new object to be transmitted/saved
				_job.pressureClass = _pressureClass;
				_job.customer = txtCustomer.Text.Trim(true);
				_job.startDate = _startDate;
				_job.requestedDate = _requestDate;
				_job.comments = txtComments.Text.Trim(true);
				await Globals.saveCurrentJob();
			});
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // One second after the page appears, raises a single Height property change; returning
            // false stops the timer after that one run.
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                OnPropertyChanged(VisualElement.HeightProperty.PropertyName);
                return false;
            });
        }
    }
}
