/*
 * Runs a shift time clock on a tabbed page that records which task a crew is working on, which
 * materials they used and any notes, all into the last time-and-material package kept in the local
 * cache. Init must run first: it fills the personnel, task and project lists, loads or creates the
 * working package, and then mirrors that package into the page's collections. Task changes go
 * through AddNewTask, which appends timestamped tasks and saves the package list after each
 * change. Materials come from the accessory form or from scanned or typed barcodes, which are
 * merged into the package's accessories. Submit sends the packages to the server and either ends
 * the shift or starts a new package that keeps the shift start and crew.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BranoTor.Enums;
using BranoTor.FilteredListControllers;
using BranoTor.Helpers;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Utilities;
using BranoTor.Utilities.Barcode;
using ZXing.Net.Mobile.Forms;
using BranoTor.Extensions;
using ZXing;

namespace BranoTor
{
    public partial class TimeClockAndMaterial : TabbedPage
    {
        // vars
        ZXingScannerPage _scanPage;
        /// <summary>
        /// Text of the previous scan, so that holding the camera over one code shows the
        /// "Duplicate" message only once instead of on every 2-second retry.
        /// </summary>
        string _lastBarcode = "";

        /// <summary>
        /// True while a real task is running. BtnStartStopClicked reads it to decide between
        /// picking a task and clocking off, and the timer loop reads it to show or hide elapsed
        /// time.
        /// </summary>
        bool _hasActiveTask;

        /// <summary>
        /// Codes collected during one scanning session or typed in by hand. AddBarcode uses this
        /// list to reject repeats, and GetBarcode clears it when a new session starts.
        /// </summary>
        List<string> barcodes = new List<string>();
        /// <summary>
        /// Project display name "[projectID]: name" mapped to its entry. LoadUIFromPackage and
        /// FillJobs search the values by projectID to turn the package's project back into an
        /// entry.
        /// </summary>
        Dictionary<string, ProjectEntry> _projectMap = new Dictionary<string, ProjectEntry>();
        /// <summary>
        /// Job display key "[id]: name" mapped to the job id. It is rebuilt by FillJobs every time
        /// the project's jobs are loaded.
        /// </summary>
        Dictionary<string, int> _jobMap = new Dictionary<string, int>();
        /// <summary>
        /// Task display name mapped to its entry. The name is plain, or "[id]: name" when another
        /// task already uses that name.
        /// </summary>
        Dictionary<string, TaskEntry> _taskMap = new Dictionary<string, TaskEntry>();
        /// <summary>
        /// Note display text "task: note" mapped to the raw note. EditNote and RemoveNote work out
        /// the task name by cutting the note and the ": " off the end of this key.
        /// </summary>
        Dictionary<string, string> _notesMap = new Dictionary<string, string>();
        ObservableCollection<MultiLineObject> _notes = new ObservableCollection<MultiLineObject>();
        /// <summary>
        /// Lines of the form "task started at: time" shown on the review tab, one line for each
        /// task added.
        /// </summary>
        ObservableCollection<string> _taskReviewList = new ObservableCollection<string>();

        /// <summary>
        /// Rows bound to lstItems. They are always rebuilt from _items by UpdateVisibleList and
        /// never edited directly.
        /// </summary>
        ObservableCollection<ItemObject> _visibleList = new ObservableCollection<ItemObject>();
        /// <summary>
        /// Entries keyed by their ToString(). These are mostly the same objects held in
        /// _package.accessories, so deleting or editing through a row also affects the package.
        /// </summary>
        Dictionary<string, JobAccRequestEntry> _items = new Dictionary<string, JobAccRequestEntry>();
        /// <summary>
        /// One switch per person, with the PersonnelEntry in Data. UpdatePackagePersonnel copies
        /// the ids of the switched-on people into the package.
        /// </summary>
        ObservableCollection<SwitchCellItem> _personnelNames = new ObservableCollection<SwitchCellItem>();
        /// <summary>
        /// Names offered in the task picker. The first three keep their stored order, the rest are
        /// sorted, and "Off Job" is added once the package has tasks.
        /// </summary>
        List<string> _taskList = new List<string>();
        List<string> _projectNames = new List<string>();

        /// <summary>
        /// Every cached package. The last one is the working _package, and the whole list is saved
        /// back to the cache after each change.
        /// </summary>
        List<TimeMaterialPackage> _pkgs;

        /// <summary>
        /// Set when more than one package is cached, meaning earlier packages are still waiting. It
        /// is cleared when the server accepts a start.
        /// </summary>
        bool _hasQueued;

        /// <summary>
        /// Set only after Init finishes without throwing.
        /// </summary>
        bool _hasLoaded;

        /// <summary>
        /// The running task, which is the package's last task. It is null when no task is running.
        /// </summary>
        TimeMaterialTask _currentTask;

        /// <summary>
        /// The setter also keeps the page title in step. For a task named "Install" started at
        /// 9:05, the title reads "Install at" followed by 9:05 in the culture's short time pattern.
        /// With no matching task entry it reads "Time Clock".
        /// </summary>
        public TimeMaterialTask CurrentTask
        {
            get { return _currentTask; }
            set
            {
                _currentTask = value;
                var task = CurrentTaskEntry;
                if (task != null)
                {
                    Title = string.Format("{0} at {1}", task.name, _currentTask.taskStart.ToString("t"));
                }
                else
                {
                    Title = "Time Clock";
                }
            }
        }

        /// <summary>
        /// Finds the task entry whose id equals the current task's taskID. It returns null when no
        /// task is running or when no entry in _taskMap has that id.
        /// </summary>
        public TaskEntry CurrentTaskEntry
        {
            get
            {
                if (_currentTask == null)
                {
                    return null;
                }
                return _taskMap.FirstOrDefault(x => x.Value.id == CurrentTask.taskID).Value;
            }
        }
        /// <summary>
        /// The package being filled in. CreateNewTimePackage replaces it with a fresh one after a
        /// submit that is not the end of the shift, or after a discarded clock-in.
        /// </summary>
        TimeMaterialPackage _package;

        /// <summary>
        /// Key into _items that SetItemLocation writes the chosen bin onto.
        /// </summary>
        string _pickLocationKey;
        /// <summary>
        /// True while LoadUIFromPackage copies package personnel into the switches, so that
        /// UpdatePackagePersonnel does not overwrite the package list from half-updated switches.
        /// </summary>
        bool _loadingPersonnel;

        /// <summary>
        /// Keeps the UpdateTimer loop running. Clearing it ends the loop within about a second, and
        /// SetTaskActive and OnAppearing check it so that only one loop is started.
        /// </summary>
        bool _hasTimer;

        /// <summary>
        /// Each of the five start buttons and the five switch-task buttons share one handler, so
        /// they all act the same. SetTaskActive and SetReviewMode keep their text and visibility in
        /// step.
        /// </summary>
        public TimeClockAndMaterial()
        {
            InitializeComponent();
            BarBackgroundColor = Color.Silver;
            BarTextColor = Color.Black;

            btnProject.Clicked += BtnProjectClicked;

            btnProject.SetInputText("", "Select...");

            btnStart.Clicked += BtnStartStopClicked;
            btnStart1.Clicked += BtnStartStopClicked;
            btnStart2.Clicked += BtnStartStopClicked;
            btnStart3.Clicked += BtnStartStopClicked;
            btnStart4.Clicked += BtnStartStopClicked;

            btnSwitchTask.Clicked += BtnSwitchTaskClicked;
            btnSwitchTask1.Clicked += BtnSwitchTaskClicked;
            btnSwitchTask2.Clicked += BtnSwitchTaskClicked;
            btnSwitchTask3.Clicked += BtnSwitchTaskClicked;
            btnSwitchTask4.Clicked += BtnSwitchTaskClicked;

            btnAddItemAcc.Clicked += BtnAddItemAcc_Clicked;
            btnAddItemNotes.Clicked += BtnAddItemNote_Clicked;

            // Each personnel row is a SwitchCell bound to the item's Name and Selected, so turning
            // a switch on or off writes straight back to the SwitchCellItem.
            lstPersonnel.ItemTemplate = new DataTemplate(typeof(SwitchCell));
            lstPersonnel.ItemTemplate.SetBinding(SwitchCell.TextProperty, nameof(SwitchCellItem.Name));
            lstPersonnel.ItemTemplate.SetBinding(SwitchCell.OnProperty, nameof(SwitchCellItem.Selected));
            lstPersonnel.ItemsSource = _personnelNames;

            // Tapping a row only clears the highlight, because the switch itself holds the choice.
            lstPersonnel.ItemTapped += LstPersonnel_ItemTapped;
            lstPersonnel.HasUnevenRows = true;

            DataTemplate noteCellTemplate = new DataTemplate(typeof(MultiLineText));
            noteCellTemplate.SetBinding(MultiLineText.TextProperty, "Text");
            lstNotes.ItemTemplate = noteCellTemplate;
            lstNotes.ItemsSource = _notes;
            lstNotes.HasUnevenRows = true;
            lstNotes.SeparatorColor = Hue.ValnebexRed;
            lstNotes.ItemSelected += LstNotes_ItemSelected;

            lstItems.ItemSelected += LstItems_ItemSelected;

            DataTemplate itemCellTemplate = new DataTemplate(typeof(ItemCell));
            itemCellTemplate.SetBinding(ItemCell.ItemProperty, nameof(ItemObject.Item));
            itemCellTemplate.SetBinding(ItemCell.QtyProperty, nameof(ItemObject.Qty));
            itemCellTemplate.SetBinding(ItemCell.DescriptionProperty, nameof(ItemObject.Description));
            lstItems.ItemTemplate = itemCellTemplate;
            lstItems.ItemsSource = _visibleList;
            lstItems.SeparatorColor = Hue.ValnebexRed;
            lstItems.HasUnevenRows = true;

            lstTaskReview.SeparatorColor = Hue.ValnebexRed;
            lstTaskReview.HasUnevenRows = true;
            lstTaskReview.ItemsSource = _taskReviewList;

            // The job picker is shown only when the preferences schedule work by job.
            if (!Globals.GetPreferences().scheduleByJob)
            {
                pnlJob.IsVisible = false;
            }

            // Tapping the address opens a map search for the address text. A blank address is
            // ignored.
            lblAddress.GestureRecognizers.Add(new TapGestureRecognizer{
                Command = new Command(async (o) => {

                    if (!string.IsNullOrEmpty(lblAddress.Text.Trim()))
                        Device.OpenUri(new Uri("https://maps.google.com/?q=" + lblAddress.Text));
                })
            });
        }

        void LstPersonnel_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            lstPersonnel.SelectedItem = null;
        }

        /// <summary>
        /// Leaves the job picker empty and disabled until FillJobs loads the jobs for a project,
        /// and subscribes OnJobSelected. Init calls it once.
        /// </summary>
        void InitJobs()
        {
            btnJob.Init(null, "Select Job");
            btnJob.IsEnabled = false;
            btnJob.OnValueSelected += OnJobSelected;
        }

        /// <summary>
        /// Turns the chosen display key back into a job id through _jobMap. An empty choice stores
        /// -1 for no job, and a null value changes nothing.
        /// </summary>
        void OnJobSelected(object value)
        {
            if (value == null)
            {
                return;
            }
            var job = (string)value;
            if (!string.IsNullOrEmpty(job))
            {
                _package.JobID = _jobMap[job];
            }
            else
            {
                _package.JobID = -1;
            }
        }

        /// <summary>
        /// Offers delete or edit for the tapped note. A cleared selection (null) is ignored, and
        /// Cancel or dismissing the sheet gives null, which becomes "" and matches no case.
        /// </summary>
        async void LstNotes_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }
            string action = await DisplayActionSheet("", "Cancel",
                                "Delete Note", "Edit Note");
            action = action ?? "";
            switch (action)
            {
                case "Delete Note":
                    RemoveNote(((MultiLineObject)lstNotes.SelectedItem).Text);
                    break;
                case "Edit Note":
                    await EditNote(((MultiLineObject)lstNotes.SelectedItem).Text);
                    break;
            }
        }

        /// <summary>
        /// Searches the task map for the id one entry at a time. It returns "" when no task has
        /// that id, and review lines and notes then show an empty task name.
        /// </summary>
        string GetTaskName(int id)
        {
            foreach (KeyValuePair<string, TaskEntry> kvp in _taskMap)
            {
                if (kvp.Value.id == id)
                {
                    return kvp.Value.name;
                }
            }
            return "";
        }

        /// <summary>
        /// The key is the display text. For "Install: fixed leak" the note is "fixed leak" (10
        /// characters) and the key has 19, so 19 - 10 - 2 = 7 characters give the task name
        /// "Install", which is then looked up in _taskMap.
        /// </summary>
        async Task EditNote(string key)
        {
            try
            {
                string note = _notesMap[key];
                string task = key.Substring(0, key.Length - note.Length - 2);
                TaskEntry te = _taskMap[task];
                string newNote = await Popup.GetSingleInput("What should the note say?", "",
                                        "Submit", "Cancel");
                // Empty or cancelled input leaves the note as it was.
                if (string.IsNullOrEmpty(newNote))
                {
                    return;
                }
                // Only the first task with this id that contains the note is changed, and only the
                // first copy of the note in it.
                foreach (TimeMaterialTask tmt in _package.tasks)
                {
                    if (tmt.taskID == te.id && tmt.notes.Contains(note))
                    {
                        tmt.notes[tmt.notes.IndexOf(note)] = newNote;
                        break;
                    }
                }
                // The old row is removed and the edited note is added again at the end of the
                // notes list.
                _notesMap.Remove(key);
                if (_notes.Any(n => n.Text.Equals(key)))
                {
                    _notes.Remove(_notes.First(n => n.Text.Equals(key)));
                }
                key = string.Format("{0}: {1}", task, newNote);
                _notesMap[key] = newNote;
                var item = new MultiLineObject();
                item.Text = key;
                _notes.Add(item);
            }
            catch (Exception e)
            {
                await e.HandleErrorAsync();
            }
        }

        /// <summary>
        /// Parses the display key the same way as EditNote. It then removes the note from the first
        /// matching task and from both display structures, so the package and the list stay in
        /// step.
        /// </summary>
        void RemoveNote(string key)
        {
            try
            {
                string note = _notesMap[key];
                string task = key.Substring(0, key.Length - note.Length - 2);
                TaskEntry te = _taskMap[task];
                foreach (TimeMaterialTask tmt in _package.tasks)
                {
                    if (tmt.taskID == te.id && tmt.notes.Contains(note))
                    {
                        tmt.notes.Remove(note);
                        break;
                    }
                }
                _notesMap.Remove(key);
                if (_notes.Any(n => n.Text.Equals(key)))
                {
                    _notes.Remove(_notes.First(n => n.Text.Equals(key)));
                }
            }
            catch (Exception e)
            {
                e.HandleErrorAsync();
            }
        }

        /// <summary>
        /// Finds the package entry through the row's Key. Delete takes the entry out of both the
        /// package and _items and then rebuilds the rows. Edit opens the accessory form with
        /// UpdateAccessory as the callback, so the saved quantity replaces the old one instead of
        /// adding to it.
        /// </summary>
        async void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }
            ItemObject io = (ItemObject)e.SelectedItem;
            JobAccRequestEntry jare = _items[io.Key];

            List<string> options = new List<string>();

            options.Add("Edit Item");

            string action = await DisplayActionSheet("", "Cancel",
                                "Delete Item", options.ToArray());
            action = action ?? "";
            switch (action)
            {
                case "Delete Item":
                    _package.accessories.Remove(jare);
                    _items.Remove(io.Key);
                    UpdateVisibleList();
                    break;
                case "Edit Item":
                    AddAccessoryForm addItem = new AddAccessoryForm(this.UpdateAccessory, jare);
                    addItem.Title = Title;
                    await Navigation.PushAsync(addItem);
                    break;
                case "Set Quantity":
                    await SetQuantity(jare, jare.quantity);
                    break;
            }
            // Clearing the selection lets the same row be tapped again.
            lstItems.SelectedItem = null;
        }

        /// <summary>
        /// Writes the chosen bin's id onto the item at _pickLocationKey. A null choice changes
        /// nothing.
        /// </summary>
        async Task SetItemLocation(object newValue)
        {
            if (newValue != null)
            {
                BinEntry thisBin = (BinEntry)newValue;
                _items[_pickLocationKey].binID = thisBin.id;
            }
        }

        /// <summary>
        /// Input that parses, such as "2.5", is stored as 2.5f and the rows are refreshed. Empty or
        /// unparsable input puts back the quantity that was passed in.
        /// </summary>
        async Task SetQuantity(JobAccRequestEntry item, double qty)
        {
            string qtyString = await Popup.GetSingleInput("Enter the new quantity", "Quantity?", "Submit", "Cancel");
            double newQty = 0;
            if (!string.IsNullOrEmpty(qtyString) && double.TryParse(qtyString, out newQty))
            {
                _items[item.ToString()].quantity = (float)newQty;
                UpdateVisibleList();
            }
            else
            {
                _items[item.ToString()].quantity = (float)qty;
            }
        }

        /// <summary>
        /// Offers the barcode options only while the server has a connection; offline only the item
        /// search is offered. A dismissed choice matches no case.
        /// </summary>
        async void BtnAddItemAcc_Clicked(object sender, EventArgs e)
        {
            string choice;
            if (Server.hasConnection)
            {
                choice = await Popup.DisplayChoice("Add:", "", new string[] { "Find Item", "Scan Barcode", "Manual Barcode" });
            }
            else
            {
                choice = await Popup.DisplayChoice("Add:", "", new string[] { "Find Item" });
            }
            switch (choice)
            {
                case "Find Item":
                    AddAccessoryForm addItem = new AddAccessoryForm(this.AddAccessory, null);
                    addItem.Title = Title;
                    await Navigation.PushAsync(addItem);
                    break;
                case "Scan Barcode":
                    await GetBarcode();
                    break;
                case "Manual Barcode":
                    await GetItemManually();
                    break;
            }
        }

        /// <summary>
        /// Notes are stored on CurrentTask, so adding one needs a running task.
        /// </summary>
        async void BtnAddItemNote_Clicked(object sender, EventArgs e)
        {
            if(CurrentTask != null)
            {
                await GetNote();
            }
            else{
                await Popup.ShowMessage("Missing Task", "You must have a current task before you can add notes.", "Ok");
            }
        }

        /// <summary>
        /// Runs when the scanner page closes. It turns the torch off and then looks up, one after
        /// another, each collected code that is not already shown in the item list. Iterating a
        /// copy keeps the loop stable while lookups await.
        /// </summary>
        async void _scanPage_Disappearing(object sender, EventArgs e)
        {
            if (_scanPage != null)
            {
                _scanPage.IsTorchOn = false;
            }
            foreach (string bar in barcodes.ToList())
            {
                if (!_visibleList.Any(x => bar.Equals(x.Barcode))) //only lookup if the barcode did not end up in the item list already. 
                {
                    await LookupBarcode(bar);
                }
            }
        }

        /// <summary>
        /// Results that arrive while scanning is paused are dropped. Each accepted scan pauses the
        /// scanner, records the code without looking it up yet, reports it as added or duplicate,
        /// waits 2 seconds and then resumes. The lookups happen when the scanner page closes.
        /// </summary>
        void ScanPage_OnScanResult(Result result)
        {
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
                    if (await AddBarcode(resultText, false))
                    {
                        await Popup.ShowMessage("Scanned", string.Format("Added: {0}", resultText), "Ok");
                    }
                    else if (!resultText.Equals(_lastBarcode))
                    {
                        await Popup.ShowMessage("Scanned", string.Format("Duplicate: {0}", resultText), "Ok");
                    }
                    _lastBarcode = resultText;
                    await Task.Delay(2000);
                    _scanPage.IsScanning = true;
                }
            });
        }

        /// <summary>
        /// Clears the session's codes, pushes a new scanner page and holds scanning off until the
        /// user taps Start on the prompt, so nothing is read while the prompt is showing.
        /// </summary>
        async Task GetBarcode()
        {
            barcodes.Clear();
            _scanPage = ValnebexHelpers.DefaultScannerPage();
            _scanPage.OnScanResult += ScanPage_OnScanResult;
            _scanPage.Disappearing += _scanPage_Disappearing;
            _scanPage.Title = "Scan Item";
            await Navigation.PushAsync(_scanPage);
            _scanPage.IsScanning = false;
            
            await Popup.ShowMessage("Start Scan", "If needed, tap on the screen to adjust focus", "Start");
            _scanPage.IsScanning = true;
        }

        /// <summary>
        /// A typed item number is handled like a barcode, but it is looked up right away.
        /// </summary>
        async Task GetItemManually()
        {
            string text = await Popup.GetSingleInput("", "Enter Item Number", "Submit", "Cancel");
            text = text.Trim(true);
            if (!string.IsNullOrEmpty(text))
            {
                AddBarcode(text, true);
            }
        }

        /// <summary>
        /// Returns true only for a code not yet collected in this session; a repeat returns false
        /// without a lookup. With immediateLookup the code is processed at once, otherwise it waits
        /// until the scanner page closes.
        /// </summary>
        async Task<bool> AddBarcode(string value, bool immediateLookup)
        {
            if (!barcodes.Contains(value))
            {
                barcodes.Add(value);
                if (immediateLookup)
                {
                    await LookupBarcode(value);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Merges into an existing entry with the same part and unit, where one-time items must
        /// also have the same description. For example, an existing quantity of 2 plus an added 1
        /// gives 3; with no match the entry is appended. The rows are then rebuilt.
        /// </summary>
        void AddAccessory(JobAccRequestEntry accessory)
        {
            JobAccRequestEntry entry = _package.accessories.FirstOrDefault(x => x.partID == accessory.partID && x.unitID == accessory.unitID && (!x.IsOneTimeItem || x.description == accessory.description));
            if (entry == null)
            {
                entry = accessory;
                _package.accessories.Add(entry);
            }
            else
            {
                entry.quantity += accessory.quantity;
            }
            AddToVisibleList(entry);
            UpdateVisibleList();
        }

        /// <summary>
        /// Matches entries the same way as AddAccessory but replaces the quantity instead of adding
        /// to it. For example, an entry at 2 that is edited to 5 becomes 5.
        /// </summary>
        void UpdateAccessory(JobAccRequestEntry accessory)
        {
            JobAccRequestEntry entry = _package.accessories.FirstOrDefault(x => x.partID == accessory.partID && x.unitID == accessory.unitID && (!x.IsOneTimeItem || x.description == accessory.description));
            if (entry == null)
            {
                entry = accessory;
                _package.accessories.Add(entry);
            }
            else
            {
                entry.quantity = accessory.quantity;
            }
            AddToVisibleList(entry);
            UpdateVisibleList();
        }

        /// <summary>
        /// Stores a new entry under its ToString() key. When the key already exists, only the
        /// quantity is copied onto the stored entry.
        /// </summary>
        void AddToVisibleList(JobAccRequestEntry i)
        {
            string key = i.ToString();
            if (!_items.ContainsKey(key))
            {
                _items.TryAdd<string, JobAccRequestEntry>(key, i);
            }
            else
            {
                _items[key].quantity = i.quantity;
            }
        }

        /// <summary>
        /// The order matters. Personnel comes first because it may leave the page or remove the
        /// personnel tab. Tasks and projects must be loaded before LoadUIFromPackage, which
        /// resolves names through their maps, and InitJobs must run before FillJobs touches btnJob.
        /// </summary>
        public async Task Init()
        {
            try
            {
                Popup.ShowLoading("Loading Time Clock");
                await FillPersonnelList();
                await InitTimeMaterialPackage();
                await FillTaskList();
                await FillProjectList();
                InitJobs();

                await LoadUIFromPackage();
                if (_package.tasks.Count > 0)
                {
                    // Resumes the last recorded task. A last task with id 0 (Off Job) means the
                    // clock was stopped, so the page opens in review mode; otherwise the clock
                    // runs if any task exists.
                    CurrentTask = _package.tasks.Last();
                }
                if (CurrentTask != null && CurrentTask.taskID == 0)
                {
                    SetReviewMode();
                }
                else
                {
                    SetTaskActive(_package.tasks.Count > 0);
                }
                _hasLoaded = true;
                
            }
            catch (Exception e)
            {
                e.HandleErrorAsync();
            }
            finally
            {
                // The loading indicator is hidden even when loading failed.
                Popup.HideLoading();
            }
        }

        /// <summary>
        /// Resumes the last cached package. When the cache is empty, it creates and initialises a
        /// new package and saves it at once, so the cache always holds the working package.
        /// </summary>
        async Task InitTimeMaterialPackage()
        {
            _pkgs = await Cache.GetTimeAndMaterialPackages();
            _hasQueued = _pkgs.Count > 1;
            if (_pkgs.Count > 0)
            {
                _package = _pkgs.Last();
            }
            else
            {
                _package = new TimeMaterialPackage();
                await _package.TimeMaterialPackageAsyncInit();
                _pkgs.Add(_package);
                await Cache.SaveTimeAndMaterialPackages(_pkgs);
            }
        }

        /// <summary>
        /// Wraps the code in a barcode event with the source "camera" and processes it, with the
        /// list's refresh indicator shown around the work. UpdateVisibleList also ends that
        /// indicator.
        /// </summary>
        async Task LookupBarcode(string barcode)
        {
            lstItems.BeginRefresh();
            BarcodeReadEventArgs bar = new BarcodeReadEventArgs();
            await bar.InitAsync("camera", barcode, true);
            await ProcessBarcode(bar);
            lstItems.EndRefresh();
        }

        /// <summary>
        /// Only manifests and job files add anything. Each accessory in them becomes an entry with
        /// quantity 1, tagged with the scanned barcode, and goes through AddAccessory so repeated
        /// scans merge quantities. Job-accessory and unit scans, and all other types, change
        /// nothing.
        /// </summary>
        public async Task ProcessBarcode(BarcodeReadEventArgs e)
        {
            try
            {
                switch (e.type)
                {
                    case ScannedObjectType.JOB_ACC:
                    case ScannedObjectType.UNIT:
                        break;
                    case ScannedObjectType.MANIFEST:
                    case ScannedObjectType.JOB_FILE:
                        // A manifest carries its items in a list, while a job file's scanned item
                        // is the list itself.
                        List<UpdateItem> items = e.scannedItem is Manifest m ? m.items : (List<UpdateItem>)e.scannedItem;
                        List<JobAccRequestEntry> itemsToAdd = new List<JobAccRequestEntry>();
                        foreach (UpdateItem i in items)
                        {
                            if (i.type == ItemType.Accessory)
                            {
                                itemsToAdd.Add(new JobAccRequestEntry(i.accessory.masterID, false, i.accessory.partID, 1, 0,
                                                                        i.accessory.description, i.accessory.group, i.accessory.category,
                                                                        0, null, e.barcode));
                            }
                        }
                        addItems(itemsToAdd);
                        e.handled = true; //Should be able to scan job accs and jobs at the same time
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.HandleErrorAsync();
            }
        }

        void addItems(JobAccRequestEntry item)
        {
            addItems(new List<JobAccRequestEntry>() { item });
        }

        /// <summary>
        /// A null or empty list still rebuilds the rows, which also ends the refresh indicator.
        /// </summary>
        void addItems(List<JobAccRequestEntry> items)
        {
            if (items == null || items.Count() == 0)
            {
                UpdateVisibleList();
                return;
            }
            foreach (JobAccRequestEntry i in items)
            {
                AddAccessory(i);
            }
        }

        /// <summary>
        /// Rebuilds every row from _items. The row's Key lets the selection handler find the entry
        /// again, and EndRefresh stops the indicator that LookupBarcode started.
        /// </summary>
        void UpdateVisibleList()
        {
            _visibleList.Clear();
            foreach (KeyValuePair<string, JobAccRequestEntry> kvp in _items)
            {
                ItemObject i = new ItemObject();
                i.Item = kvp.Value.partID;
                i.Qty = kvp.Value.quantity.ToString();
                i.Description = kvp.Value.description;
                i.Barcode = kvp.Value.barcode;
                i.Key = kvp.Key;
                _visibleList.Add(i);
            }
            lstItems.EndRefresh();
        }

        async void BtnSwitchTaskClicked(object sender, EventArgs e)
        {
            await GetTask();
        }

        /// <summary>
        /// Callback from the task picker. The chosen task is moved to the front of the saved task
        /// list, even if the switch is then cancelled, and FillTaskList keeps the first three in
        /// that order. Picking the current task does nothing more. A running task needs
        /// confirmation before AddNewTask records the new one.
        /// </summary>
        async Task SetTask(object obj)
        {
            try
            {
                if (obj != null && !string.IsNullOrEmpty((string)obj))
                {
                    string taskKey = (string)obj;
                    bool shouldSwitch = true;
                    TaskEntry te = _taskMap[taskKey];
                    TaskList tl = await Globals.getTaskList();
                    tl.tasks.Remove(te);
                    tl.tasks.Insert(0, te);
                    await Globals.setTaskList(tl);
                    await Globals.saveCurrentTaskList();
                    if (CurrentTaskEntry != null && te.id == CurrentTaskEntry.id)
                    {
                        return;
                    }
                    if (CurrentTask != null)
                    {
                        Popup.HideLoading();
                        shouldSwitch = await Popup.ShowMessage("Change Task", string.Format("Switch task from {0} to {1}?", CurrentTaskEntry.name, taskKey), "Ok", "Cancel");
                    }
                    if (shouldSwitch)
                    {
                        Popup.ShowLoading("Starting...");
                        await AddNewTask(te);
                        SetTaskActive(true);
                        Popup.HideLoading();
                    }
                }
                else
                {
                    Popup.HideLoading();
                }
            }
            catch (Exception e)
            {
                e.HandleError();
            }
            finally
            {
                Popup.HideLoading();

            }

        }

        /// <summary>
        /// When the last task is less than a minute old, its id is replaced instead of adding a
        /// row. For example, a task started at 9:00:20 that is switched at 9:00:50 keeps its
        /// 9:00:20 start with the new id. If that young task is the only one and the new task is
        /// Off Job (id 0), the whole package is dropped and a fresh one is made, which undoes the
        /// clock-in.
        /// </summary>
        async Task AddNewTask(TaskEntry te)
        {
            TimeMaterialTask latest = null;
            bool freshStart = false;
            bool newTask = true;
            if (_package.tasks.Count > 0)
            {
                latest = _package.tasks.Last();
                if ((DateTime.Now - latest.taskStart).TotalMinutes < 1) //task must be 1 minute old to count
                {
                    if(_package.tasks.Count > 1 || te.id != 0){
                        latest.taskID = te.id;
                        newTask = false;
                    } else{
                        _pkgs.Remove(_package);
                        await Cache.SaveTimeAndMaterialPackages(_pkgs);
                        await CreateNewTimePackage(_package);
                        SetTaskActive(false);
                        return;
                    }
                }
            }
            else
            {
                // No earlier tasks means this is the package's first task, and the server is told
                // that time and material has started.
                freshStart = true;
            }
            if (newTask)
            {
                latest = new TimeMaterialTask(te.id, DateTime.Now);
                _package.tasks.Add(latest);
            }
            // The first task sets the shift start, unless it is already set, for example when it
            // was carried over by CreateNewTimePackage.
            if (_package.startOfShift == default(DateTime))
            {
                _package.startOfShift = latest.taskStart;
            }
            await Cache.SaveTimeAndMaterialPackages(_pkgs);
            if (freshStart)
            {
                await StartTimeMaterial();
            }
            CurrentTask = _package.tasks.Last();
            // After each change the page moves to the review tab, where the new "started at" line
            // is added.
            CurrentPage = tabReview;
            _taskReviewList.Add(string.Format("{0} started at: {1}", CurrentTaskEntry.name, CurrentTask.taskStart.ToString("t")));
            if (te.id == 0) {
                SetReviewMode();
            }
        }

        /// <summary>
        /// Stopped state: the switch buttons and timers are hidden, and the start buttons read
        /// "Submit Job", which BtnStartStopClicked takes to mean submit. The last tab is then
        /// selected.
        /// </summary>
        void SetReviewMode()
        {
            _hasActiveTask = false;
            btnSwitchTask3.IsVisible = btnSwitchTask4.IsVisible
                = btnSwitchTask2.IsVisible = btnSwitchTask1.IsVisible = btnSwitchTask.IsVisible = false;
            btnStart3.IsVisible = btnStart4.IsVisible
                = btnStart2.IsVisible = btnStart1.IsVisible = btnStart.IsVisible = true;
            btnStart.Text = btnStart1.Text = btnStart2.Text = btnStart3.Text = btnStart4.Text = "Submit Job";
            grpCurrentTask3.IsVisible = grpCurrentTask4.IsVisible
                = grpCurrentTask2.IsVisible = grpCurrentTask1.IsVisible = grpCurrentTask.IsVisible = false;
            SelectedItem = Children[Children.Count-1];
        }

        /// <summary>
        /// Only the reply "OK" counts as sent and clears _hasQueued. Any other reply shows that the
        /// work has been queued.
        /// </summary>
        async Task StartTimeMaterial()
        {
            var result = await Server.startTimeMaterial();
            if (!result.Equals("OK"))
            {
                await Popup.ShowDisconnectedError("Time and material queued for later.");
            }
            else
            {
                _hasQueued = false;
            }
        }

        /// <summary>
        /// A project is required. A blank job only needs confirmation when scheduling is by job.
        /// With no personnel, admins are offered to add themselves and non-admins are added without
        /// asking. A user id of -1 means no linked user was found, and the submission is blocked.
        /// Returns true when the submission may go ahead.
        /// </summary>
        async Task<bool> ValidateSubmission()
        {
            if (string.IsNullOrEmpty(btnProject.GetInputText("Select...")))
            {
                await Popup.ShowMessage("Missing Entry", "You must have a project set.", "Ok");
                return false;
            }
            if (Globals.GetPreferences().scheduleByJob && string.IsNullOrEmpty(btnJob.Value))
            {
                if(!await Popup.ShowMessage("Missing Entry", "You didn't set a job, did you mean to leave it blank?", "Yes", "No"))
                {
                    return false;
                }
            }
            if(_package.personnel.Count<1)
            {
                PermissionsList pl = await Globals.getPermissionsList();
                if (pl.Admin)
                {
                    int myID = await Globals.GetMyUserID();
                    if (myID > -1)
                    {
                        if (await Popup.ShowMessage("Missing Personnel", "You must have at least one person added. Would you like to add yourself?", "Yes", "No"))
                        {
                            _package.personnel.Add(myID);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        await Popup.ShowMessage("Missing Entry", "You must have at least one person added.", "Ok");
                        return false;
                    }
                }
                else
                {
                    int myID = await Globals.GetMyUserID();
                    if (myID > -1)
                    {
                        _package.personnel.Add(myID);
                        return true;
                    }
                    else
                    {
                        await Popup.ShowMessage("Missing Personnel", "Server could not find your schedule user. Please contact your administrator.", "Ok");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The switch states are copied into the package first, so validation sees the current
        /// crew. Dismissing the end-of-shift question stops before anything changes. "No" clones
        /// the package before it is marked ready, so the next package can take over the shift start
        /// and personnel.
        /// </summary>
        async Task Submit()
        {
            UpdatePackagePersonnel();
            if (!await ValidateSubmission())
            {
                return;
            }
            
            bool endOfShift = false;
            string choice = await Popup.DisplayChoice("Is this the end of your shift?", "", new string[]{ "Yes", "No"});
            string result = choice;
            if (choice != "Yes" && choice != "No")
                return;
            Popup.ShowLoading("Sending time");
            TimeMaterialPackage tmp = null;
            switch (choice)
            {
                case "Yes":
                    _package.lastOfShift = true;
                    _package.ReadyToSend = true;
                    endOfShift = true;
                    result = await Server.SendTimeMaterialPackages(_pkgs);
                    break;
                case "No":
                    tmp = _package.Clone<TimeMaterialPackage>();
                    _package.ReadyToSend = true;
                    result = await Server.EndTimeMaterialPackage(_pkgs);
                    break;
            }
            // The package list is read again from the cache after the server call, because the
            // send may have changed what is stored.
            _pkgs = await Cache.GetTimeAndMaterialPackages();
            Popup.HideLoading();
            SetTaskActive(false);
            SetProject(null);
            if (!endOfShift)
            {
                await CreateNewTimePackage(tmp);
            }
            if (result.Equals("OK"))
            {
                await Popup.ShowMessage("Submitted", "Time and material has been sent to the server.", "Ok");
            }
            else
            {
                await Popup.ShowMessage("Queued", "Submission has been queued for later.", "Ok");
            }
            // At the end of the shift the page is closed; otherwise the first tab is shown for the
            // next task.
            if (endOfShift)
            {
                await Navigation.PopAsync();
            }
            else
            {
                SelectedItem = Children[0];
            }
        }

        

        /// <summary>
        /// Builds a fresh working package that keeps only the shift start and personnel of
        /// copyFrom. It appends the package, saves the list and reloads the page from it.
        /// </summary>
        async Task CreateNewTimePackage(TimeMaterialPackage copyFrom)
        {
            //We can't keep the ref of the current copy, so have to save the variables we need. 
            DateTime startOfShift = copyFrom.startOfShift;
            List<int> selectedEmps = new List<int>();
            foreach(int id in copyFrom.personnel)
            {
                selectedEmps.Add(id);
            }
            _package = new TimeMaterialPackage();
            await _package.TimeMaterialPackageAsyncInit();
            _package.startOfShift = startOfShift;
            _package.personnel = new List<int>();
            foreach (int id in selectedEmps)
            {
                _package.personnel.Add(id);
            }
            _pkgs.Add(_package);
            await Cache.SaveTimeAndMaterialPackages(_pkgs);
            await LoadUIFromPackage();
        }

        /// <summary>
        /// All five buttons stay disabled while the action runs, so a double tap cannot start two
        /// actions. "Submit Job" submits. With no running task, a project is required before a task
        /// is picked. With a running task, an Off Job task (id 0) is recorded, which ends the clock
        /// and switches to review mode.
        /// </summary>
        async void BtnStartStopClicked(object sender, EventArgs e)
        {
            btnStart3.IsEnabled = btnStart4.IsEnabled = btnStart2.IsEnabled = btnStart1.IsEnabled = btnStart.IsEnabled = false;

            if (btnStart.Text.Equals("Submit Job"))
            {
                await Submit();
            }
            else if (!_hasActiveTask)
            {
                if (string.IsNullOrEmpty(btnProject.GetInputText("Select...")))
                {
                    await Popup.ShowMessage("Missing Entry", "You must have a project set.", "Ok");
                    // After the message the project picker opens, and the buttons are enabled
                    // again before returning.
                    await GetProject();
                    btnStart3.IsEnabled = btnStart4.IsEnabled = btnStart2.IsEnabled = btnStart1.IsEnabled = btnStart.IsEnabled = true;
                    return;
                }
                await GetTask();
            }
            else
            {
                TaskEntry te = new TaskEntry();
                te.id = 0;
                te.name = "Off Job";
                await AddNewTask(te);
            }
            btnStart3.IsEnabled = btnStart4.IsEnabled = btnStart2.IsEnabled = btnStart1.IsEnabled = btnStart.IsEnabled = true;
        }

        /// <summary>
        /// "Off Job" is offered only once the package has at least one task, and it is never added
        /// twice.
        /// </summary>
        void CheckOffJobTask()
        {
            if (_package.tasks.Count < 1)
            {
                _taskList.Remove("Off Job");
            }
            else
            {
                if (!_taskList.Contains("Off Job")){
                    _taskList.Add("Off Job");
                }
            }
        }


        /// <summary>
        /// Reloads the task list first, so tasks added during the shift appear, then opens the
        /// picker with SetTask as the callback.
        /// </summary>
        async Task GetTask()
        {
            await FillTaskList(); //pulls latest changes as tasks can add on mid clockin. 
            CheckOffJobTask();
            TreeSelect tsform = new TreeSelect(SetTask, false, _taskList);
            tsform.Title = "Select Task";
            await Navigation.PushAsync(tsform);
        }

        //Gets jobs based on project ID. Jobs are specific to projects
        async void FillJobs(bool showUI)
        {
            if (showUI)
                Popup.ShowLoading("Pulling Jobs");
            // Looks up the project entry for the package's project. With none, the jobs are
            // cleared, the picker is emptied and it stays on its current enabled state.
            ProjectEntry pe = _projectMap.FirstOrDefault(x => x.Value.projectID.Equals(_package.projectID)).Value;
            if (pe == null)
            {
                _jobMap.Clear();
                btnJob.List.Clear();
                btnJob.Value = "";
                return;
            }
            // Jobs are fetched for each project, and a null reply is treated as no jobs.
            List<Pair> jList = await Server.getJobsForProject(pe.id);
            List<string> keys = new List<string>();

            _jobMap.Clear();
            string key;
            foreach (Pair s in jList ?? new List<Pair>())
            {
                // A pair with Key "Roof" and Value 42 becomes the key "[42]: Roof", which maps to
                // the job id 42.
                key = string.Format("[{0}]: {1}", s.Value, s.Key);
                keys.Add(key);
                _jobMap.TryAdd<string, int>(key, (int)s.Value);
            }
            btnJob.List = keys;
            btnJob.IsEnabled = true;
            // A saved job id above 0 selects its key again, while -1 leaves the picker blank.
            if (_package.JobID > 0)
            {
                btnJob.Value = _jobMap.FirstOrDefault(x => x.Value == _package.JobID).Key;
            }
            // When called with showUI, the job picker opens by itself once the jobs are loaded.
            if (showUI)
            {
                Popup.HideLoading();
                btnJob.FireClickEvent();
            }
        }

        async void BtnProjectClicked(object sender, EventArgs e)
        {
            await GetProject();
        }

        /// <summary>
        /// Opens the filtered project search starting from the current project text, with
        /// SetProject as the callback.
        /// </summary>
        async Task GetProject()
        {
            FilteredInput input = new FilteredInput(SetProject, btnProject.GetInputText("Select..."), true, typeof(ProjectFilteredListController), null);
            input.Title = "Select Project";
            await Navigation.PushAsync(input);
        }

        //this method both saves the project and gets a new list of jobs
        void SetProject(object obj)
        {
            // A null project clears the project text, the address and the job, but the package's
            // projectID is left as it is.
            if (obj != null)
            {
                ProjectEntry pe = (ProjectEntry)obj;
                btnProject.SetInputText(pe.name, "Select...");
                lblAddress.Text = pe.address;
                // Jobs are reloaded and the job cleared only when the project actually changes.
                // The picker pops up only when scheduling is by job.
                if (_package.projectID != pe.projectID)
                {
                    btnJob.Value = "";
                    _package.projectID = pe.projectID;
                    FillJobs(Globals.GetPreferences().scheduleByJob);
                }
            }
            else
            {
                btnProject.SetInputText("", "Select...");
                lblAddress.Text = "";
                btnJob.Value = "";
            }
        }

        //Tasks are a company wide thing, not specific to a project. 
        async Task FillTaskList()
        {
            // Deleted tasks are skipped. A second "Install" with id 17 becomes "[17]: Install". A
            // name that is still taken after that is skipped, so each key in _taskMap is unique.
            var list = await Globals.getTaskList();
            List<TaskEntry> tl = list.tasks;
            _taskList = new List<string>();
            _taskMap.Clear();
            string name;
            foreach(TaskEntry te in tl)
            {
                if (te.deleted)
                    continue;
                name = _taskMap.ContainsKey(te.name) ? string.Format("[{0}]: {1}", te.id, te.name) : te.name;
                if (!_taskMap.ContainsKey(name))
                {
                    _taskList.Add(name);
                    _taskMap.Add(name, te);
                }
            }
            // Keeps the first three names in stored order and sorts the rest. With fewer than
            // three names GetRange throws, the exception is caught, and the list keeps its stored
            // order.
            try{
                List<string> tmpTaskList = _taskList.GetRange(3,_taskList.Count-3);
                tmpTaskList.Sort();
                _taskList = _taskList.GetRange(0,3);
                _taskList.AddRange(tmpTaskList);
            } catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Projects with no projectID are skipped. Keys are "[projectID]: name", and TryAdd keeps
        /// the first entry for a repeated key.
        /// </summary>
        async Task FillProjectList()
        {
            var list = await Globals.getProjectList();
            List<ProjectEntry> pl = list.projects;
            _projectNames = new List<string>();
            _projectMap.Clear();
            string name;
            foreach(ProjectEntry pe in pl)
            {
                if (string.IsNullOrEmpty(pe.projectID)){
                    continue;
                }
                name = string.Format("[{0}]: {1}", pe.projectID, pe.name);
                _projectNames.Add(name);
                _projectMap.TryAdd<string, ProjectEntry>(name, pe);
            }
        }

        /// <summary>
        /// Appends to the existing switch list, so it is meant to run once from Init. A later
        /// person who shares a name gets "[id]: name", and the logged-in user starts switched on. A
        /// non-admin with no linked personnel is sent back to the root page; a linked non-admin
        /// loses the personnel tab; admins get a sorted list.
        /// </summary>
        async Task FillPersonnelList()
        {
            bool userSelected, isAdmin = (await Globals.getPermissionsList()).Admin;
            var list = await Globals.getPersonnelList();
            List<PersonnelEntry> pl = list.personnel;

            userSelected = false;
            string name;
            foreach (PersonnelEntry pe in pl)
            {
                if (_personnelNames.Any(x => x.Name == pe.name))
                {
                    name = string.Format("[{0}]: {1}", pe.id, pe.name);
                }
                else
                {
                    name = pe.name;
                }
                _personnelNames.Add(new SwitchCellItem() { Name = name, Selected = pe.isLoggedUser, Data = pe });
                if (!userSelected && pe.isLoggedUser)
                {
                    userSelected = true;
                }
            }
            if (userSelected == false && !isAdmin)
            {
                await Popup.ShowMessage("Scheduling Error", "You are not setup in CyleNia to be able to use this feature. Make sure that your username is assigned to a schedule personnel.", "Ok");
                await Navigation.PopToRootAsync();
            }
            else if (!isAdmin)
            {
                base.Children.Remove(tabPeople); //remove personnel tab for non-admins
            }
            else
            {
                SortPersonnel();
            }

            
        }

        /// <summary>
        /// Selected people come first, then names in alphabetical order. A new collection is bound
        /// because the list cannot be sorted in place; it holds the same item objects, so their
        /// Selected values carry over.
        /// </summary>
        private void SortPersonnel()
        {
            try
            {
                _personnelNames = new ObservableCollection<SwitchCellItem>(_personnelNames.OrderByDescending(p => p.Selected).ThenBy(p => p.Name));
                lstPersonnel.ItemsSource = _personnelNames;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the working package into the page: the project, or a cleared project when none
        /// matches, the jobs without the picker popup, the personnel switches, the accessory rows,
        /// and for each task its review line and notes.
        /// </summary>
        async Task LoadUIFromPackage()
        {
            SetProject(_projectMap.FirstOrDefault(x => x.Value.projectID.Equals(_package.projectID)).Value);
            FillJobs(false);

            _loadingPersonnel = true;
            foreach (SwitchCellItem ai in _personnelNames)
            {
                ai.Selected = _package.personnel.Contains(((PersonnelEntry)ai.Data).id);
            }
            SortPersonnel();
            _loadingPersonnel = false;

            ClearAccessories();
            foreach (JobAccRequestEntry i in _package.accessories)
            {
                AddToVisibleList(i);
            }
            UpdateVisibleList();

            ClearNotes();
            _taskReviewList.Clear();
            foreach (TimeMaterialTask tmt in _package.tasks)
            {
                _taskReviewList.Add(string.Format("{0} started at: {1}", GetTaskName(tmt.taskID), tmt.taskStart.ToString("t")));
                foreach (string n in tmt.notes)
                {
                    AddNoteToList(GetTaskName(tmt.taskID), n);
                }
            }
        }

        /// <summary>
        /// Empty or cancelled input adds nothing.
        /// </summary>
        private async Task GetNote()
        {
            string note = await Popup.GetSingleInput("", "New Note", "Ok", "Cancel");
            if (!string.IsNullOrEmpty(note))
            {
                AddNote(note);
            }
        }

        /// <summary>
        /// The list and the map are cleared together, because the edit and delete handlers expect
        /// every row to have a map entry.
        /// </summary>
        void ClearNotes()
        {
            _notes.Clear();
            _notesMap.Clear();
        }

        void ClearAccessories()
        {
            _items.Clear();
        }

        /// <summary>
        /// The same note text on the current task is not added twice. The row is labelled with the
        /// current task's name.
        /// </summary>
        void AddNote(string note)
        {
            if(!CurrentTask.notes.Contains(note))
            {
                CurrentTask.notes.Add(note);
                AddNoteToList(CurrentTaskEntry.name, note);
            }
        }

        /// <summary>
        /// A note "fixed leak" under task "Install" shows as "Install: fixed leak". Assigning
        /// through the indexer means identical display text from two tasks shares one map entry
        /// instead of throwing.
        /// </summary>
        void AddNoteToList(string task, string note)
        {
            string noteDisplay = string.Format("{0}: {1}", task, note);
            MultiLineObject obj = new MultiLineObject();
            obj.Text = noteDisplay;
            _notes.Add(obj);
            _notesMap[noteDisplay] = note;
        }

        /// <summary>
        /// Rebuilds the package's personnel from the switches, and is skipped while
        /// LoadUIFromPackage is still setting them.
        /// </summary>
        void UpdatePackagePersonnel()
        {
            if (_loadingPersonnel)
            {
                return;
            }
            _package.personnel.Clear();
            foreach (SwitchCellItem cellItem in _personnelNames)
            {
                if (cellItem.Selected)
                {
                    _package.personnel.Add(((PersonnelEntry)cellItem.Data).id);
                }
            }
        }

        #region UIStuff

        /// <summary>
        /// Posts a label update to the main thread once a second until _hasTimer is cleared. For a
        /// task started at 9:00:00, the label at 10:02:05 reads "Install: 01:02:05".
        /// </summary>
        private async void UpdateTimer()
        {
            _hasTimer = true;
            while (_hasTimer)
            {
                Device.BeginInvokeOnMainThread(async () => {
                    if(_hasActiveTask)
                    {
                        lblCurrentTask.Text = lblCurrentTask1.Text = lblCurrentTask2.Text = lblCurrentTask3.Text = lblCurrentTask4.Text = string.Format("{0}: {1}", CurrentTaskEntry.name, (DateTime.Now - CurrentTask.taskStart).ToString("hh\\:mm\\:ss"));
                    }
                    else
                    {
                        lblCurrentTask.Text = lblCurrentTask1.Text = lblCurrentTask2.Text = lblCurrentTask3.Text = lblCurrentTask4.Text = "";
                    }
                    grpCurrentTask.IsVisible = grpCurrentTask1.IsVisible = grpCurrentTask2.IsVisible = grpCurrentTask3.IsVisible = grpCurrentTask4.IsVisible = _hasActiveTask;
                });
                await Task.Delay(1000);

            }
            _hasTimer = false;
        }

        //helps prevent data inaccuracies by lowering deviation between different uis. 
        void SetTaskActive(bool isActive)
        {
            // The inactive branch clears CurrentTask, which also resets the title. A timer loop is
            // started only if none is running.
            _hasActiveTask = isActive;
            btnStart.Text = btnStart1.Text = btnStart2.Text = btnStart3.Text = btnStart4.Text = (isActive ? "Stop Job" : "Start Job");

            btnSwitchTask3.IsVisible = btnSwitchTask4.IsVisible
                = btnSwitchTask2.IsVisible = btnSwitchTask1.IsVisible = btnSwitchTask.IsVisible = isActive;

            btnSwitchTask3.IsEnabled = btnSwitchTask4.IsEnabled
                = btnSwitchTask2.IsEnabled = btnSwitchTask1.IsEnabled = btnSwitchTask.IsEnabled = isActive;

            if (isActive)
            {
                lblCurrentTask.Text = lblCurrentTask1.Text = lblCurrentTask2.Text = lblCurrentTask3.Text = lblCurrentTask4.Text = string.Format("{0}: {1}", CurrentTaskEntry.name, (DateTime.Now - CurrentTask.taskStart).ToString("hh\\:mm\\:ss"));
            }
            else
            {
                lblCurrentTask.Text = lblCurrentTask1.Text = lblCurrentTask2.Text = lblCurrentTask3.Text = lblCurrentTask4.Text = "";
                CurrentTask = null;
            }
            grpCurrentTask.IsVisible = grpCurrentTask1.IsVisible = grpCurrentTask2.IsVisible = grpCurrentTask3.IsVisible = grpCurrentTask4.IsVisible = isActive;
            Popup.HideLoading();
            if(!_hasTimer){
                Task.Run(()=>{UpdateTimer();});
            }
        }

        /// <summary>
        /// Restarts the timer loop when returning to the page with a running task. The one-shot
        /// timer fires after a second, and returning false stops it from repeating.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if(_hasActiveTask && !_hasTimer)
            {
                Task.Run(()=>{UpdateTimer();});
            }

            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                OnPropertyChanged(VisualElement.HeightProperty.PropertyName);
                return false;
            });
        }

        /// <summary>
        /// Leaving the page stops the timer loop, copies the switch choices into the package and
        /// saves every package to the cache.
        /// </summary>
        protected override void OnDisappearing(){
            Device.BeginInvokeOnMainThread(async () => {
                _hasTimer = false;
                UpdatePackagePersonnel();
                await Cache.SaveTimeAndMaterialPackages(_pkgs);
            });
        }

        #endregion

    }
}
