/*
 * A page for building a shop or field manifest from scanned, typed, searched or hand-entered
 * items, then sending it to the server with a project and a location bin. Scanned codes go into a
 * dictionary first and are looked up when the scanner page closes, while typed codes are looked up
 * at once. ProcessBarcode sends each lookup result down a path based on its type. The resulting
 * items build up in a dictionary keyed by each item's ToString, and UpdateVisibleList rebuilds the
 * bound list from that dictionary after every change. The selected project is the project button's
 * text, resolved through a map of display strings, and addItems uses it to reject items from other
 * projects.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using BranoTor.Extensions;
using BranoTor.FilteredListControllers;
using BranoTor.Helpers;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Utilities;
using BranoTor.Utilities.Barcode;
using System.Xml.Linq;
using Microsoft.AppCenter.Analytics;

namespace BranoTor
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CreateManifest : ContentPage
	{
		/// <summary>
		/// Keyed by trimmed barcode text. The value stays null until a lookup finishes, and
		/// LookupAll reads its handled flag to decide whether that code still needs a lookup.
		/// </summary>
		private Dictionary<string, BarcodeReadEventArgs> barcodes = new Dictionary<string, BarcodeReadEventArgs>();
		/// <summary>
		/// Bound as the list's ItemsSource and rebuilt wholesale from _items, so edits must go to
		/// _items and then call UpdateVisibleList.
		/// </summary>
		private ObservableCollection<ItemObject> visibleList = new ObservableCollection<ItemObject>();
		/// <summary>
		/// Destination bin sent on submit; submit refuses while this is null.
		/// </summary>
		private BinEntry _bin;
		/// <summary>
		/// Keyed by "[projectID]: name" strings. A project shown on the button but missing from
		/// this map counts as no project.
		/// </summary>
		private Dictionary<string, ProjectEntry> _projectsMap = new Dictionary<string, ProjectEntry>();
		private List<BinEntry> _allBins = new List<BinEntry>();
		/// <summary>
		/// Keyed by CreateManifestItem.ToString(); ItemObject.Key carries the same key so a tapped
		/// row maps back to its item.
		/// </summary>
		private Dictionary<string, CreateManifestItem> _items = new Dictionary<string, CreateManifestItem>();
		private ZXingScannerPage _scanPage;
		/// <summary>
		/// Last code read by the camera, used to stop repeated "Duplicate" popups for a code held
		/// in view.
		/// </summary>
		private string _lastBarcode;
		private bool _isFieldManifest;
		/// <summary>
		/// True when the current project was picked automatically from an asset, which lets a later
		/// non-asset item from another project replace it instead of being skipped.
		/// </summary>
		private bool _projectSetFromAsset = false;
		/// <summary>
		/// Key of the item whose pick location is being chosen, read later by the SetItemLocation
		/// callback.
		/// </summary>
		private string _pickLocationKey;

		public CreateManifest (bool isFieldManifest)
		{
			InitializeComponent ();
			_isFieldManifest = isFieldManifest;
			this.Title = _isFieldManifest ? "Field Manifest" : "Shop Manifest";
			btnProject.Clicked += BtnProject_Clicked;
			btnLocation.Clicked += BtnLocation_Clicked;
			btnAdd.Clicked += BtnAdd_Clicked;
			btnSubmit.Clicked += BtnSubmit_Clicked;
			lstItems.ItemSelected += LstItems_ItemSelected;
			// The cell's properties bind to the ItemObject property names filled in by
			// UpdateVisibleList.
			DataTemplate dt = new DataTemplate (typeof (ItemCell));
			dt.SetBinding (ItemCell.ItemProperty,"Item");
			dt.SetBinding (ItemCell.QtyProperty,"Qty");
			dt.SetBinding (ItemCell.DescriptionProperty,"Description");
			lstItems.ItemTemplate = dt;
			lstItems.ItemsSource = visibleList;
			lstItems.SeparatorColor = Hue.ValnebexRed;
			lstItems.HasUnevenRows = true;
			if (_isFieldManifest)
			{
				lblManifestType.Text = "Sets status: \"At Job Site\"";
			}
			else
			{
				lblManifestType.Text = "Sets status: \"Loaded For Delivery\"";
			}
			// Not awaited because a constructor cannot await, so _bin and _allBins stay empty
			// until the location list returns.
			LoadDefaultBin();
		}

		private async Task LoadDefaultBin()
		{
			// The default bin preference is kept separately for field and shop manifests. If no
			// bin matches the stored id, _bin stays null.
			var binID = _isFieldManifest ? Globals.GetPreferences().materialReceiptBinID : Globals.GetPreferences().manifestBinID;
			LocationList list = await Globals.getLocationList();
			_allBins = list.bins;
			_bin = _allBins.FirstOrDefault(x => x.id == binID);
			btnLocation.SetInputText(_bin?.description);

		}

		private async void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			if (e.SelectedItem == null)
			{
				return;
			}
			ItemObject io = (ItemObject)e.SelectedItem;
			CreateManifestItem cmi = _items[io.Key];
			var opts = new List<string>();
			opts.Add("Clear All");
			opts.Add("Set Quantity");
			// A pick location is offered only for accessory types, because only they carry a
			// pickBinID shown in the list.
			if (cmi.type == Enums.ItemType.Accessory || cmi.type == Enums.ItemType.AccessoryUnallocated)
			{
				opts.Add("Set Pick Location");

			}
			// "Delete Item" is passed as the destructive button, so it appears apart from the
			// other options.
			string action = await DisplayActionSheet("", "Cancel", "Delete Item", opts.ToArray());
			if (action == null)
			{
				// A dismissed sheet returns null. Mapping it to "" lets the switch fall through
				// with no action.
				action = "";
			}
			switch (action)
			{
				case "Delete Item":
					// The code stays in barcodes, so scanning it again reports a duplicate instead
					// of re-adding it.
					_items.Remove(io.Key);
					UpdateVisibleList();
					break;
				case "Set Pick Location":
					_pickLocationKey = io.Key;
					TreeSelect nextPage = new TreeSelect(SetItemLocation, false, typeof(LocationListController));
					await this.Navigation.PushAsync(nextPage);
					break;
				case "Set Quantity":
					await SetQuantity(cmi, cmi.quantity);
					break;
				case "Clear All":
					_items.Clear();
					// Clearing barcodes as well allows every code to be scanned again.
					barcodes.Clear();
					UpdateVisibleList();
					break;
			}
			// Resetting the selection lets the same row be tapped again, since ItemSelected fires
			// only when the selection changes.
			lstItems.SelectedItem = null;
		}

		private async Task SetItemLocation(object newValue)
		{
			// A cancelled choice leaves the pick bin unchanged but still refreshes the list.
			if (newValue != null)
			{
				BinEntry bin = (BinEntry)newValue;
				_items[_pickLocationKey].pickBinID = bin.id;
			}
            UpdateVisibleList();
		}

		private async void BtnSubmit_Clicked(object sender, EventArgs e)
		{
			// The checks run in order (project, then location, then items), so only the first
			// missing piece is reported.
			if (GetSelectedProject() == null)
			{
				Popup.ShowMessage("Project Missing", "You must set a project", "Ok");
				return;
			}
            if (_bin == null)
            {
                Popup.ShowMessage("Location Missing", "You must set a location", "Ok");
				return;
            }
			if (_items.Count < 1)
			{
				Popup.ShowMessage("Empty Manifest", "You cannot create a manifest with no items", "Ok");
				return;
			}
			Popup.ShowLoading("Generating Manifest");
			var centralItems = new List<CreateManifestItem>();
			foreach (KeyValuePair<string, CreateManifestItem> item in _items)
            {
				centralItems.Add(item.Value);
            }
			try
			{
				// Only on success does the page close. On an exception the error is reported and
				// the page stays with its items so the user can retry.
				await Server.createManifestThread(_isFieldManifest, GetSelectedProject().id, "", centralItems, _bin.id);
                await Popup.ShowMessage("Manifest Started", "Manifest will be generated in the background.", "Ok");
                await this.Navigation.PopAsync();
			}
			catch (Exception ex)
			{
				ValnebexErrorHandling.HandleError(ex);
			}
			finally
			{
				Popup.HideLoading();
			}
		}

		private async void BtnAdd_Clicked(object sender, EventArgs e)
		{
			string result = await Popup.DisplayChoice("Entry Type","",new string[] { "Add Accessory","Find Items","Scan Barcode","Manual Barcode" });
			switch (result)
			{
				case "Manual Barcode":
					await GetItemManually();
					break;
				case "Find Items":
					// The current project text is passed as the search default.
					CheckStatus nextPage = new CheckStatus(ResultsFound, false, defaultProject: (btnProject.GetInputText()));
					nextPage.Title = "Find Items";
					await this.Navigation.PushAsync(nextPage);
					break;
				case "Scan Barcode":
					await ScanItem();
					break;
				case "Add Accessory":
					// A placeholder request whose only meaningful argument is the last one, the
					// remembered pick location for this manifest type.
					JobAccRequestEntry fakeEntry = new JobAccRequestEntry(0, false, "", 0, 0, "", "", "", _isFieldManifest ? Globals.GetPreferences().materialReceiptPickLocation : Globals.GetPreferences().manifestPickLocation) ;
					AddAccessoryForm accForm = new AddAccessoryForm(AddAccessory, fakeEntry);
					accForm.Title = this.Title;
					await this.Navigation.PushAsync(accForm);
					break;
			}
		}
		private async Task ScanItem()
		{
			_scanPage = ValnebexHelpers.DefaultScannerPage();
			_scanPage.OnScanResult += ScanPage_OnScanResult;
			_scanPage.Disappearing += _scanPage_Disappearing;
			_scanPage.Title = "Scan Item";
			await Navigation.PushAsync(_scanPage);
			// Scanning stays paused while the prompt is shown, because OnScanResult ignores
			// results while IsScanning is false. Codes are only collected here; they are looked up
			// when the page disappears.
			_scanPage.IsScanning = false;
			await Popup.ShowMessage("Start Scan", "If needed, tap on the screen to adjust focus", "Start");
			_scanPage.IsScanning = true;
		}

		private async Task GetItemManually()
		{
			string input = await Popup.GetSingleInput("", "Enter Item Number", "Submit", "Cancel");
			input = input.Trim(true);
			if (!string.IsNullOrEmpty(input))
			{
				// Typed codes are looked up immediately, unlike camera codes, which wait for the
				// scanner to close.
				AddBarcode(input, true);
			}
		}

		private void _scanPage_Disappearing(object sender, EventArgs e)
		{
			if (_scanPage != null)
			{
				_scanPage.IsTorchOn = false;
			}
			// Closing the scanner triggers the lookup of every code collected while it was open.
			LookupAll();
		}

		private async void LookupAll()
		{
            try
            {
                // A snapshot is iterated because lookups change barcodes: values are replaced, and
                // unknown codes are removed.
                foreach (var kp in barcodes.ToList())
                {
                    // A code is skipped if a row already shows it or its earlier lookup was
                    // handled. An exception stops the remaining lookups.
                    if (!visibleList.Any(x => kp.Key.Equals(x.Barcode)))
                    {
                        if (kp.Value == null || !kp.Value.handled)
                            await LookupBarcode(kp.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleError(ex);
            }
		}

		private void ScanPage_OnScanResult(ZXing.Result result)
		{
			// Results that arrive while paused (during a popup or the 2-second cooldown) are
			// dropped.
			if (!_scanPage.IsScanning)
			{
				return;
			}
			Device.BeginInvokeOnMainThread(async () =>
			{
                if (result != null && result.Text != null)
                {
                    string resultText = result.Text.Trim(true);
                    _scanPage.IsScanning = false;
                    // Example: scan A shows "Added", A again shows nothing (duplicate but equal to
                    // the last code), B shows "Added", then A shows "Duplicate".
                    if (await AddBarcode(resultText, false))
					{
						await Popup.ShowMessage("Scanned", $"Added: {resultText}", "Ok");
					}
					else
					{
						if (!resultText.Equals(_lastBarcode))
						{
							await Popup.ShowMessage("Scanned", $"Duplicate: {resultText}", "Ok");
						}
					}
					_lastBarcode = resultText;
                    // The cooldown keeps the camera from reading the same code again immediately
                    // after the popup closes.
                    await Task.Delay(2000);
                    _scanPage.IsScanning = true;
                }
            });
		}

        private async Task<bool> AddBarcode(string value, bool immediateLookup)
        {
            // Returns true only for a code not seen before. The value starts as null to mark it as
            // not yet looked up.
            if (!barcodes.ContainsKey(value))
            {
                barcodes.TryAdd(value, null);
                if (immediateLookup)
                {
                    await LookupBarcode(value);
                }
                return true;
            }
            return false;
        }

        private async Task LookupBarcode(string barcode)
        {
            // Add and Submit are disabled during the lookup so the item set is not submitted or
            // changed halfway through.
            SetButtonsEnabled(false);
            lstItems.BeginRefresh();
            try
            {
                BarcodeReadEventArgs bar = new BarcodeReadEventArgs();
                await bar.InitAsync("camera", barcode, true);
                // The lookup result is stored only if the code is still tracked, and it is stored
                // before processing so ProcessBarcode can set its handled flag on the same object.
                if (barcodes.ContainsKey(barcode))
                {
                    barcodes[barcode] = bar;
                }
                await ProcessBarcode(bar);
            }
            finally
            {
                // EndRefresh also runs on failure, so the list spinner never stays on.
                lstItems.EndRefresh();
                SetButtonsEnabled(true);
            }
        }

        private void SetButtonsEnabled(bool value)
        {
            btnAdd.IsEnabled = value;
            btnSubmit.IsEnabled = value;
        }

        private void ResultsFound(List<UpdateItem> foundItems)
		{
			// A null result from the search page means nothing was chosen.
			if (foundItems == null)
			{
				return;
			}
            List<CreateManifestItem> newList = new List<CreateManifestItem>();
			foreach (UpdateItem item in foundItems)
			{
				// A field manifest accepts only items "Loaded for Delivery", and a shop manifest
				// only "Staged" ones; others are silently dropped.
				if ((_isFieldManifest && !item.status.Equals("Loaded for Delivery")) || (!_isFieldManifest && !item.status.Equals("Staged")))
				{
					continue;
				}
				// Items with the same barcode in one batch are merged. Example: X with quantity 2
				// and X with quantity 3 become one X with quantity 5.
				var itemFromNewList = newList.FirstOrDefault(x => x.barcode == item.barcode);
				if (itemFromNewList == null)
				{
					newList.Add(new CreateManifestItem(item));
				}
				else
				{
					itemFromNewList.quantity += (float)item.quantity;
				}
			}
			lstItems.BeginRefresh();
			addItems(newList);
		}

		private async void AddAccessory(JobAccRequestEntry accessory)
		{
			var cmi = new CreateManifestItem(Enums.ItemType.AccessoryUnallocated, accessory.partID, accessory.description, (float)accessory.quantity, accessory.masterID, 0, accessory.barcode);
			// The chosen pick bin is also saved as the default for the next accessory on this
			// manifest type.
			cmi.pickBinID = accessory.binID;
			if (_isFieldManifest)
			{
				Globals.GetPreferences().materialReceiptPickLocation = accessory.binID;
            }
            else
            {
                Globals.GetPreferences().manifestPickLocation = accessory.binID;
            }
			Globals.GetPreferences().Save();
			await addItems(cmi);
		}

		private async Task LocationSet(object newValue)
		{
			// A null location is allowed; it then saves 0 as the default bin id.
			_bin = (BinEntry)newValue;
			btnLocation.SetInputText(_bin?.description);

			// save this location as the default bin (for actual shop location). 
			if (_isFieldManifest)
			{
				Globals.GetPreferences().materialReceiptBinID = _bin?.id ?? 0;
			}
			else
			{
				Globals.GetPreferences().manifestBinID = _bin?.id ?? 0;
			}
			Globals.GetPreferences().Save();
		}

		private async void BtnLocation_Clicked(object sender, EventArgs e)
		{
			TreeSelect nextPage = new TreeSelect(LocationSet, false, typeof(LocationListController));
			await this.Navigation.PushAsync(nextPage);
		}

		private async void BtnProject_Clicked(object sender, EventArgs e)
		{
			ProjectList list = await Globals.getProjectList();
			List<String> results = new List<string>();
			// The map is rebuilt from the full project list so every choice offered can be
			// resolved back to a ProjectEntry.
			_projectsMap.Clear();
			foreach (ProjectEntry item in list.projects)
			{
				results.Add(AddProjectToMap(item));
			}
			TreeSelect nextPage = new TreeSelect(SetProject, false, results);
			await Navigation.PushAsync(nextPage);
			// Cleared so an explicitly chosen project is never swapped out by a later item.
			_projectSetFromAsset = false;
		}

		private string AddProjectToMap(ProjectEntry pe)
		{
			string desc = $"[{pe.projectID}]: {pe.name}";
			// When two projects produce the same display string, the first one stays in the map.
			if (!_projectsMap.ContainsKey(desc))
			{
				_projectsMap.TryAdd(desc, pe);
			}
			return desc;
		}

		public async Task SetProject(object newValue)
		{
			if (newValue == null)
			{
				return;
			}
			string desc = (string)newValue;
			if (string.IsNullOrEmpty(desc))
			{
				return;
			}
			btnProject.SetInputText(desc);
			// After a project is set, the button and label are hidden, so the project cannot be
			// changed from this page.
			btnProject.IsVisible = false;
			lblProject.IsVisible = false;
			this.Title = $"Manifest ({desc})";
		}

        public async Task ProcessBarcode(BarcodeReadEventArgs e)
        {
            try
            {
                ScannedObjectType type = e.type;
                object scannedItem = e.scannedItem;
                // For BIN, PROJECT, JOB_ACC and UNIT, scannedItem is a row index into a cached
                // list; for the other types it is the object itself. Setting handled keeps
                // LookupAll from repeating the lookup.
                switch (type)
                {
                    case ScannedObjectType.BIN:
						// The bin is saved as the default, then resolved again through the bin
						// index map. A bin with id 0 clears the location.
						BinEntry bin = _allBins[(int)scannedItem];
						if(_isFieldManifest)
						{
							Globals.GetPreferences().materialReceiptBinID = bin.id;
						}
						else
						{
							Globals.GetPreferences().manifestBinID = bin.id;
						}
						Globals.GetPreferences().Save();
						LocationSet(bin.id == 0 ? null : _allBins[Globals.getBinIndexMap()[bin.id]]);
                        e.handled = true;
                        break;
                    case ScannedObjectType.PROJECT:
						// A scanned project applies only when none is selected yet.
						if (GetSelectedProject() == null || GetSelectedProject().id == 0)
						{
							ProjectList lst = await Globals.getProjectList();
							await SetProjectById(lst.projects[(int)scannedItem].id);
						}
                        e.handled = true;
                        break;
                    case ScannedObjectType.JOB_FILE:
                        await GroupAndAdd((List<UpdateItem>)scannedItem);
                        e.handled = true;
                        break;
                    case ScannedObjectType.MANIFEST:
                        Manifest man = (Manifest)scannedItem;
                        await GroupAndAdd(man.items);
                        e.handled = true;
                        break;
                    case ScannedObjectType.ASSET:
                        AssetEntry asset = (AssetEntry)scannedItem;
                        await addItems(new CreateManifestItem(Enums.ItemType.Asset, "ASSET", asset.description, 1, asset.id, 0, asset.barcode));
                        e.handled = true;
                        break;
                    case ScannedObjectType.UNKNOWN:
                        Popup.ShowMessage("Unknown Barcode", $"{e.barcode} skipped", "Ok");
                        // Removing an unknown code lets it be scanned again, and it is never
                        // marked handled.
                        barcodes.Remove(e.barcode);
                        break;
                    case ScannedObjectType.JOBINV:
                    case ScannedObjectType.FABRICATED:
                        // A single item is added directly; otherwise the result is a list and is
                        // grouped by job file first.
                        if (scannedItem is UpdateItem)
                        {
                            var ui = (UpdateItem)scannedItem;
                            await addItems(new CreateManifestItem(ui.type, ui.shortDescription, ui.description, (float)ui.quantity, ui.dbID, ui.projectID));
                        }
                        else
                        {
                            await GroupAndAdd((List<UpdateItem>)scannedItem);
                        }
                        e.handled = true;
                        break;
                    case ScannedObjectType.JOB_ACC:
                        int jobAccRow = (int)scannedItem;
                        JobAccessoryList jlList = await Globals.getJobAccList();
						JobAccessoryEntry ae = jlList.jobAccs[jobAccRow];
						var cmi = new CreateManifestItem(Enums.ItemType.AccessoryUnallocated, ae.partID, ae.description, 1, ae.masterID, 0, ae.barcode);
                        cmi.pickBinID = _isFieldManifest ? Globals.GetPreferences().materialReceiptPickLocation : Globals.GetPreferences().manifestPickLocation;
						await addItems(cmi);
                        e.handled = true;
						// The accessory is added with quantity 1, which merges into any existing
						// entry, and the total becomes the default. Example: the second scan makes
						// the total 2; entering 5 sets the total to 5, not 7.
						await SetQuantity(cmi, _items[cmi.ToString()].quantity);
						break;
                    case ScannedObjectType.UNIT:
                        AccUnitList unitList = await Globals.getAccUnitList();
                        int unitRow = (int)scannedItem;
						AccUnitEntry unitEntry = unitList.accUnits[unitRow];
						JobAccessoryList list = await Globals.getJobAccList();
						// The unit's masterID is mapped to its job accessory row, and the unit
						// supplies the quantity.
						int index = Globals.getMasterIDJobAccMap()[unitEntry.masterID];
						JobAccessoryEntry entry = list.jobAccs[index];
						var item = new CreateManifestItem(Enums.ItemType.AccessoryUnallocated, entry.partID, entry.description, (float)unitEntry.quantity, entry.masterID, 0, entry.barcode);
						item.pickBinID = _isFieldManifest ? Globals.GetPreferences().materialReceiptPickLocation : Globals.GetPreferences().manifestPickLocation;
						await addItems(item);
                        e.handled = true;
						await SetQuantity(item, _items[item.ToString()].quantity);
						break;


					case ScannedObjectType.ASSET_TYPE:
                    case ScannedObjectType.COMMAND:
                    case ScannedObjectType.ASTATUS:
                    case ScannedObjectType.INVSTATUS:
                    case ScannedObjectType.FABSTATUS:
                    case ScannedObjectType.JOB:
                    case ScannedObjectType.REQUEST:
                    case ScannedObjectType.TICKET:
                    case ScannedObjectType.ITEM:
                        // no actions for these yet
                        break;
                }
            }
            catch (Exception err)
            {
                ValnebexErrorHandling.HandleError(err);
            }
        }

		private async Task GroupAndAdd(List<UpdateItem> uis)
		{
			// group items by job file first, prevents having to confirm reservation change for each infividual file.
			var newEntries = new List<UpdateItem>();
			foreach (var ui in uis)
			{
				// Grouping uses the text before the first '/'. For example, "J12/3" and "J12/7"
				// combine, and the quantity is added onto the first UpdateItem object itself.
				var same = newEntries.FirstOrDefault(x => x.barcode.Split('/')[0].Equals(ui.barcode.Split('/')[0]));
				if (same != null)
				{
					same.quantity += ui.quantity;
				}
				else
				{
					newEntries.Add(ui);
				}
			}
			foreach(var newEntry in newEntries)
			{
                await addItems(new CreateManifestItem(newEntry.type, newEntry.shortDescription, newEntry.description, (float)newEntry.quantity, newEntry.dbID, newEntry.projectID));
			}
		}

		private async Task SetQuantity(CreateManifestItem item, double qty)
		{
			string input = await Popup.GetSingleInput("Enter the new quantity", "Quantity?", "Submit", "Cancel");
			// Only a parsed number replaces the quantity and refreshes the list. Cancel or invalid
			// text writes qty back, and the item must already be in _items.
			if(!string.IsNullOrEmpty(input) && double.TryParse(input, out double req))
			{
				_items[item.ToString()].quantity = (float)req;
				UpdateVisibleList();
			}
			else
			{
                _items[item.ToString()].quantity = (float)qty;
            }
		}

		private async Task SetProjectById(int id)
		{
			ProjectList lst = await Globals.getProjectList();
			// An id missing from the project list leaves the project unchanged.
			foreach (ProjectEntry pe in lst.projects)
			{
				if (pe.id == id)
				{
					SetProject(AddProjectToMap(pe));
					break;
				}
			}
		}

		private async Task addItems(CreateManifestItem item)
		{
			await addItems(new List<CreateManifestItem>() { item });
		}

        private async Task addItems(List<CreateManifestItem> items)
        {
            // An empty call still refreshes, which also ends any list refresh a caller started.
            if (items == null || items.Count() == 0)
            {
				UpdateVisibleList();
                return;
            }
			bool skipped = false;
			foreach (CreateManifestItem itm in items)
			{
				// Items with projectID 0 skip all project checks. With no project selected, the
				// item's project is adopted. With a different project, an asset needs confirmation
				// and keeps the current project, while a non-asset replaces the project only if an
				// asset set it.
				if (itm.projectID != 0)
				{
					if (GetSelectedProject() == null || GetSelectedProject().id == 0)
					{
						await SetProjectById(itm.projectID);
						_projectSetFromAsset = itm.type == Enums.ItemType.Asset;
					}
					else if (itm.projectID != GetSelectedProject().id)
					{
						if (itm.type == Enums.ItemType.Asset)
						{
							var resp = await Popup.ShowMessage("Confirm Reservation Change", $"\"{itm.longDesc}\" is reserved for a different project. Change asset reservation?", "Yes", "No");
							if (resp)
							{
								// continue; not in foreach loop execute to the end.
							}
							else
							{
								skipped = true;
								continue;
							}
						}
						else // not an asset anyway
						{
							if (_projectSetFromAsset)
							{
								// if scanned asset was the reason for the current project being selected the update it.
								await SetProjectById(itm.projectID);
								_projectSetFromAsset = false;
							}
							else
							{
								skipped = true;
								continue;
							}
						}
					}
				}
				string key = itm.ToString();
				if (!_items.ContainsKey(key))
				{
					_items.TryAdd(key, itm);
				}
				else
				{
                    // A repeated key adds to the quantity of accessories; any other repeated item
                    // is ignored, so it appears once.
                    if (itm.type == Enums.ItemType.Accessory || itm.type == Enums.ItemType.AccessoryUnallocated)
                    {
                        _items[key].quantity += itm.quantity;
                    }
                }
			}
			if (skipped)
			{
				// The alert is not awaited, so the list refresh below runs while it is shown.
				DisplayAlert("Project Mis-Match", "Cannot add items from different projects. One or more items were not added.", "OK");
			}
			UpdateVisibleList();
		}

		private void UpdateVisibleList()
		{
			// The list is rebuilt from _items in dictionary order. A placed accessory shows its
			// bin when the bin is known, and an unplaced one shows a prompt.
			visibleList.Clear();
			foreach (KeyValuePair<string,CreateManifestItem> item in _items)
			{
				ItemObject io = new ItemObject();
				io.Item = item.Value.shortDesc;
				io.Qty = item.Value.quantity.ToString();
				io.Description = item.Value.longDesc;
				if(item.Value.type == Enums.ItemType.Accessory)
				{
					BinEntry bin = _allBins.FirstOrDefault(x => x.id == item.Value.pickBinID);
					if(bin != null)
					{
						io.Description += $" (Auto-Pick from {bin.description})";
					}
				}
				else if(item.Value.type == Enums.ItemType.AccessoryUnallocated)
				{
					io.Description += $" (Choose a Pick Location)";
				}
				io.Barcode = item.Value.barcode;
				io.Key = item.Key;
				visibleList.Add(io);
			}
            // Pairs with the BeginRefresh calls made before items are added.
            lstItems.EndRefresh();
        }

		private ProjectEntry GetSelectedProject()
		{
			// Returns null when the button text is not a key in the project map.
			return GetEntry(_projectsMap, btnProject.GetInputText());
		}

		private T GetEntry<T>(Dictionary<string, T> map, string key)
        {
			// Returns the type's default (null for reference types) when the map is null or lacks
			// the key.
			if(map == null || !map.ContainsKey(key))
            {
				return default;
            }
			return map[key];
		}
	}
}
