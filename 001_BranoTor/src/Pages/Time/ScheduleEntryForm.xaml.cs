/*
 * Drives a page for viewing and editing one schedule entry, a ScheduleItem, that belongs to a
 * ScheduleCarousel parent. Init points the page at an item, keeps a clone of it for Cancel Edit,
 * and fills every button and label from it. The click handlers then open pickers or selection
 * pages and write the chosen values straight back into that same item. The _loading flag is raised
 * during Init so that filling the controls does not feed back into the item. Transmitting, adding,
 * copying and switching employee are handed to the parent.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTor;
using BranoTor.Extensions;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BranoTor
{
    public partial class ScheduleEntryForm : ContentPage
    {
        /// <summary>
        /// Owning carousel; supplies the employee list, the loaded schedule, conflict checks, Add,
        /// Transmit and page reloading.
        /// </summary>
        ScheduleCarousel _parent;
        TableSection _table;
        Fitting _fitting;
        FittingSetup _setup;
        /// <summary>
        /// The item being edited; handlers change it in place, so changes show in the parent's
        /// schedule without a separate save step.
        /// </summary>
        ScheduleItem _si;
        /// <summary>
        /// Clone taken at Init; Cancel Edit copies its fields back into _si.
        /// </summary>
        ScheduleItem _loaded;
        List<String> _names = new List<String>();
        /// <summary>
        /// Maps each job display string such as "[12]: Framing" back to its numeric job value;
        /// rebuilt on every FillJobs.
        /// </summary>
        Dictionary<String, int> _jobMap = new Dictionary<string, int>();
        /// <summary>
        /// Maps project display strings to ProjectEntry objects; rebuilt each time the project
        /// picker opens.
        /// </summary>
        Dictionary<String, ProjectEntry> _projectMap = new Dictionary<string, ProjectEntry>();
        /// <summary>
        /// Maps task display strings to TaskEntry objects; rebuilt each time the task picker opens.
        /// </summary>
        Dictionary<String, TaskEntry> _taskMap = new Dictionary<string, TaskEntry>();
        Dictionary<String, NoteEntry> _noteMap = new Dictionary<string, NoteEntry>();
        /// <summary>
        /// Employee names in the same order as _parent.Employees, so an index in this list is also
        /// an index into Employees.
        /// </summary>
        List<String> _empNames;
        internal bool isBlank = false;
        /// <summary>
        /// True only while Init fills the controls; it stops note edits from writing back and stops
        /// the start date from moving the end date.
        /// </summary>
        bool _loading;

        public ScheduleItem Si { get => _si; set => _si = value; }

        /// <summary>
        /// Wires up the handlers only; no item is shown until Init is called, and the handlers
        /// dereference _si, so they need Init to run first.
        /// </summary>
        public ScheduleEntryForm(ScheduleCarousel parent)
        {
            InitializeComponent();
            _parent = parent;
            btnEmployee.SetInputText(_parent.SelectedName, "Select...");
            // With one employee or none there is nothing to switch to, so the selector stays
            // disabled.
            btnEmployee.IsEnabled = _parent.Employees.Count > 1;
            btnEmployee.Clicked += BtnEmployee_Clicked;
            btnStartDate.Clicked += BtnStartDate_Clicked;
            btnEndDate.Clicked += BtnEndDate_Clicked;
            btnStartTime.Clicked += BtnStartTime_Clicked;
            btnEndTime.Clicked += BtnEndTime_Clicked;
            btnProject.Clicked += BtnProject_Clicked;
            this.TxtNote.TextChanged += TxtNote_TextChanged;
            InitJobs();
            btnTask.Clicked += BtnTask_Clicked;
            tglCompleted.Toggled += TglCompleted_Toggled;
            tglApproved.Toggled += TglApproved_Toggled;
            lblAddress.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(async o =>
                {
                    // Tapping a non-blank address opens a Google Maps search for the escaped
                    // address text.
                    if (!String.IsNullOrEmpty(lblAddress.Text.Trim()))
                        Device.OpenUri(new Uri(string.Format("https://maps.google.com/?q={0}", Uri.EscapeDataString(lblAddress.Text))));
                })
            });
            btnTransmit.Clicked += BtnTransmit_Clicked;
            btnMenu.Clicked += BtnMenu_Clicked;
            // The job panel is only shown when the scheduleByJob preference is set.
            if (!Globals.GetPreferences().scheduleByJob)
                pnlJob.IsVisible = false;
        }

        private void TxtNote_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skipped during Init, where TxtNote.Text is set from _si.note, so loading does not
            // write the note back onto itself.
            if (_loading) return;
            _si.note = TxtNote.Text;
        }

        /// <summary>
        /// Resets the switch to the item's Approved value, so the user cannot change approval from
        /// this page and the switch only shows state.
        /// </summary>
        void TglApproved_Toggled(object sender, ToggledEventArgs e)
        {
            tglApproved.IsToggled = _si.Approved;
        }

        /// <summary>
        /// The job picker starts disabled and is filled on demand by FillJobs when it is clicked.
        /// </summary>
        void InitJobs()
        {
            btnJob.Init(null, "Select Job");
            btnJob.IsEnabled = false;
            btnJob.OnClick += FillJobs;
            btnJob.OnValueSelected += OnJobSelected;
        }

        /// <summary>
        /// A null value leaves everything as it was. An empty string sets SubJobID to -1 as a "no
        /// job" marker. Any other string is looked up in _jobMap. In every non-null case the
        /// picker's value and list are cleared afterwards.
        /// </summary>
        void OnJobSelected(object value)
        {
            if (value is null)
                return;
            string s = value as string;
            btnJob.Value = "";
            btnJob.List.Clear();
            if (!String.IsNullOrEmpty(s))
            {
                _si.SubJobID = _jobMap[s];
            }
            else
                _si.SubJobID = -1;
        }

        /// <summary>
        /// Parameterless overload used as the picker's OnClick handler; it shows the loading popup.
        /// </summary>
        private async Task<bool> FillJobs()
        {
            return await FillJobs(true);
        }

        /// <summary>
        /// Asks the server for the jobs of the item's current project (_si.jobID) and rebuilds both
        /// the picker list and _jobMap. For example, a job with Key "Framing" and Value 12 becomes
        /// "[12]: Framing" mapped to 12. It always returns false.
        /// </summary>
        private async Task<bool> FillJobs(bool showProgress)
        {
            if (showProgress)
                Popup.ShowLoading("Pulling Jobs");
            var jobs = await Server.getJobsForProject(_si.jobID);
            List<String> list = new List<string>();
            _jobMap.Clear();
            foreach (var job in jobs)
            {
                string s = $"[{job.Value}]: {job.Key}";
                list.Add(s);
                _jobMap.TryAdd(s, (int)job.Value, false);
            }
            btnJob.List = list;
            btnJob.IsEnabled = true;
            if (showProgress)
                Popup.HideLoading();
            return false;
        }

        /// <summary>
        /// Turns the page into an empty, read-only template. Every input is cleared and disabled,
        /// and the employee selector and deleted label are hidden.
        /// </summary>
        public void SetAsTemplate()
        {
            btnEmployee.IsVisible = false;
            btnStartDate.SetInputText("", "Select...");
            btnEndDate.SetInputText("", "Select...");
            btnStartTime.SetInputText("", "Select...");
            btnEndTime.SetInputText("", "Select...");
            btnTask.SetInputText("", "Select...");
            btnJob.Value = "";
            btnProject.SetInputText("", "Select...");
            tglCompleted.IsEnabled = false;
            btnMenu.IsEnabled = false;
            btnTransmit.IsEnabled = false;
            btnEmployee.IsEnabled = false;
            btnStartDate.IsEnabled = false;
            btnEndDate.IsEnabled = false;
            btnStartTime.IsEnabled = false;
            btnEndTime.IsEnabled = false;
            btnProject.IsEnabled = false;
            btnJob.IsEnabled = false;
            btnTask.IsEnabled = false;
            lblDeleted.IsVisible = false;
        }

        /// <summary>
        /// Builds _empNames fresh on each click, so SwitchVisibleEmployee's index lookup matches
        /// the current Employees order.
        /// </summary>
        private async void BtnEmployee_Clicked(object sender, EventArgs e)
        {
            if (_parent.Employees.Count < 2)
                return;
            _empNames = new List<string>();
            foreach (var pe in _parent.Employees)
                _empNames.Add(pe.name);
            TreeSelect ts = new TreeSelect(SwitchVisibleEmployee, false, _empNames);
            await Navigation.PushAsync(ts);
        }

        /// <summary>
        /// Maps the chosen name back to its employee through its index in _empNames. If two
        /// employees share a name, IndexOf picks the first one. The parent then reloads its pages
        /// for that employee.
        /// </summary>
        private async Task SwitchVisibleEmployee(object arg)
        {
            if (arg is null)
                return;
            var text = arg as string;
            if (!String.IsNullOrEmpty(text))
            {
                Popup.ShowLoading("Loading Time Cards");
                await _parent.LoadPages(_parent.Employees[_empNames.IndexOf(text)]);
                Popup.HideLoading();
            }
        }

        private void TglCompleted_Toggled(object sender, ToggledEventArgs e)
        {
            _si.completed = e.Value;
        }

        /// <summary>
        /// The first menu choice is "Delete" or "UnDelete", depending on the item's current deleted
        /// flag. Delete and UnDelete only mark the item dirty and flip the flag; nothing is sent
        /// until Transmit.
        /// </summary>
        private async void BtnMenu_Clicked(object sender, EventArgs e)
        {
            var selection = await Popup.DisplayChoice("", _si.deleted ? "UnDelete" : "Delete", new string[] { "Add", "Edit", "Cancel Edit", "Copy To" });
            switch (selection)
            {
                case "Delete":
                    _si.dirty = true;
                    _si.deleted = true;
                    lblDeleted.IsVisible = true;
                    break;
                case "UnDelete":
                    _si.dirty = true;
                    _si.deleted = false;
                    lblDeleted.IsVisible = false;
                    break;
                case "Add":
                    // Adding requires the Admin permission; the new entry is placed at this item's
                    // end time for the same person.
                    var user = await Globals.getPermissionsList();
                    if (!user.Admin)
                    {
                        await Popup.ShowMessage("Permissions To Low", "Only a foreman can add time this way. Check the settings in CyleNia if you are supposed to be a foreman.", "Ok");
                        return;
                    }
                    await _parent.Add(_si.end, _si.personnelID);
                    break;
                case "Edit":
                    // Approved items cannot be edited at all. Other items need a confirmation
                    // first, then are marked dirty and unlocked.
                    if (_si.Approved)
                    {
                        await Popup.ShowMessage("Unable to Edit", "A schedule item cannot be edited after it has been approved.", "Ok");
                        break;
                    }
                    if (!await Popup.ShowMessage("Confirm Edit", "This item has already been transmitted. Do you really want to edit it?", "Yes", "Cancel"))
                        break;
                    _si.dirty = true;
                    SetEditMode(true);
                    break;
                case "Cancel Edit":
                    // Restores the editable fields from the _loaded snapshot, then re-runs Init.
                    // That redraws every control and takes a new snapshot of the restored item.
                    _si.dirty = false;
                    _si.start = _loaded.start;
                    _si.end = _loaded.end;
                    _si.jobID = _loaded.jobID;
                    _si.SubJobID = _loaded.SubJobID;
                    _si.taskID = _loaded.taskID;
                    _si.note = _loaded.note;
                    _si.completed = _loaded.completed;
                    await Init(_si);
                    break;
                case "Copy To":
                    // Copying also requires Admin. The target list offers every employee ID except
                    // the item's own person.
                    user = await Globals.getPermissionsList();
                    if (!user.Admin)
                    {
                        await Popup.ShowMessage("Permissions To Low", "Only a foreman can access time cards other than their own. Check the settings in CyleNia if you are supposed to be a foreman.", "Ok");
                        return;
                    }
                    MultiSelect ms = new MultiSelect(CopyEntryTo, false, _parent.empIDs.Where(x => x != _si.personnelID).ToList(), true);
                    ms.Title = "Copy To";
                    ms.SetSubmitText("Paste");
                    await Navigation.PushAsync(ms);
                    break;
            }
        }

        /// <summary>
        /// Employees whose existing entries conflict with this item are skipped. Every other
        /// employee gets a clone with id -1, marked dirty and not transmitted, so it is sent later
        /// as a new entry. The clone goes into the first schedule group with a matching
        /// personnelID; if there is no such group, the clone is dropped.
        /// </summary>
        private async Task CopyEntryTo(List<PersonnelEntry> employees)
        {
            foreach (var pe in employees)
            {
                if (CheckConflictWithExisting(pe))
                    continue;
                ScheduleItem clone = _si.clone();
                clone.personnelID = pe.id;
                clone.id = -1;
                clone.dirty = true;
                clone.transmitted = false;
                var item = _parent.LoadedSchedule.items.FirstOrDefault(x => x.personnelID == pe.id);
                item?.items.Add(clone);
            }
        }

        /// <summary>
        /// Finds the first schedule group holding any entry for the employee. It returns true as
        /// soon as _parent.CheckConflict reports a clash between one of that group's entries and
        /// this item. No group means no conflict.
        /// </summary>
        private bool CheckConflictWithExisting(PersonnelEntry pe)
        {
            var item = _parent.LoadedSchedule.items.FirstOrDefault(x => x.items.Any(y => y.personnelID == pe.id));
            if (item != null)
            {
                foreach (var si in item.items)
                {
                    if (_parent.CheckConflict(si, _si))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only when the parent's Transmit succeeds: a non-blank item has its dirty flag cleared
        /// and is locked again. Then the review page is re-initialised and this page is closed. On
        /// failure the page stays open and unchanged.
        /// </summary>
        private async void BtnTransmit_Clicked(object sender, EventArgs e)
        {
            if (await _parent.Transmit(false))
            {
                if (!_si.IsBlank)
                {
                    _si.dirty = false;
                    SetEditMode(false);
                }
                await _parent.ScheduleAndReviewParent.Init();
                await Navigation.PopAsync();
            }
        }

        private async void BtnTask_Clicked(object sender, EventArgs e)
        {
            var taskList = await Globals.getTaskList();
            List<String> list = new List<string>();
            _taskMap.Clear();
            // Deleted tasks are left out. A name already used as a key is shown as "[id]: name"
            // instead, so keys stay unique. For example, two tasks named "Paint" with ids 4 and 9
            // become "Paint" and "[9]: Paint".
            foreach (var task in taskList.tasks)
            {
                if (task.deleted)
                    continue;
                string s = !_taskMap.ContainsKey(task.name) ? task.name : $"[{task.id}]: {task.name}";
                list.Add(s);
                _taskMap.TryAdd(s, task, false);
            }
            // The first three entries keep their stored order, which SetTask keeps
            // most-recent-first; the rest are sorted alphabetically. With five tasks, entries 0 to
            // 2 stay put and entries 3 and 4 are sorted. With fewer than three, nothing is sorted.
            int recent = Math.Min(3, list.Count);
            var range = list.GetRange(recent, list.Count - recent);
            range.Sort();
            list = list.GetRange(0, recent);
            list.AddRange(range);
            TreeSelect ts = new TreeSelect(SetTask, false, list);
            await Navigation.PushAsync(ts);
        }

        /// <summary>
        /// Moves the chosen task to the front of the global task list and saves it, so it appears
        /// among the "recent" entries next time. The task's id is then stored on the item.
        /// </summary>
        private async Task SetTask(object obj)
        {
            if (obj is string key && !String.IsNullOrEmpty(key))
            {
                var taskList = await Globals.getTaskList();
                taskList.tasks.Remove(_taskMap[key]);
                taskList.tasks.Insert(0, _taskMap[key]);
                await Globals.setTaskList(taskList);
                await Globals.saveCurrentTaskList();
                _si.taskID = _taskMap[key].id;
                btnTask.SetInputText(key, "Select...");
            }
        }

        private async void BtnProject_Clicked(object sender, EventArgs e)
        {
            var projectList = await Globals.getProjectList();
            List<String> list = new List<string>();
            _projectMap.Clear();
            foreach (var project in projectList.projects)
            {
                // Projects are keyed as "[projectID]: name", but the item stores ProjectEntry.id,
                // which is also the field Init looks projects up by.
                string s = $"[{project.projectID}]: {project.name}";
                list.Add(s);
                _projectMap.TryAdd(s, project, false);
            }
            TreeSelect ts = new TreeSelect(SetProject, false, list);
            await Navigation.PushAsync(ts);
        }

        /// <summary>
        /// Changing to a different project clears the job display, since jobs belong to a project.
        /// An empty selection clears the job display but keeps the project.
        /// </summary>
        private async Task SetProject(object obj)
        {
            if (obj is string key && !String.IsNullOrEmpty(key))
            {
                if (_si.jobID != _projectMap[key].id)
                    btnJob.Value = "";
                _si.jobID = _projectMap[key].id;
                btnProject.SetInputText(key, "Select...");
                lblAddress.Text = _projectMap[key].address;
            }
            else
            {
                btnJob.Value = "";
            }
        }

        /// <summary>
        /// Each of the four date and time handlers first requires the Admin permission. The time
        /// pickers start at the item's current hour, minute and second.
        /// </summary>
        private async void BtnEndTime_Clicked(object sender, EventArgs e)
        {
            var user = await Globals.getPermissionsList();
            if (!user.Admin)
            {
                await Popup.ShowMessage("Permissions To Low", "Only a foreman can change time after it has been submitted. Check the settings in CyleNia if you are supposed to be a foreman.", "Ok");
                return;
            }
            DateTime t = _si.end;
            SetEndTime(await ValnebexDatePicker.ShowTimePicker("End Time", new TimeSpan(t.Hour, t.Minute, t.Second)));
        }

        private async void BtnStartTime_Clicked(object sender, EventArgs e)
        {
            var user = await Globals.getPermissionsList();
            if (!user.Admin)
            {
                await Popup.ShowMessage("Permissions To Low", "Only a foreman can change time after it has been submitted. Check the settings in CyleNia if you are supposed to be a foreman.", "Ok");
                return;
            }
            DateTime t = _si.start;
            SetStartTime(await ValnebexDatePicker.ShowTimePicker("Start Time", new TimeSpan(t.Hour, t.Minute, t.Second)));
        }

        private async void BtnStartDate_Clicked(object sender, EventArgs e)
        {
            var user = await Globals.getPermissionsList();
            if (!user.Admin)
            {
                await Popup.ShowMessage("Permissions To Low", "Only a foreman can change time after it has been submitted. Check the settings in CyleNia if you are supposed to be a foreman.", "Ok");
                return;
            }
            SetStartDate(await ValnebexDatePicker.Show("Start Date", _si.start));
        }

        private async void BtnEndDate_Clicked(object sender, EventArgs e)
        {
            var user = await Globals.getPermissionsList();
            if (!user.Admin)
            {
                await Popup.ShowMessage("Permissions To Low", "Only a foreman can change time after it has been submitted. Check the settings in CyleNia if you are supposed to be a foreman.", "Ok");
                return;
            }
            // The end date picker is seeded with the start date, not the end date.
            SetEndDate(await ValnebexDatePicker.Show("End Date", _si.start));
        }

        /// <summary>
        /// Replaces only the calendar date and keeps the start time of day. Outside Init, the end
        /// date is moved to the same day, so a shift stays within one day unless the end date is
        /// changed separately.
        /// </summary>
        private void SetStartDate(DateTime date)
        {
            DateTime d = new DateTime(date.Year, date.Month, date.Day, _si.start.Hour, _si.start.Minute, _si.start.Second);
            _si.start = d;
            btnStartDate.SetInputText(d.ToString("d"), "Select...");
            if (!_loading)
                SetEndDate(date);
        }

        /// <summary>
        /// Replaces only the calendar date and keeps the end time of day.
        /// </summary>
        private void SetEndDate(DateTime date)
        {
            DateTime d = new DateTime(date.Year, date.Month, date.Day, _si.end.Hour, _si.end.Minute, _si.end.Second);
            _si.end = d;
            btnEndDate.SetInputText(d.ToString("d"), "Select...");

        }

        /// <summary>
        /// Keeps the start date and replaces the time of day. A span over 12 hours triggers a
        /// warning: start 06:00 and end 19:00 on the same day gives 13 hours. The warning is not
        /// awaited, and the value is already applied.
        /// </summary>
        private void SetStartTime(TimeSpan time)
        {
            DateTime t = _si.start;
            DateTime d = new DateTime(t.Year, t.Month, t.Day, time.Hours, time.Minutes, time.Seconds);
            _si.start = d;
            btnStartTime.SetInputText(d.ToString("t"), "Select...");
            if ((_si.end - _si.start).TotalHours > 12)
                Popup.ShowMessage("Long Shift Warning", "This card covers more than 12 hours.", "Ok");
        }

        /// <summary>
        /// Keeps the end date and replaces the time of day, with the same 12-hour warning as
        /// SetStartTime.
        /// </summary>
        private void SetEndTime(TimeSpan time)
        {
            DateTime t = _si.end;
            DateTime d = new DateTime(t.Year, t.Month, t.Day, time.Hours, time.Minutes, time.Seconds);
            _si.end = d;
            btnEndTime.SetInputText(d.ToString("t"), "Select...");
            if ((_si.end - _si.start).TotalHours > 12)
                Popup.ShowMessage("Long Shift Warning", "This card covers more than 12 hours.", "Ok");
        }

        /// <summary>
        /// Toggles every editing control together. isFresh also clears the task text, but leaves
        /// _si.taskID unchanged.
        /// </summary>
        public void SetEditMode(bool isEdit, bool isFresh = false)
        {
            btnStartDate.IsEnabled = isEdit;
            btnEndDate.IsEnabled = isEdit;
            btnStartTime.IsEnabled = isEdit;
            btnEndTime.IsEnabled = isEdit;
            btnProject.IsEnabled = isEdit;
            btnJob.IsEnabled = isEdit;
            btnTask.IsEnabled = isEdit;
            tglCompleted.IsEnabled = isEdit;
            if (isFresh)
                btnTask.SetInputText("", "Select...");
        }

        /// <summary>
        /// Shows the page's position in the carousel, for example "3 of 10".
        /// </summary>
        public void SetCount(int number, int total) => txtCount.Text = $"{number} of {total}";

        /// <summary>
        /// Binds the page to si and snapshots it for Cancel Edit. Jobs are loaded quietly first, so
        /// the reverse lookup from SubJobID to a display string can use _jobMap. Any exception is
        /// passed to the error handler, and _loading is still cleared afterwards.
        /// </summary>
        public async Task Init(ScheduleItem si)
        {
            _si = si;
            _loaded = si.clone();
            try
            {
                _loading = true;
                await FillJobs(false);
                var projectList = await Globals.getProjectList();
                var project = projectList.projects.FirstOrDefault(x => x.id == _si.jobID);
                var taskList = await Globals.getTaskList();
                TaskEntry task = taskList.tasks.FirstOrDefault(x => x.id == _si.taskID);
                // If no job matches, this yields the default pair, which the check further down
                // treats as "no job to show".
                var job = _jobMap.FirstOrDefault(x => x.Value == _si.SubJobID);

                tglCompleted.IsToggled = _si.completed;
                tglApproved.IsToggled = _si.Approved;
                // Run while _loading is set, so the start date does not move the end date here.
                SetStartDate(_si.start);
                // An unset end date takes the start date instead.
                SetEndDate(_si.end == default ? _si.start : _si.end);
                btnStartTime.SetInputText(_si.start.ToString("t"), "Select...");
                btnEndTime.SetInputText(_si.end.ToString("t"), "Select...");

                if (project != null)
                {
                    btnProject.SetInputText($"[{project.projectID}]: {project.name}", "Select...");
                    lblAddress.Text = project.address;
                }
                else
                    btnProject.SetInputText("", "Select...");
                if (task != null)
                {
                    btnTask.SetInputText($"{task.name}", "Select...");
                }
                else
                    btnTask.SetInputText("", "Select...");

                TxtNote.Text = _si.note;
                if (!job.Equals(default(KeyValuePair<string, int>)))
                    btnJob.Value = job.Key;
                // Only items that have not been transmitted open ready for editing; transmitted
                // ones need the menu's Edit choice.
                SetEditMode(!_si.transmitted, false);
                lblDeleted.IsVisible = _si.deleted;
            }
            catch (Exception e)
            {
                ValnebexErrorHandling.HandleError(e, false);
            }
            _loading = false;
        }
    }
}
