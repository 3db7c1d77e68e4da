/*
 * Builds a note that can be tied to a project, job, customer, employee, category group and
 * category, and transmits it to the server. Each picker button fetches its list when clicked and
 * shows the entries as bracketed labels. A dictionary per picker maps a chosen label back to its
 * numeric id, with -1 meaning nothing chosen. After wiring the pickers, the constructor calls
 * FillFromHistory. That method pre-fills project, job and customer from the latest
 * time-and-material package or, when there are none, from the current job. Save sends the note
 * only when the comment text is not empty, then closes the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Controls;
using BranoTor.Extensions;
using BranoTor.FilteredListControllers;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor;

public partial class AddNote : Xamarin.Forms.ContentPage
{
    /// <summary>
    /// These label-to-id maps are rebuilt by the matching Fill method each time its list is
    /// fetched, and the selection handlers look chosen labels up here.
    /// </summary>
    private Dictionary<string, int> _jobMap = new Dictionary<string, int>();
    private Dictionary<string, int> _customerMap = new Dictionary<string, int>();
    private Dictionary<string, int> _personnelMap = new Dictionary<string, int>();
    private Dictionary<string, int> _categoryGroupMap = new Dictionary<string, int>();
    private Dictionary<string, int> _categoriesMap = new Dictionary<string, int>();

    /// <summary>
    /// These hold the selected ids. A value of -1 stands for no selection and is sent as-is in the
    /// note.
    /// </summary>
    private int _jobID = -1;
    private int _customerID = -1;
    private int _categoryGroupID = -1;
    private int _categoryID = -1;

    private ProjectEntry _project;
    /// <summary>
    /// Keyed by the "[projectID]: name" label built in FillProjectList.
    /// </summary>
    private Dictionary<string, ProjectEntry> _projectMap = new Dictionary<string, ProjectEntry>();
    private List<string> _projectNames;

    private int _employeeID = -1;

    public AddNote()
    {
        InitializeComponent();

        try
        {
            btnProject.Clicked      += BtnProject_Clicked;
            btnSave.Clicked         += BtnSave_Clicked;
            BtnClearProject.Clicked += BtnClearProject_Clicked;

            InitJobs();
            InitCustomers();
            InitEmployees();
            InitCategoryGroups();
            InitCategories();

            // FillFromHistory is async void, so this try only covers its synchronous start. Later
            // failures are handled by its own catch.
            FillFromHistory();
        }
        catch (Exception ex)
        {
            ValnebexErrorHandling.HandleError(ex, false);
        }
    }

    private void BtnClearProject_Clicked(object sender, EventArgs e)
    {
        ProjectSet(null);
    }

    /// <summary>
    /// Populate the controls from the latest job/project that was clocked into.
    /// </summary>
    private async void FillFromHistory()
    {
        try
        {
            List<TimeMaterialPackage> pkgs = await Cache.GetTimeAndMaterialPackages();

            // The project map has to be filled before ProjectSet is called below, because the
            // project is looked up in it.
            await FillProjectList();

            if (pkgs.Count > 0)
            {
                TimeMaterialPackage package = pkgs.Last();
                // Takes the most recent package. If no project has a matching projectID,
                // FirstOrDefault yields a default pair whose Value is null, and ProjectSet clears
                // the project.
                ProjectSet(_projectMap.FirstOrDefault(x => x.Value.projectID.Equals(package.projectID)).Value);

                if (package.JobID > 0)
                {
                    // Jobs are fetched after ProjectSet because FillJobs queries jobs for the
                    // selected project. If the package's job id isn't in the fetched list,
                    // mappedJob is null.
                    await FillJobs();

                    string mappedJob = _jobMap.FirstOrDefault((x) => x.Value == package.JobID).Key;

                    btnJob.Value = mappedJob;
                    _jobID = package.JobID;
                }
            }
            else
            {
                Job job = await Globals.getCurrentJob();

                if (job != null)
                {
                    // A project matches when either its projectID or its name equals the job's id.
                    if (_projectMap.Any(x => x.Value.projectID.Equals(job.id) || x.Value.name.Equals(job.id)))
                    {
                        ProjectSet(_projectMap.FirstOrDefault(x => x.Value.projectID.Equals(job.id) || x.Value.name.Equals(job.id)).Value);
                    }

                    await FillJobs();

                    // The job button shows the plain job name rather than a bracketed label, and
                    // the id is taken straight from the job.
                    btnJob.Value = job.name;
                    _jobID       = job.dbID;

                    await FillCustomers();

                    btnCustomer.Value = job.customer;
                    // The customer is matched by its bare name or by a label ending with it. For
                    // example, a customer of Acme matches the key "[12]: Acme" and sets
                    // _customerID to 12; with no match, the id stays as it was.
                    string customerKey = _customerMap.Keys.FirstOrDefault(x => x == job.customer || x.EndsWith("]: " + job.customer));
                    if (customerKey != null)
                    {
                        _customerID = _customerMap[customerKey];
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Hides any loading popup a Fill call left open when it threw before reaching
            // HideLoading.
            Popup.HideLoading();
            await ValnebexErrorHandling.HandleErrorAsync(ex, false);
        }
    }

    private async Task FillProjectList()
    {
        List<ProjectEntry> projects = (await Globals.getProjectList()).projects;
        _projectNames = new List<string>();
        _projectMap.Clear();
        foreach (ProjectEntry project in projects)
        {
            // Projects without a projectID are left out of both the names and the map.
            if (!string.IsNullOrEmpty(project.projectID))
            {
                string name = $"[{project.projectID}]: {project.name}";
                _projectNames.Add(name);
                _projectMap.TryAdd(name, project, false);
            }
        }
    }

    /// <summary>
    /// The job picker starts disabled; ProjectSet or a Fill of the jobs enables it.
    /// </summary>
    private void InitJobs()
    {
        btnJob.Init(null, "Select Job");
        btnJob.IsEnabled     =  false;
        btnJob.OnClick       += FillJobs;
        btnJob.OnValueSelected += OnJobSelected;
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

    private void InitCustomers()
    {
        btnCustomer.Init(null, "Select Customer");
        btnCustomer.OnClick += FillCustomers;
        btnCustomer.OnValueSelected += OnCustomerSelected;
    }

    private void InitEmployees()
    {
        btnEmployee.Init(null, "Select Employee");
        btnEmployee.OnClick += FillEmployees;
        btnEmployee.OnValueSelected += OnEmployeeSelected;
    }

    private void OnJobSelected(object value)
    {
        string jobName = (string)value;
        if (!string.IsNullOrEmpty(jobName))
        {
            // The value is one of the labels FillJobs put in both the list and the map, and an
            // empty value clears the selection. The other selection handlers follow the same
            // pattern.
            _jobID = _jobMap[jobName];
        }
        else
        {
            _jobID = -1;
        }
    }

    private void OnCategoryGroupSelected(object value)
    {
        string categoryGroupName = (string)value;
        if (!string.IsNullOrEmpty(categoryGroupName))
        {
            _categoryGroupID = _categoryGroupMap[categoryGroupName];
        }
        else
        {
            _categoryGroupID = -1;
        }

        // Changing the group clears the category, so the next FillCategories fetches categories
        // for the new group id.
        btnCategory.Value = "";
        _categoryID = -1;
    }

    private void OnCategorySelected(object value)
    {
        string categoryName = (string)value;
        if (!string.IsNullOrEmpty(categoryName))
        {
            _categoryID = _categoriesMap[categoryName];
        }
        else
        {
            _categoryID = -1;
        }
    }

    private void OnCustomerSelected(object value)
    {
        string customerName = (string)value;
        if (!string.IsNullOrEmpty(customerName))
        {
            _customerID = _customerMap[customerName];
        }
        else
        {
            _customerID = -1;
        }
    }

    private void OnEmployeeSelected(object value)
    {
        string personnelName = (string)value;
        if (!string.IsNullOrEmpty(personnelName))
        {
            _employeeID = _personnelMap[personnelName];
        }
        else
        {
            _employeeID = -1;
        }
    }

    /// <summary>
    /// These parameterless overloads are the click handlers and always show the loading popup.
    /// </summary>
    private async Task<bool> FillJobs()
    {
        return await FillJobs(true);
    }

    private async Task<bool> FillJobs(bool showProgress)
    {
        if (showProgress)
        {
            Popup.ShowLoading("Pulling Jobs");
        }

        // With no project selected, -1 is passed as the project id.
        List<Pair> jobs = await Server.getJobsForProject(_project == null ? -1 : _project.id);

        List<string> jobList = new List<string>();
        _jobMap.Clear();
        foreach (Pair job in jobs)
        {
            // For example, a pair with Key "Install" and Value 7 becomes the label "[7]: Install",
            // mapped to 7.
            string name = $"[{job.Value}]: {job.Key}";
            jobList.Add(name);
            _jobMap.TryAdd(name, (int)job.Value, false);

        }
        btnJob.List     = jobList;
        btnJob.IsEnabled = true;

        if (showProgress)
        {
            Popup.HideLoading();
        }
        // Each Fill method returns false once its list is set.
        return false;
    }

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

        var customers   = await Server.getCustomerList();
        var customerList = new List<string>();
        _customerMap.Clear();
        foreach (Pair customer in customers)
        {
            var name = $"[{customer.Value}]: {customer.Key}";
            customerList.Add(name);
            _customerMap.TryAdd(name, (int)customer.Value, false);
        }
        btnCustomer.List     = customerList;
        btnCustomer.IsEnabled = true;

        if (showProgress)
        {
            Popup.HideLoading();
        }
        return false;
    }

    private async Task<bool> FillCategoryGroups()
    {
        return await FillCategoryGroups(true);
    }
    private async Task<bool> FillCategoryGroups(bool showProgress)
    {
        if (showProgress)
        {
            Popup.ShowLoading("Pulling Category Groups");
        }

        var categoryGroupList  = await Server.GetCategoryGroupList();
        var categoryGroupNames = new List<string>();
        _categoryGroupMap.Clear();
        foreach (Pair group in categoryGroupList)
        {
            var name = $"[{group.Value}]: {group.Key}";
            categoryGroupNames.Add(name);
            _categoryGroupMap.TryAdd(name, (int)group.Value, false);
        }
        btnCategoryGroup.List    = categoryGroupNames;
        btnCategoryGroup.IsEnabled = true;

        if (showProgress)
        {
            Popup.HideLoading();
        }

        return false;
    }

    private async Task<bool> FillCategories()
    {
        return await FillCategories(true);
    }
    private async Task<bool> FillCategories(bool showProgress)
    {
        if (showProgress)
        {
            Popup.ShowLoading("Pulling Categories");
        }

        // Fetches categories for the current group id, which is -1 when no group is selected.
        var categoriesList = await Server.GetCategoriesList(_categoryGroupID);
        var categoriesNames = new List<string>();
        _categoriesMap.Clear();
        foreach (Pair cat in categoriesList)
        {
            string name = $"[{cat.Value}]: {cat.Key}";
            categoriesNames.Add(name);
            _categoriesMap.TryAdd(name, (int)cat.Value, false);
        }
        btnCategory.List     = categoriesNames;
        btnCategory.IsEnabled = true;

        if (showProgress)
        {
            Popup.HideLoading();
        }

        return false;
    }

    private async Task<bool> FillEmployees()
    {
        return await FillEmployees(true);
    }

    private async Task<bool> FillEmployees(bool showProgress)
    {
        if (showProgress)
        {
            Popup.ShowLoading("Pulling Employees");
        }

        var response = await Globals.getPersonnelList();
        var names    = new List<string>();
        _personnelMap.Clear();
        foreach (PersonnelEntry entry in response.personnel)
        {
            // Employee labels put the name inside the brackets and the id after it, the reverse of
            // the other pickers.
            string text = $"[{entry.simpleName}]: {entry.id}";
            names.Add(text);
            _personnelMap.TryAdd(text, entry.id, false);
        }

        btnEmployee.List     = names;
        btnEmployee.IsEnabled = true;

        if (showProgress)
        {
            Popup.HideLoading();
        }

        return false;
    }

    private async void BtnSave_Clicked(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(txtComments.Text))
        {
            // The project id sent is the entry's numeric id, not the projectID used in labels.
            // Unselected fields go out as -1.
            var note = new Note
            {
                CustomerID      = _customerID,
                JobID           = _jobID,
                ProjectID       = _project == null ? -1 : _project.id,
                PersonnelID     = _employeeID,
                CategoryGroupID = _categoryGroupID,
                CategoryID      = _categoryID,
                Content         = txtComments.Text,
                DateEntered     = DateTime.Now,
                EnteredBy       = "BranoTor/" + Globals.GetPreferences().userName
            };

            Popup.ShowLoading("Transmitting");
            await Server.TransmitNote(note);
            Popup.HideLoading();
        }

        // The page closes whether or not a note was sent.
        await Navigation.PopAsync();
    }

    /// <summary>
    /// Called from the project picker and the clear button. Any change resets the job selection and
    /// disables the job picker, which is re-enabled only when a project is set.
    /// </summary>
    private void ProjectSet(object newValue)
    {
        _project = (ProjectEntry)newValue;
        btnProject.SetInputText("", "Select...");

        // Reset job stuff
        btnJob.IsEnabled = false;
        btnJob.Value   = "";
        _jobID         = -1;

        if (_project == null)
        {
            return;
        }

        var projectName = _project.name.Trim(true);

        // If the trimmed name is empty, the projectID is shown instead.
        if (string.IsNullOrEmpty(projectName))
        {
            projectName = _project.projectID.ToString();
        }

        btnProject.SetInputText(projectName, "Select...");

        btnJob.Value   = "";
        btnJob.IsEnabled = true;
    }

    private async void BtnProject_Clicked(object sender, EventArgs e)
    {
        // The filtered picker receives ProjectSet as its callback for the chosen ProjectEntry,
        // along with the button's current text.
        var pickList = new FilteredInput(ProjectSet, btnProject.GetInputText("Select..."), true, typeof(ProjectFilteredListController), null);

        await Navigation.PushAsync(pickList);
    }
}
