/*
 * Two-level picker over jobs saved in local storage. The first level lists the projects that have
 * saved jobs, and the second lists the job names of the chosen project. Fill deserializes every
 * file in Globals.kJobsDir and orders the jobs by startDate, newest first. It then builds three
 * dictionaries keyed by project id or job uid, which SetInternalList and OnItemSelected use to
 * turn labels back into ids. _currentProject selects the level. Once a job is picked, the result
 * is that job's uid string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Extensions;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor.FilteredListControllers {
    class SavedJobListController : TreeListController {
        /// <summary>
        /// Empty or null means the project level is shown; it holds the chosen project id once a
        /// project is picked and is not reset in this class.
        /// </summary>
        private string _currentProject;
        
        //By Keys
        private Dictionary<string, string> projectNameMap = new Dictionary<string, string>(); //Project Id and Project
        /// <summary>
        /// Filled together with jobNameMap under the same uid keys, so every key here also exists
        /// in jobNameMap.
        /// </summary>
        private Dictionary<string, string> jobProjectMap = new Dictionary<string, string>(); // uid and project id
        private Dictionary<string, string> jobNameMap = new Dictionary<string, string>(); // uid and job name

        private List<ProjectEntry> _projectFiles = new List<ProjectEntry>();
        private List<Job> _jobFiles = new List<Job>();
        
        public SavedJobListController(TreeSelect fInput) : base(fInput) {
            fInput.TitleLabel = "Select a Project";
        }

        public override async Task Fill() {
            _projectFiles = (await Globals.getProjectList()).projects;
            _jobFiles.Clear();
            IList<string> files = Storage.GetAllFilesInDir(Globals.kJobsDir);
            foreach (var f in files) {
                // Files that deserialize to null are skipped.
                Job loadedJob = await Storage.DeSerializeFile<Job>(f);
                if (loadedJob != null)
                    _jobFiles.Add(loadedJob);
            }
            // Jobs are handled newest first, so for a repeated uid the newest job's project and
            // name are kept.
            _jobFiles = _jobFiles.OrderByDescending(x => x.startDate).ToList();

            foreach (Job j in _jobFiles) {
                if (j != null) {
                    if (!projectNameMap.ContainsKey(j.id)) {
                        // A job whose id matches no project gets no project label, so it cannot be
                        // reached from the project level.
                        ProjectEntry p = _projectFiles.FirstOrDefault(x => x.projectID == j.id || x.name == j.id);
                        if (p != null)
                            projectNameMap.TryAdd(j.id, $"[{j.id}] {p.name}");
                    }
                    if (!jobProjectMap.ContainsKey(j.uid.ToString())) {
                        jobProjectMap.TryAdd(j.uid.ToString(), j.id);
                        jobNameMap.TryAdd(j.uid.ToString(), j.name);
                    }
                }
            }

            SetInternalList();
        }

        public override void SetInternalList() {
            inputForm.labels.Clear();
            // With either map empty, labels are cleared and base.SetInternalList is skipped, so
            // the visible list is not rebuilt.
            if (projectNameMap.Count < 1 || jobProjectMap.Count < 1)
                return;

            try {
                if (string.IsNullOrEmpty(_currentProject)) {
                    foreach (var entry in projectNameMap) {
                        inputForm.labels.Add(entry.Value);
                    }
                    // Sorting then reversing gives descending order by the default string
                    // comparison, e.g. "[B] ..." before "[A] ...".
                    inputForm.labels.Sort();
                    inputForm.labels.Reverse();
                } else {
                    // Job level: lists the names of all jobs whose project id equals
                    // _currentProject.
                    foreach (var entry in jobProjectMap) {
                        if (entry.Value.Equals(_currentProject)) {
                            inputForm.labels.Add(jobNameMap[entry.Key]);
                        }
                    }
                }
            } catch (System.Exception e) {
                ValnebexErrorHandling.HandleError(e);
            }

            base.SetInternalList();
        }

        public override async Task OnItemSelected() {
            string selected = (string)inputForm.List.SelectedItem;
            if (string.IsNullOrEmpty(_currentProject)) {
                // Turns the selected label back into its project id; selectedString holds that
                // project id until a job is chosen.
                string pid = projectNameMap.First(x => x.Value.Equals(selected)).Key;
                _currentProject = pid;
                SetInternalList();
                inputForm.selectedString = pid;
                inputForm.TitleLabel = $"Selected: {projectNameMap[pid]}";
            } else {
                // Job names may repeat across projects, so the match also requires the job to
                // belong to _currentProject.
                string jid = jobNameMap.First(x => x.Value.Equals((string)inputForm.List.SelectedItem) && jobProjectMap[x.Key].Equals(_currentProject)).Key;
                // The job's uid string becomes the selection returned by GetSelectedObject.
                inputForm.selectedString = jid;
                await inputForm.NavigateBack();
            }
        }

        /// <summary>
        /// After a project is opened but before a job is chosen, this returns the project id still
        /// held in selectedString.
        /// </summary>
        public override object GetSelectedObject() {
            if (string.IsNullOrEmpty(_currentProject))
                return null;
            else
                return inputForm.selectedString;
        }

        private string ProjectHID(ProjectEntry pe) {
            return $"{pe.projectID}: {pe.name}";
        }
    }
}
