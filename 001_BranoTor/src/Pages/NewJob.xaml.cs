/*
 * Runs a page that creates a new job or, after LoadJob, edits an existing one. The constructor
 * wires the buttons, prepares the customer dropdown and shows today's dates, and it starts the
 * default pressure-class lookup without awaiting it. Project and pressure class are picked on
 * child pages that call back into ProjectSet and PressureClassSet. The template button lets
 * CopyJob fill in a saved job's empty fields. CreateJob checks the required fields, writes the
 * form into _newJob, saves it as the current job, closes this page and opens the job's tab page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Extensions;
using BranoTor.FilteredListControllers;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Utilities;
using Xamarin.Forms;

namespace BranoTor
{
    public partial class NewJob : ContentPage
    {
        #region Fields

        private ProjectEntry _project = null;
        private Job _newJob = null;
        private string _pressureClass;
        private DateTime _startDate = new DateTime();
        private DateTime _requestDate = new DateTime();
        /// <summary>
        /// Stays 0 until a customer is picked, and becomes -1 when an empty selection arrives.
        /// </summary>
        private int _customerID;
        /// <summary>
        /// Maps each dropdown line built by FillCustomers back to its customer ID, so
        /// OnCustomerSelected can turn the selected text into an ID.
        /// </summary>
        private Dictionary<string, int> _customerMap = new Dictionary<string, int>();
        /// <summary>
        /// Set only by LoadJob, and it stops CreateJob from calling setUnique on an existing job.
        /// </summary>
        private bool _isEdit;

        #endregion

        #region Constructor

        public NewJob()
        {
            InitializeComponent();
            InitCustomers();
            btnStartDate.Clicked += BtnStartDate_Clicked;
            btnRequestDate.Clicked += BtnRequestDate_Clicked;
            btnProject.Clicked += BtnProject_Clicked;
            btnPressureClass.Clicked += BtnPressureClass_Clicked;
            btnSave.Clicked += BtnSave_Clicked;
            btnTemplates.Clicked += BtnTemplates_Clicked;
            lblProject.SetRequired();
            lblJob.SetRequired();
            lblPressureClass.SetRequired();
            // Not awaited, so the presets arrive later; the default is applied only if no pressure
            // class has been set by then, which means a value from LoadJob or the user wins.
            SetDefaultPressure();
            // Replaces the default DateTime values with the current time before showing them.
            UpdateDates();

            // In remote-entry-only mode the customer group is hidden, so the customer is left as
            // it was when saving.
            if (Globals.GetPreferences().remoteEntryOnly)
            {
                grpCustomer.IsVisible = false;
            }
        }

        /// <summary>
        /// Looks for a project named CustomerEntry_ plus the preference user name and creates it if
        /// none exists, then selects it through ProjectSet.
        /// </summary>
        private async void SetREOProject()
        {
            string projectName = $"CustomerEntry_{Globals.GetPreferences().userName}";
            var project = (await Globals.getProjectList()).projects.FirstOrDefault(p => p.name.Equals(projectName));
            if (project == null)
            {
                //create new REO
                project = await Globals.CreateNewProject(projectName);
            }

            ProjectSet(project);
        }

        private async void SetDefaultPressure()
        {
            FittingsSetup presets = await Globals.getPresets();
            if (string.IsNullOrEmpty(_pressureClass))
            {
                PressureClassSet(presets.defaultPressure);
            }
        }

        private void InitCustomers()
        {
            btnCustomer.Init(null, "Select Customer");
            btnCustomer.OnClick += FillCustomers;
            btnCustomer.OnValueSelected += OnCustomerSelected;
        }

        /// <summary>
        /// Click handler for the customer dropdown, which always shows the loading popup while the
        /// list is pulled.
        /// </summary>
        private async Task<bool> FillCustomers()
        {
            return await FillCustomers(true);
        }

        private async Task<bool> FillCustomers(bool showProgress)
        {
            if (showProgress)
            {
                Popup.ShowLoading("Pulling Customers");
            }

            // The list is fetched again on each call, and the map is rebuilt from scratch so it
            // matches the new entries.
            List<Pair> customerData = await Server.getCustomerList();

            List<string> dropdownData = new List<string>();
            _customerMap.Clear();
            foreach (Pair pair in customerData)
            {
                // A pair with Key "North Yard" and Value 12 becomes the entry "[12]: North Yard",
                // which maps to 12; for duplicate entry text, TryAdd keeps the first ID.
                string dropdownEntry = string.Format("[{0}]: {1}", pair.Value, pair.Key);
                dropdownData.Add(dropdownEntry);
                _customerMap.TryAdd(dropdownEntry, (int) pair.Value);
            }

            btnCustomer.List = dropdownData;
            btnCustomer.IsEnabled = true;
            if (showProgress)
            {
                Popup.HideLoading();
            }

            return false;
        }

        /// <summary>
        /// A null value leaves _customerID unchanged. A non-empty value must be one of the entries
        /// from FillCustomers, because the dictionary indexer throws for any other key.
        /// </summary>
        private void OnCustomerSelected(object value)
        {
            if (value == null)
            {
                return;
            }

            string customer = (string)value;

            if (!string.IsNullOrEmpty(customer))
            {
                _customerID = _customerMap[customer];
            }
            else
            {
                _customerID = -1;
            }
        }

        public async Task LoadJob(Job openJob)
        {
            // Matches on either projectID or name because CreateJob stores one or the other in
            // job.id, depending on the UseProjectNameAsID preference.
            ProjectEntry project = (await Globals.getProjectList()).projects.FirstOrDefault(x => x.projectID.Equals(openJob.id) || x.name.Equals(openJob.id));
            _newJob = openJob;
            Title = _newJob.name;
            if (project != null)
            {
                ProjectSet(project);
            }

            txtJob.Text = _newJob.name;
            PressureClassSet(_newJob.pressureClass);
            btnCustomer.Value = _newJob.customer;
            _startDate = _newJob.startDate;
            _requestDate = _newJob.requestedDate;
            UpdateDates();
            txtComments.Text = _newJob.comments;
            // Edit mode locks the project, job name and template copy, so only the pressure class,
            // customer, dates and comments can change.
            btnProject.IsEnabled = false;
            btnTemplates.IsEnabled = btnTemplates.IsVisible = false;
            txtJob.IsEnabled = false;
            txtJob.TextColor = Color.LightGray;
            _isEdit = true;
        }

        /// <summary>
        /// Callback for the template TreeSelect, which passes the chosen saved job's ID as an
        /// object. After confirmation, only fields that are still empty are filled.
        /// </summary>
        private async Task CopyJob(object jobToCopy)
        {
            var jobId = (string)jobToCopy;
            jobId = jobId.Trim(true);
            if (!await Popup.ShowMessage("Copy Job?", "Copy everything possible from job?", "Copy", "Cancel")) return;
            try
            {
                Popup.ShowLoading("Copying");
                // The copied job becomes _newJob, so CreateJob saves this object. Because _isEdit
                // is false, it first calls setUnique on it.
                _newJob = await Storage.DeSerializeFile<Job>($"jobs/{jobId}");
                if (string.IsNullOrEmpty(_pressureClass))
                {
                    PressureClassSet(_newJob.pressureClass);
                }

                if (string.IsNullOrEmpty(txtComments.Text))
                {
                    txtComments.Text = _newJob.comments;
                }

                if (string.IsNullOrEmpty(btnCustomer.Value))
                {
                    btnCustomer.Value = _newJob.customer;
                }

                Popup.HideLoading();
                await Popup.ShowMessage("Finished Copying", "This new job will not be created until you save it", "Ok");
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

        #endregion

        /// <summary>
        /// The second argument is false, so the picker shows no free-entry Set group and a saved
        /// job can only be chosen from the list.
        /// </summary>
        private async void BtnTemplates_Clicked(object sender, EventArgs e)
        {
            TreeSelect ts = new TreeSelect(CopyJob, false, typeof(SavedJobListController));
            await Navigation.PushAsync(ts);
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            await CreateJob();
        }

        /// <summary>
        /// The checks run in this order (project, then job name, then pressure class), and the
        /// first one that fails shows its message and stops the save.
        /// </summary>
        private async Task CreateJob()
        {
            string jobName = txtJob.Text.Trim(true);

            if (_project == null)
            {
                await Popup.ShowMessage("Missing Entry", "Project must be set", "Ok");
                return;
            }

            if (string.IsNullOrEmpty(jobName))
            {
                await Popup.ShowMessage("Missing Entry", "Job must be set", "Ok");
                return;
            }

            if (string.IsNullOrEmpty(_pressureClass))
            {
                await Popup.ShowMessage("Missing Entry", "Pressure class must be set", "Ok");
                return;
            }

            try
            {
                Popup.ShowLoading("Saving Job");
                if (_newJob == null)
                {
                    _newJob = new Job(false, true);
                }

                _newJob.dirty = true;

                // Only new jobs, including ones copied from a template, are given a unique
                // identity; edited jobs keep theirs.
                if (!_isEdit)
                {
                    _newJob.setUnique();
                }

                _newJob.name = txtJob.Text.Trim(true);
                // LoadJob depends on this choice when it looks the project up again.
                _newJob.id = Globals.GetPreferences().UseProjectNameAsID ? _project.name : _project.projectID;
                _newJob.ProjectID = _project.id;
                _newJob.pressureClass = _pressureClass;
                _newJob.customer = btnCustomer.Value.Trim(true);
                _newJob.startDate = _startDate;
                _newJob.requestedDate = _requestDate;
                _newJob.comments = txtComments.Text.Trim(true);
                
                // The job has to be the current job before saveCurrentJob, which saves that job.
                Globals.setCurrentJob(_newJob);

                await Globals.saveCurrentJob();

                // This page is popped before the job tab page is pushed on the main menu's
                // navigation stack.
                await Navigation.PopAsync();
                if (MainMenu.Instance != null)
                {
                    await MainMenu.Instance.Navigation.PushAsync(new JobTabPage(_newJob));
                }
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

        /// <summary>
        /// Takes an object so it can serve as the FilteredInput callback, but the value must be a
        /// string.
        /// </summary>
        private void PressureClassSet(object newValue)
        {
            _pressureClass = ((string)newValue).Trim(true);
            btnPressureClass.SetInputText(_pressureClass, "Select...");
        }

        private async void BtnPressureClass_Clicked(object sender, EventArgs e)
        {
            FilteredInput fi = new FilteredInput(PressureClassSet, btnPressureClass.GetInputText("Select..."), false,
                typeof(PressureClassFilteredListController));
            await Navigation.PushAsync(fi);
        }

        /// <summary>
        /// A null project clears _project and returns early, so the button keeps its old text while
        /// CreateJob treats the project as missing.
        /// </summary>
        private void ProjectSet(object newValue)
        {
            _project = (ProjectEntry) newValue;
            if (_project == null)
            {
                return;
            }

            string selection = _project.name.Trim(true);
            // When the project has no name, the button shows its projectID instead.
            if (string.IsNullOrEmpty(selection))
            {
                selection = _project.projectID.ToString();
            }

            btnProject.SetInputText(selection, "Select...");
        }

        private async void BtnProject_Clicked(object sender, EventArgs e)
        {
            FilteredInput fi = new FilteredInput(ProjectSet, btnProject.GetInputText("Select..."), true,
                typeof(ProjectFilteredListController));
            await Navigation.PushAsync(fi);
        }

        private async void BtnRequestDate_Clicked(object sender, EventArgs e)
        {
            _requestDate = await ValnebexDatePicker.Show("Request Date", _requestDate);
            UpdateDates();
        }

        /// <summary>
        /// Any date still at its default value is set to now. Both buttons then show the dates in
        /// the current culture's short date format.
        /// </summary>
        private void UpdateDates()
        {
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
    }
}
