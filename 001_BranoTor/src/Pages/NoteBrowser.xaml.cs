/*
 * Shows a filterable list of notes and keeps five pickers (project, job, customer, category group,
 * category) in step with the integer IDs sent to the server. Each picker is filled on click from a
 * server or global list into a map from a display label, usually "[id]: name", to an ID. Picking a
 * label looks up its ID and reloads the notes. On start the project list is loaded, and then
 * project, job and customer are preset from the latest time-and-material package or, if there is
 * none, from the current job. -1 is the value held when nothing is picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BranoTor.Extensions;
using BranoTor.Images;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    
    public partial class NoteBrowser : ContentPage
    {
        /// <summary>
        /// Label-to-ID maps. Each is rebuilt by its Fill method and read by its selection handler,
        /// and a picked label missing from its map makes the indexer throw KeyNotFoundException.
        /// </summary>
        Dictionary<string, int> _jobMap = new Dictionary<string, int>();
        Dictionary<string, int> _customerMap = new Dictionary<string, int>();
        Dictionary<string, int> _personnelMap = new Dictionary<string, int>();
        Dictionary<string, int> _categoryGroupMap = new Dictionary<string, int>();
        Dictionary<string, int> _categoriesMap = new Dictionary<string, int>();

        /// <summary>
        /// Filter IDs sent by LoadNotes. They are set by the selection handlers and by
        /// FillFromHistory.
        /// </summary>
        int _projectID = -1;
        int _jobID = -1;
        int _customerID = -1;
        int _categoryGroupID = -1;
        int _categoryID = -1;

        Dictionary<string, int> _projectMap = new Dictionary<string, int>();
        /// <summary>
        /// Sent in place of project and job when no project ID above zero is selected.
        /// </summary>
        int _employeeID = -1;

        public NoteBrowser()
        {
            InitializeComponent();
            LstNotes.HasUnevenRows = true;
            LstNotes.SeparatorColor = Hue.ValnebexRed;

            BtnFilter.Clicked += BtnFilter_Clicked;

            // InitProjects is async void, so the later Init calls can run before the project list
            // has loaded and FillFromHistory has preset the pickers.
            try
            {
                InitProjects();
                InitJobs();
                InitCustomers();
                InitCategoryGroups();
                InitCategories();
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleError(ex, false);
            }
        }

        private void BtnFilter_Clicked(object sender, EventArgs e)
        {
            PnlFilter.IsVisible = !PnlFilter.IsVisible;
        }

        /// <summary>
        /// Presets the filters and then loads notes with setFilterVisibility true. With saved
        /// packages it uses the last one: the projectID string is used only if it parses to a
        /// number above zero, and a JobID above zero loads that project's jobs before matching.
        /// With no packages it falls back to the current job and also sets the customer.
        /// </summary>
        private async void FillFromHistory()
        {
            try
            {
                var packages = await Cache.GetTimeAndMaterialPackages();
                if (packages.Count > 0)
                {
                    var package = packages.Last();
                    int tempProjectID;
                    if (int.TryParse(package.projectID, out tempProjectID))
                    {
                        if (tempProjectID > 0)
                        {
                            // FirstOrDefault on a dictionary returns a default pair when nothing
                            // matches, so the button Value becomes null while the ID is still set.
                            var mappedProject = _projectMap.FirstOrDefault(x => x.Value == tempProjectID);
                            btnProject.Value = mappedProject.Key;
                            _projectID = tempProjectID;
                        }
                    }

                    if (package.JobID > 0)
                    {
                        // FillJobs queries by _projectID, so it must run after the project ID
                        // above is set.
                        await FillJobs();
                        var mappedJob = _jobMap.FirstOrDefault(x => x.Value == package.JobID);
                        btnJob.Value = mappedJob.Key;
                        _jobID = package.JobID;
                    }

                }
                else
                {
                    var job = await Globals.getCurrentJob();
                    if (job != null)
                    {
                        if (job.ProjectID > 0)
                        {
                            var mapped = _projectMap.FirstOrDefault(x => x.Value == job.ProjectID);
                            btnProject.Value = mapped.Key;
                            _projectID = job.ProjectID;
                        }

                        await FillJobs();
                        // The button gets the job's bare name rather than a map label, and the ID
                        // comes straight from the job, so no map lookup is needed here.
                        btnJob.Value = job.name;
                        _jobID = job.dbID;

                        await FillCustomers();
                        btnCustomer.Value = job.customer;
                        // The customer may appear bare or inside a label. With job.customer "North
                        // Depot", both "North Depot" and "[12]: North Depot" match, and the first
                        // match found gives the ID, here 12.
                        var customerKey = _customerMap.Keys.FirstOrDefault(x => x == job.customer || x.EndsWith("]: " + job.customer));
                        if (customerKey != null)
                            _customerID = _customerMap[customerKey];
                    }
                }

                LoadNotes(true);
            }
            catch (Exception ex)
            {
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        private void InitCategoryGroups()
        {
            btnCategoryGroup.Init(null, "Select Category Group");
            btnCategoryGroup.OnClick += FillCategoryGroups;
            btnCategoryGroup.OnValueSelected += OnCategoryGroupSelected;
        }

        private void InitCategories()
        {
            btnCategory.Init(null, "Select Category");
            btnCategory.OnClick += FillCategories;
            btnCategory.OnValueSelected += OnCategorySelected;
        }

        private async void InitProjects()
        {
            btnProject.Init(null, "Select Project");
            btnProject.OnClick += FillProjects;
            btnProject.OnValueSelected += OnProjectSelected;

            await FillProjects();
            FillFromHistory();
        }

        private void InitJobs()
        {
            btnJob.Init(null, "Select Job");
            btnJob.IsEnabled = false;
            btnJob.OnClick += FillJobs;
            btnJob.OnValueSelected += OnJobSelected;
        }

        private void InitCustomers()
        {
            btnCustomer.Init(null, "Select Customer");
            btnCustomer.OnClick += FillCustomers;
            btnCustomer.OnValueSelected += OnCustomerSelected;
        }

        /// <summary>
        /// Refreshes the server note list with the current IDs, then reads it back from Globals and
        /// binds it. HideLoading sits after the catch, so the popup closes on failure too.
        /// </summary>
        async void LoadNotes(bool setFilterVisibility = false)
        {
            Popup.ShowLoading("Pulling Notes");
            try
            {
                // A project above zero means a query by project and job with employee -1.
                // Otherwise project and job go as -1 and _employeeID is sent instead. Category
                // group, category and customer are sent in both cases.
                if (_projectID > 0)
                    await Server.refreshNoteList(_projectID, _jobID, -1, _categoryGroupID, _categoryID, _customerID);
                else
                    await Server.refreshNoteList(-1, -1, _employeeID, _categoryGroupID, _categoryID, _customerID);

                var notes = (await Globals.getNoteList()).Notes;
                LstNotes.ItemsSource = notes;
                // With notes, the filter button shows and the panel hides. With zero notes, the
                // button hides and the panel stays open.
                if (setFilterVisibility)
                {
                    BtnFilter.IsVisible = notes.Count > 0;
                    PnlFilter.IsVisible = !BtnFilter.IsVisible;
                }
            }
            catch (Exception ex)
            {
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
            Popup.HideLoading();
        }

        /// <summary>
        /// The job is cleared because FillJobs fetches jobs per project. An empty label, which is
        /// the blank entry added by FillProjects, sets the project ID to -1.
        /// </summary>
        void OnProjectSelected(object value)
        {
            {
                btnJob.IsEnabled = false;
                btnJob.Value = "";
                _jobID = -1;
                btnJob.IsEnabled = true;

                var v = (string)value;
                if (!string.IsNullOrEmpty(v))
                    _projectID = _projectMap[v];
                else
                    _projectID = -1;

                LoadNotes();
            }
        }

        void OnJobSelected(object value)
        {
            var v = (string)value;
            if (!string.IsNullOrEmpty(v))
                _jobID = _jobMap[v];
            else
                _jobID = -1;

            LoadNotes();
        }

        void OnCustomerSelected(object value)
        {
            var v = (string)value;
            if (!string.IsNullOrEmpty(v))
                _customerID = _customerMap[v];
            else
                _customerID = -1;

            LoadNotes();
        }

        async Task<bool> FillCategoryGroups()
        {
            return await FillCategoryGroups(true);
        }

        /// <summary>
        /// Replaces the group list and map with server pairs of name and ID. For example, key
        /// "Safety" with value 4 gives label "[4]: Safety" mapped to 4. If two pairs give the same
        /// label, TryAdd keeps the first ID. The method returns false.
        /// </summary>
        async Task<bool> FillCategoryGroups(bool showProgress)
        {
            if (showProgress)
                Popup.ShowLoading("Pulling Category Groups");

            var categoryGroups = await Server.GetCategoryGroupList();

            var categoryGroupNames = new List<string>();
            _categoryGroupMap.Clear();
            foreach (var p in categoryGroups)
            {
                string k = $"[{p.Value}]: {p.Key}";
                categoryGroupNames.Add(k);
                _categoryGroupMap.TryAdd(k, (int)p.Value);
            }

            btnCategoryGroup.List = categoryGroupNames;
            btnCategoryGroup.IsEnabled = true;
            if (showProgress)
                Popup.HideLoading();

            return false;
        }

        /// <summary>
        /// The old category ID is dropped because FillCategories fetches categories for the
        /// selected _categoryGroupID.
        /// </summary>
        void OnCategoryGroupSelected(object value)
        {
            var v = (string)value;
            if (!string.IsNullOrEmpty(v))
                _categoryGroupID = _categoryGroupMap[v];
            else
                _categoryGroupID = -1;

            //reset categories
            btnCategory.Value = "";
            _categoryID = -1;
            LoadNotes();
        }

        void OnCategorySelected(object value)
        {
            var v = (string)value;
            if (!string.IsNullOrEmpty(v))
                _categoryID = _categoriesMap[v];
            else
                _categoryID = -1;

            LoadNotes();
        }

        async Task<bool> FillCategories()
        {
            return await FillCategories(true);
        }

        /// <summary>
        /// Fetches categories for the current _categoryGroupID, which is -1 when no group is
        /// picked. Labels are built as for groups, and unlike projects and jobs, no blank entry is
        /// added.
        /// </summary>
        async Task<bool> FillCategories(bool showProgress)
        {
            if (showProgress)
                Popup.ShowLoading("Pulling Categories");

            var categories = await Server.GetCategoriesList(_categoryGroupID);

            var categoryNames = new List<string>();
            _categoriesMap.Clear();
            foreach (var p in categories)
            {
                string k = $"[{p.Value}]: {p.Key}";
                categoryNames.Add(k);
                _categoriesMap.TryAdd(k, (int)p.Value);
            }

            btnCategory.List = categoryNames;
            btnCategory.IsEnabled = true;
            if (showProgress)
                Popup.HideLoading();

            return false;
        }

        async Task<bool> FillProjects()
        {
            return await FillProjects(true); 
        }

        /// <summary>
        /// Labels show each entry's projectID, but the map stores the entry's id. That stored value
        /// is what goes into _projectID and is matched by FillFromHistory.
        /// </summary>
        async Task<bool> FillProjects(bool showProgress)
        {
            if (showProgress)
                Popup.ShowLoading("Pulling Projects");

            var projectEntryList = (await Globals.getProjectList()).projects;

            var projectNameList = new List<string>();
            _projectMap.Clear();
            foreach (var p in projectEntryList)
            {
                string k = $"[{p.projectID}]: {p.name}";
                projectNameList.Add(k);
                _projectMap.TryAdd(k, p.id);
            }

            //Add blank too to remove project filtering
            _projectMap.TryAdd("", -1);
            projectNameList.Add("");

            btnProject.List = projectNameList;
            if (showProgress)
                Popup.HideLoading();

            return false;
        }

        async Task<bool> FillJobs()
        {
            return await FillJobs(true);
        }

        /// <summary>
        /// Fetches jobs for the current _projectID, so the project must be set first. The list ends
        /// with a blank entry mapped to -1, and the job button is enabled once the list is in
        /// place.
        /// </summary>
        async Task<bool> FillJobs(bool showProgress)
        {
            if (showProgress)
                Popup.ShowLoading("Pulling Jobs");

            var jobs = await Server.getJobsForProject(_projectID);

            var jobNameList = new List<string>();
            _jobMap.Clear();
            foreach (var p in jobs)
            {
                string k = $"[{p.Value}]: {p.Key}";
                jobNameList.Add(k);
                _jobMap.TryAdd(k, (int)p.Value);
            }

            //Add blank too to remove job filtering
            _jobMap.TryAdd("", -1);
            jobNameList.Add("");

            btnJob.List = jobNameList;
            btnJob.IsEnabled = true;
            if (showProgress)
                Popup.HideLoading();

            return false;
        }

        async Task<bool> FillCustomers()
        {
            return await FillCustomers(true);
        }

        async Task<bool> FillCustomers(bool showProgress)
        {
            if (showProgress)
                Popup.ShowLoading("Pulling Customers");

            var customers = await Server.getCustomerList();

            var customerNames = new List<string>();
            _customerMap.Clear();
            foreach (var p in customers)
            {
                string k = $"[{p.Value}]: {p.Key}";
                customerNames.Add(k);
                _customerMap.TryAdd(k, (int)p.Value);
            }

            btnCustomer.List = customerNames;
            btnCustomer.IsEnabled = true;
            if (showProgress)
                Popup.HideLoading();

            return false;
        }
    }
}
