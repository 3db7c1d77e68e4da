/*
 * Search form that gathers optional filters (project, job, item type, status, location bin, and an
 * asset or accessory), asks the server for matching items and passes the results on. Picker
 * choices appear as "[id]: name" strings, and _projectMap and _jobIDMap turn the chosen text back
 * into a project or job id. Jobs and statuses load only when their pickers are clicked. Picking a
 * project clears the job list so jobs are fetched again for that project, and picking a type
 * reloads statuses and resets the asset and accessory choice. On a successful search the results
 * go to the caller's callback, or else to a new CheckStatusList page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BranoTor.Objects;
using BranoTor.FilteredListControllers;
using BranoTor.Lists;
using BranoTor.Enums;
using BranoTor.Utilities;
using BranoTor.Extensions;
using BranoTor.UIObjects;

namespace BranoTor
{
	public partial class CheckStatus : ContentPage
	{
        /// <summary>
        /// Bin chosen on the location tree page; while null, FindItems sends bin id 0, which counts
        /// as no bin filter.
        /// </summary>
        BinEntry _bin;
        /// <summary>
        /// Maps each displayed "[projectID]: name" string to its project, so the picker's text
        /// value can be turned back into a project; filled by InitProjects.
        /// </summary>
        private Dictionary<string, ProjectEntry> _projectMap = new Dictionary<string, ProjectEntry>();
        /// <summary>
        /// Maps displayed job text to its job id; cleared when the project changes and refilled by
        /// FillJobs.
        /// </summary>
        private Dictionary<string, int> _jobIDMap = new Dictionary<string, int>();
        private List<string> _types = new List<string>();
        private List<string> _status = new List<string>();
        private List<UpdateItem> _foundItems = new List<UpdateItem>();
        Action<List<UpdateItem>> _callAfter;
        /// <summary>
        /// These three ids are zero when nothing is chosen; SetAsset and SetAccessory keep them in
        /// step with the button text.
        /// </summary>
        int _assetType;
        int _asset;
        int _accessoryMasterId;
        /// <summary>
        /// When false, FindItems drops fabricated items whose status comes before "Assembled" in
        /// the fabricated status order.
        /// </summary>
        bool _includeNonAssembledItems;
        string _defaultProject;

        /// <summary>
        /// With a callAfter, the found items are handed back and this page is popped; without one,
        /// they are shown on a CheckStatusList page.
        /// </summary>
        public CheckStatus(Action<List<UpdateItem>> callAfter = null, bool includeNonAssembledItems = false, string defaultProject = null)
		{
            InitializeComponent();
            _includeNonAssembledItems = includeNonAssembledItems;
            _defaultProject = defaultProject;
            // Init is async void and not awaited, so the constructor returns before the project
            // list has loaded.
            Init();

            // Hidden until TypeSelected shows the group that matches the chosen type.
            grpAsset.IsVisible = false;
            grpAccessory.IsVisible = false;

            btnFind.Clicked += BtnFind_Clicked;
            btnAsset.Clicked += BtnAsset_Clicked;
            btnAcc.Clicked += BtnAcc_Clicked;

            _callAfter = callAfter;
		}

        async void BtnAcc_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new FindAccessoryForm(SetAccessory));
        }

        async void BtnAsset_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new FindAssetForm(SetAsset));
        }

        /// <summary>
        /// Called with no argument to clear the selection and bring back the "Select..."
        /// placeholder.
        /// </summary>
        void SetAsset(AssetEntry ae = null)
        {
            if (ae == null)
            {
                _assetType = 0;
                _asset = 0;
                btnAsset.SetInputText("", "Select...");
            }
            else
            {
                _assetType = ae.typeID;
                _asset = ae.id;
                btnAsset.SetInputText(ae.description, "Select...");
            }
        }

        void SetAccessory(JobAccessoryEntry jae = null)
        {
            if (jae == null)
            {
                _accessoryMasterId = 0;
                btnAcc.SetInputText("", "Select...");
            }
            else
            {
                _accessoryMasterId = jae.masterID;
                btnAcc.SetInputText(jae.description, "Select...");
            }
        }

        /// <summary>
        /// Navigates only when FindItems succeeds; if there is no callback and MainMenu.Instance is
        /// null, the search runs but nothing further happens.
        /// </summary>
        async void BtnFind_Clicked(object sender, EventArgs e)
        {
            if (await FindItems())
            {
                if (_callAfter != null)
                {
                    _callAfter(_foundItems);
                    await Navigation.PopAsync();
                }
                else if (MainMenu.Instance != null)
                {
                    // The form is popped before the results page is pushed onto the main menu's
                    // stack, so the list takes the form's place.
                    await Navigation.PopAsync();
                    var page = new CheckStatusList();
                    await page.Init(_foundItems);
                    await MainMenu.Instance.Navigation.PushAsync(page);
                }
            }
        }

        /// <summary>
        /// Unset filters stay 0, Undefined or "". At least one of project, job, type, status or bin
        /// is required; an asset or accessory alone is not enough. Returns false on missing
        /// criteria or after an exception has been handled.
        /// </summary>
        private async Task<bool> FindItems()
        {
            var projID = 0;
            var jobID = 0;
            var itemtype = ItemType.Undefined;
            var statusCode = "";
            var binID = 0;

            if (GetSelectedProject() != null)
                projID = GetSelectedProject().id;
            if (!string.IsNullOrEmpty(btnJob.Value))
                jobID = _jobIDMap[btnJob.Value];
            if (!string.IsNullOrEmpty(btnType.Value))
                itemtype = btnType.Value.GetEnum<ItemType>();
            if (!string.IsNullOrEmpty(btnStatus.Value))
                statusCode = btnStatus.Value;
            if (_bin != null)
                binID = _bin.id;

            if (projID == 0 && jobID == 0 && itemtype == ItemType.Undefined && string.IsNullOrEmpty(statusCode) && binID ==0)
            {
                await Popup.ShowMessage("Insufficient Criteria", "You must fill in at least one field.", "Ok");
                return false;
            }

            try
            {
                Popup.ShowLoading("Looking");

                _foundItems = await Server.findItems(projID, jobID, itemtype, _assetType, _asset, _accessoryMasterId, statusCode, binID);

                // assembledStatus is used as a position in the ordered fabricated list: with
                // statuses [A, B, Assembled, C] and a value of 2, items in A or B are removed,
                // while statuses not in the list are kept.
                if (!_includeNonAssembledItems)
                {
                    var assembledStatus = await ValnebexStatusLists.GetStatusOrderCount("Assembled", ItemType.Fabricated);
                    var fabStatus = await ValnebexStatusLists.FabricatedItems();
                    _foundItems.RemoveAll(x => fabStatus.Contains(x.status) && fabStatus.IndexOf(x.status) < assembledStatus);
                }

                Popup.HideLoading();

                return true;
            }
            catch (Exception exc)
            {
                ValnebexErrorHandling.HandleError(exc);
                return false;
            }
            finally
            {
                // The finally block hides the loading popup on the exception path too.
                Popup.HideLoading();
            }
        }

        /// <summary>
        /// Projects are awaited first so the default project value is set only after the project
        /// list exists.
        /// </summary>
        public async void Init()
        {
            try
            {
                await InitProjects();
                InitJobs();
                InitType();
                InitStatus();
                InitLocations();

                if (!string.IsNullOrEmpty(_defaultProject))
                {
                    btnProject.Value = _defaultProject;
                    // Called directly so the job picker is reset and enabled for the default
                    // project.
                    OnProjectSelected(_defaultProject);
                }
            }
            catch (Exception exc)
            {
                ValnebexErrorHandling.HandleError(exc);
            }
        }

        //Project methods
        private async Task InitProjects()
        {
            var projectList = await Globals.getProjectList();
            var projectNames = new List<string>();
            _projectMap.Clear();

            foreach (var project in projectList.projects)
            {
                // With the same id and name twice, both entries are listed, but TryAdd keeps only
                // the first project in the map.
                var val = string.Format("[{0}]: {1}", project.projectID, project.name);
                projectNames.Add(val);
                _projectMap.TryAdd(val, project);
            }

            btnProject.Init(projectNames, "Select Project");
            btnProject.OnValueSelected += OnProjectSelected;
        }

        /// <summary>
        /// Every selection clears the chosen job and the job id map, so the next job click fetches
        /// jobs for the new project. The job picker is enabled only for a non-empty project.
        /// </summary>
        private void OnProjectSelected(object value)
        {
            if (value == null)
            {
                return;
            }

            var proj = (string)value;

            btnJob.Value = "";
            btnJob.IsEnabled = false;
            _jobIDMap.Clear();
            btnJob.List.Clear();

            if (!string.IsNullOrEmpty(proj))
            {
                btnJob.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs when the job picker is clicked, which the picker allows only after a project has
        /// been selected. Each Pair's Value is the id and its Key the name: Value 7 and Key
        /// "Framing" give "[7]: Framing", mapped to 7.
        /// </summary>
        private async Task<bool> FillJobs()
        {
            Popup.ShowLoading("Pulling Jobs");
            List<Pair> jobs = await Server.getJobsForProject(GetSelectedProject().id);

            List<string> jobNames = new List<string>();
            _jobIDMap.Clear();

            foreach (var item in jobs)
            {
                var val = string.Format("[{0}]: {1}", item.Value, item.Key);
                jobNames.Add(val);
                _jobIDMap.TryAdd(val, (int)item.Value);
            }

            btnJob.List = jobNames;
            btnJob.IsEnabled = true;

            Popup.HideLoading();
            return false;
        }

        private void InitJobs()
        {
            // Starts disabled with no list until a project is chosen.
            btnJob.Init(null, "Select Job");
            btnJob.IsEnabled = false;
            btnJob.OnClick += FillJobs;
        }

        private ProjectEntry GetSelectedProject()
        {
            return GetEntry(_projectMap, btnProject.Value);
        }

        /// <summary>
        /// Returns default(T), which is null for reference types such as ProjectEntry, when the map
        /// is null or lacks the key, so callers check for null.
        /// </summary>
        private T GetEntry<T>(Dictionary<string, T> map, string key)
        {
            var entry = default(T);

            if (map != null && map.ContainsKey(key))
            {
                entry = map[key];
            }
            return entry;
        }

        private void InitType()
        {
            // The empty first entry stands for no type.
            var types = new List<string>()
            {
                "",
                ItemType.Asset.ToString(),
                ItemType.Accessory.ToString(),
                ItemType.Fabricated.ToString()
            };

           _types = types;

            btnType.Init(types, "Select Type");
            btnType.OnValueSelected += TypeSelected;
        }

        /// <summary>
        /// Empty selections return early. Otherwise statuses are reloaded for the type, and the
        /// current status is cleared if the new type does not offer it.
        /// </summary>
        private async void TypeSelected(object value)
        {
            if (value == null)
            {
                return;
            }
            var val = (string)value;

            if (string.IsNullOrEmpty(val))
                return;

            btnType.Value = val;
            await FillStatus();

            if (!(btnStatus.List.Contains(btnStatus.Value)))
                btnStatus.Value = "";

            // Enum ToString yields the member name, so "Asset" from InitType equals
            // AssetType.Asset.ToString().
            grpAsset.IsVisible = val.Equals(AssetType.Asset.ToString());
            grpAccessory.IsVisible = val.Equals(AssetType.Accessory.ToString());
            // Clears any asset or accessory chosen under the previous type so it is not sent with
            // the new search.
            SetAsset();
            SetAccessory();
        }

        private void InitStatus()
        {
            btnStatus.Init(null, "Select Status");
            btnStatus.OnClick += FillStatus;
        }

        /// <summary>
        /// nameof gives the bare member names "Asset", "Accessory" and "Fabricated", which match
        /// the strings listed in InitType. Any other value leaves the status list empty. With no
        /// type selected, statuses for all types are offered.
        /// </summary>
        private async Task<bool> FillStatus()
        {
            _status = new List<string>();

            if (string.IsNullOrEmpty(btnType.Value))
            {
                _status = await ValnebexStatusLists.GetListOfType(ItemType.All);
            }
            else
            {
                switch (btnType.Value)
                {
                    case nameof(AssetType.Asset):
                        _status = await ValnebexStatusLists.GetListOfType(ItemType.Asset);
                        break;
                    case nameof(AssetType.Accessory):
                        _status = await ValnebexStatusLists.GetListOfType(ItemType.Accessory);
                        break;
                    case nameof(PODetailType.Fabricated):
                        _status = await ValnebexStatusLists.GetListOfType(ItemType.Fabricated);
                        break;
                }
            }
            btnStatus.List = _status;

            return false;
        }

        private void InitLocations()
        {
            btnLocation.Init(null, "Select Location");
            btnLocation.OnClick += GetLocation;
        }

        private async Task<bool> GetLocation()
        {
            // TreeSelect hands the chosen location back through LocationSet.
            var page = new TreeSelect(LocationSet, false, typeof(LocationListController));
            await Navigation.PushAsync(page);
            return true;
        }

        /// <summary>
        /// Stores the chosen bin so FindItems filters on its id, and shows its description on the
        /// location button.
        /// </summary>
        private async Task LocationSet(object newValue)
        {
            _bin = (BinEntry)newValue;

            btnLocation.Value = _bin.description;
        }
    }
}
