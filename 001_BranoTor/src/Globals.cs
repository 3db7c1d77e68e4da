/*
 * Holds the app's shared data in one lazily created Globals instance, reached through static
 * methods that mostly call checkInstance first. Each data list follows one pattern: a get method
 * returns the cached copy or, when it is null, runs a loader (some first fall back to an empty
 * list if the file is absent); a load method deserializes the file into the cache; a set method
 * writes the file, then replaces the cache. Load and set also copy the list's version into
 * Preferences and rebuild barcode lookup maps that turn scanned codes into list positions. The
 * current job is saved under the jobs folder, and its path is kept in Storage so it can be
 * reloaded later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using System.Xml.Serialization;
using BranoTor.Objects;
using BranoTor.Utilities;
using BranoTor.Lists;
using BranoTor.Utilities.EventParameters;

using BranoTor.Extensions;

namespace BranoTor
{
    /// <summary>
    /// Singleton: one instance, stored in mInstance, carries the cached lists and lookup maps,
    /// while the public API is static and reaches that instance once checkInstance has ensured it
    /// exists.
    /// </summary>
    public class Globals
    {
        // Logging
        public static string LOG_TAG = "branotor";

        // Storage file names
        public static string kServerListFile = "servers.dat";
        /// <summary>
        /// Each name is a path passed to Storage; ClearData deletes all of these files except
        /// kServerListFile.
        /// </summary>
        public static string kProjectListFile = "project_list.dat";
        public static string kLocationsFile = "locations2.dat";
        public static string kPresetsFile = "presets.dat";
        public static string kJobAccsListFile = "job_accs.dat";
        public static string kAccUnitsListFile = "acc_units.dat";
        public static string kPersonnelListFile = "personnel_list.dat";
        public static string kTaskListFile ="task_list.dat";
        public static string kNoteListFile = "note_list.dat";
        public static string kAssetListFile = "assets.dat";
        public static string kUserListFile = "users.dat";
        public static string kScheduleFile = "schedule.dat";
        public static string kStatusListFile = "status_list.dat";
        public static string kTimeMaterialPkgs = "timematerialpkgs.dat";
        public static string kVoiceTranslationsFile = "voice.dat";
        public static string permissionsFile = "permissions.dat";

		/// <summary>
		/// Folder for saved job files; each job's file is named by its uid text, as in "jobs/"
		/// followed by the uid.
		/// </summary>
		public static string kJobsDir = "jobs";

		/// <summary>
		/// Kept in Storage under the "CurrentJobFile" key rather than in a field of the instance;
		/// it reads as an empty string when nothing has been stored.
		/// </summary>
		public static string CurrentJobFileName
		{
			get
			{
                return Storage.Get<string>("CurrentJobFile", "");
			}
			set
			{
                Storage.Set<string>("CurrentJobFile", value);
			}
		}

		/// <summary>
		/// True only when a non-empty path is stored; it does not check that the file exists, so
		/// getCurrentJob checks that separately.
		/// </summary>
		private static Boolean HasCurrentJob
		{
			get
			{
				return CurrentJobFileName.Length > 0;
            }
		}
        
        /// <summary>
        /// Shared singleton, created by checkInstance on first use.
        /// </summary>
        public static Globals mInstance = null;
        /// <summary>
        /// init returns early while this is true, unless StartUpLoader.forceUpdate is set.
        /// </summary>
        public bool mInited;

        /// <summary>
        /// Barcode-to-index maps: each value is a position in the matching cached list, so the
        /// refresh methods rebuild them whenever that list is replaced.
        /// </summary>
        private Dictionary<string, int> mBinBarcodeMap = new Dictionary<string, int>();
        private Dictionary<string, int> mProjectBarcodeMap = new Dictionary<string, int>();
        private Dictionary<string, int> mJobAccBarcodeMap = new Dictionary<string, int>();
        /// <summary>
        /// Maps an accessory entry's masterID to its position in mJobAccList.jobAccs.
        /// </summary>
        private Dictionary<int, int> mMasterIDJobAccMap = new Dictionary<int, int>();
        private Dictionary<string, int> mAccUnitBarcodeMap = new Dictionary<string, int>();

        /// <summary>
        /// Maps a bin id to that bin's position in mLocationList.bins; it is built alongside
        /// mBinBarcodeMap.
        /// </summary>
        private Dictionary<int, int> mBinIndexMap = new Dictionary<int, int>();
        
        /// <summary>
        /// Asset type barcodes index into mAssetList.assetTypes; asset barcodes index into
        /// mAssetList.assets.
        /// </summary>
        private Dictionary<string, int> mAssetTypeBarcodeMap = new Dictionary<string, int>();
        private Dictionary<string, int> mAssetBarcodeMap = new Dictionary<string, int>();

        private int mScheduleSelectedPersonnelIndex;
        /// <summary>
        /// Callback run by setPermissionList after the new permissions are written and Preferences
        /// saved.
        /// </summary>
        public static Action AfterPermissions;

        // Hardware scanner: when set, the Enter key is not taken as a scan.
        public static bool ignoringReaderEvents;
        public static event EventHandler<ScannedItemEventParameters> BarcodeScanEvent;

        /// <summary>
        /// Lets code outside the class fire the static scan event; with no subscribers, the
        /// null-conditional call does nothing.
        /// </summary>
        public static void RaiseBarcodeScanEvent(object sender, ScannedItemEventParameters e)
        {
            BarcodeScanEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// Cached current job; it stays null until setCurrentJob runs or getCurrentJob's load fills
        /// it.
        /// </summary>
        private Job mCurrentJob;
        
        private int mFittingFormSelectedIndex = -1;
        private int mWizardEntryIndex = -1;
        private int mWizardFittingIndex = -1;

        private List<JobAccRequestEntry> mEditJobAccReqList;
        private List<AssetRequestEntry> mEditAssetReqList;
        private List<UpdateItem> mFindItemsItemList;
        private List<string> mJobAccGroupList;
        private List<BinEntry> mBinSelectLocationList;
        private List<UpdateItem> mItemsUpdateFormItems;
        private List<Fitting> mFittingFormFittings;

        /// <summary>
        /// Outer key is the translation entry key, inner key is the spoken phrase in upper case,
        /// and the value is the text to enter.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> mVoiceTranslationMap;

        /// <summary>
        /// Cached lists start null and are filled on the first get, by a load from file, or by a
        /// set.
        /// </summary>
        private ProjectList mProjectList;
        public FittingsSetup mPresets;
        private JobAccessoryList mJobAccList;
        private AccUnitList mAccUnitList;
        private PersonnelList mPersonnelList;
        private StatusList mStatusList;
        private TaskList mTaskList;
        private NoteListResult mNoteList;
        private UserList mUserList;
        private AssetList mAssetList;
        private LocationList mLocationList;
        private PermissionsList mPermissionList;
        private SettingsList mSettingsList;

        /// <summary>
        /// Public cache of the schedule, filled by getSchedule or setSchedule.
        /// </summary>
        public ScheduleItemList mScheduleItemList;
        private ScheduleItemList mEditSchedule;
        private ScheduleItemList mScheduleSearchSchedule;

        private Preferences mPreferences;

        private Fitting mWizardFitting;

        // Get current instance, creating new one if needed
        public static Globals getInstance()
		{
			checkInstance ();
			return mInstance;
		}

		/// <summary>
		/// Removes the data files and every file listed in the jobs folder, then clears the
		/// "SyncedSavedJobs" flag. The server list file and the stored CurrentJobFile value are
		/// left in place. Lists already cached in the instance are not reset, so the get methods
		/// keep returning them until they are replaced.
		/// </summary>
		public static async Task ClearData()
		{
			Storage.DeleteFile(kProjectListFile);
			Storage.DeleteFile(kLocationsFile);
			Storage.DeleteFile(kPresetsFile);
			Storage.DeleteFile(kJobAccsListFile);
			Storage.DeleteFile(kAccUnitsListFile);
			Storage.DeleteFile(kPersonnelListFile);
			Storage.DeleteFile(kTaskListFile);
			Storage.DeleteFile(kNoteListFile);
			Storage.DeleteFile(kAssetListFile);
			Storage.DeleteFile(kUserListFile);
			Storage.DeleteFile(kScheduleFile);
			Storage.DeleteFile(kStatusListFile);
			Storage.DeleteFile(kTimeMaterialPkgs);
			Storage.DeleteFile(kVoiceTranslationsFile);
			Storage.DeleteFile(permissionsFile);
			// Each name returned by GetAllFilesInDir is passed straight to DeleteFile.
			foreach (var s in Storage.GetAllFilesInDir(kJobsDir))
			{
				Storage.DeleteFile(s);
			}
            Storage.Set<bool>("SyncedSavedJobs", false);
		}

		/// <summary>
		/// Runs the start-up loader; later calls return at once while mInited is true, unless
		/// StartUpLoader.forceUpdate asks for a fresh run.
		/// </summary>
		public static async Task init()
		{
			checkInstance ();
			if (mInstance.mInited && !StartUpLoader.forceUpdate)
			{
				return;
			}
			await genericLoad("Starting-Up", new StartUpLoader());
		}

		public static async Task loadDataFiles()
		{
			await genericLoad("Loading Data", new DataFilesLoader ());
		}


		/// <summary>
		/// Every lazy get ends here: the loader receives the singleton, and the caller then returns
		/// the instance field, so whatever the loader stored there becomes the result.
		/// </summary>
		private static async Task genericLoad(string message, ILoader loader)
		{
            checkInstance();
            await loader.Load(getInstance());
		}

		/// <summary>
		/// Loads from disk only when nothing is cached, a path is stored and that file exists;
		/// otherwise it returns the cached job, which may be null.
		/// </summary>
		public static async Task<Job> getCurrentJob() 
		{
			checkInstance ();
			if (mInstance.mCurrentJob == null && HasCurrentJob && Storage.FileExists(CurrentJobFileName))
			{
				await genericLoad("Loading Current Job", new CurrentJobLoader ());
			}
			return mInstance.mCurrentJob;
		}

		/// <summary>
		/// j must be non-null because its uid is read to build the stored path; the path has the
		/// same "jobs/uid" form that saveCurrentJob stores.
		/// </summary>
		public static void setCurrentJob(Job j)
		{
			checkInstance ();
			mInstance.mCurrentJob = j;
			CurrentJobFileName = $"jobs/{mInstance.mCurrentJob.uid.ToString()}";
		}

		/// <summary>
		/// When the file is absent, an empty ProjectList is cached in memory without being written,
		/// and later calls keep it until setProjectList or loadProjectList replaces it.
		/// </summary>
		public static async Task<ProjectList> getProjectList()
		{
			checkInstance ();
			if (mInstance.mProjectList == null) 
			{
				if (!Storage.FileExists(kProjectListFile)) 
				{
					mInstance.mProjectList = new ProjectList ();
				} 
				else 
				{
					await genericLoad ("Loading projects", new ProjectListLoader ());
				}
			}
			return mInstance.mProjectList;
		}

		/// <summary>
		/// Records the file's version in Preferences but, unlike setProjectList, does not save
		/// Preferences.
		/// </summary>
		public static async Task loadProjectList()
		{
			checkInstance ();
			mInstance.mProjectList = await Storage.DeSerializeFile<ProjectList>(kProjectListFile);
			GetPreferences ().projectListVersion = mInstance.mProjectList.version;
			refreshProjectBarcodeMap ();
		}

		/// <summary>
		/// Writes the file before touching the cache, so if serialization throws, the previous list
		/// and its barcode map stay in place.
		/// </summary>
		public static async Task setProjectList(ProjectList l)
		{
			checkInstance ();
			await Storage.SerializeToFile (kProjectListFile, l, true);
			mInstance.mProjectList = l;
			GetPreferences().projectListVersion = mInstance.mProjectList.version;
			GetPreferences().Save();
			refreshProjectBarcodeMap ();
		}

		/// <summary>
		/// Builds a fresh map and swaps it in, so callers still holding the old dictionary keep its
		/// old contents. For example, projects with barcodes "P1" and "P2" give {"P1": 0, "P2": 1}.
		/// A null list leaves the map empty.
		/// </summary>
		private static void refreshProjectBarcodeMap()
		{
			checkInstance ();
			mInstance.mProjectBarcodeMap = new Dictionary<string, int> ();
			if (mInstance.mProjectList == null)
			{
				return;
			}
			for (int index = 0; index < mInstance.mProjectList.projects.Count; index++)
			{
				mInstance.mProjectBarcodeMap.TryAdd (mInstance.mProjectList.projects [index].barcode, index, false);
			}
		}

		/// <summary>
		/// Returns the live dictionary, not a copy; the next refresh replaces it instead of
		/// updating it.
		/// </summary>
		public static Dictionary<string,int> getProjectBarcodeMap()
		{
			checkInstance ();
			return mInstance.mProjectBarcodeMap;
		}

		/// <summary>
		/// Delegates straight to the server; the new project is not added to the cached project
		/// list here.
		/// </summary>
		public static async Task<ProjectEntry> CreateNewProject(string newProjectName)
		{
		    return await Server.newProject(newProjectName);
		}

		/// <summary>
		/// Same lazy pattern as getProjectList: a missing file yields an empty in-memory
		/// LocationList.
		/// </summary>
		public static async Task<LocationList> getLocationList()
		{
			checkInstance ();
			if (mInstance.mLocationList == null) 
			{
				if (!Storage.FileExists(kLocationsFile)) 
				{
					mInstance.mLocationList = new LocationList ();
				} 
				else 
				{
					await genericLoad("Loading locations", new LocationListLoader ());
				}
			}
			return mInstance.mLocationList;
		}

		/// <summary>
		/// Both bin maps are rebuilt after the cache changes, because they hold positions into the
		/// new bins list.
		/// </summary>
		public static async Task loadLocationList()
		{
			checkInstance ();
			mInstance.mLocationList = await Storage.DeSerializeFile<LocationList>(kLocationsFile);
			GetPreferences().locationListVersion = mInstance.mLocationList.version;
			refreshBinBarcodeMap ();
			refreshBinIndexMap ();
		}

		public static async Task setLocationList(LocationList l)
		{
			checkInstance ();
			await Storage.SerializeToFile(kLocationsFile, l, true);
			mInstance.mLocationList = l;
            GetPreferences().locationListVersion = l.version;
			GetPreferences().Save();
			refreshBinBarcodeMap ();
			refreshBinIndexMap ();
		}

		/// <summary>
		/// Verify runs on every return, including on the empty list created when the permissions
		/// file is missing.
		/// </summary>
		public static async Task<PermissionsList> getPermissionsList()
		{
			checkInstance();
			if (mInstance.mPermissionList == null)
			{
				if (!Storage.FileExists(permissionsFile))
				{
					mInstance.mPermissionList = new PermissionsList();
				}
				else
				{
					await genericLoad("Loading permissions", new PermissionListLoader());
				}
			}
			mInstance.mPermissionList.Verify();
			return mInstance.mPermissionList;
		}

		/// <summary>
		/// Unlike the other load methods, this one neither records a version nor touches
		/// Preferences.
		/// </summary>
		public static async Task loadPermissionList()
		{
			checkInstance();
			mInstance.mPermissionList = await Storage.DeSerializeFile<PermissionsList>(permissionsFile);
		}

        /// <summary>
        /// After writing and caching, four permission flags are copied into Preferences along with
        /// whether the server sent them. Preferences are then saved, and only after that does
        /// AfterPermissions run, so a handler sees the saved values.
        /// </summary>
        public static async Task setPermissionList(PermissionsList l, bool sentFromServer)
		{
			checkInstance();
			await Storage.SerializeToFile(permissionsFile, l, true);
			mInstance.mPermissionList = l;

			GetPreferences().viCallEnabled = l.ViCall;
			GetPreferences().viBarEnabled = l.ViBar;
            GetPreferences().viScheduleEnabled = l.ViSchedule;
            GetPreferences().remoteEntryOnly = l.RemoteEntryOnly;

            GetPreferences().serverSentPermissions = sentFromServer;
            GetPreferences().Save();

            AfterPermissions?.Invoke();
        }

		/// <summary>
		/// Only ScheduleByJob is copied into Preferences; the list itself is neither cached nor
		/// written to a file.
		/// </summary>
		public static async Task setSettingsList(SettingsList l, bool sentFromServer)
		{
			checkInstance();

			GetPreferences().scheduleByJob = l.ScheduleByJob;

			GetPreferences().Save();
		}

		/// <summary>
		/// Example: bins with barcodes "B1", "B2" and "B3" map to 0, 1 and 2.
		/// </summary>
		private static void refreshBinBarcodeMap()
		{
			checkInstance ();
			mInstance.mBinBarcodeMap = new Dictionary<string, int> ();
			if (mInstance.mLocationList == null)
			{
				return;
			}
			for (int index = 0; index < mInstance.mLocationList.bins.Count; index++)
			{
                mInstance.mBinBarcodeMap.TryAdd(mInstance.mLocationList.bins[index].barcode, index, false);
			}
		}

		public static Dictionary<string, int> getBinBarcodeMap()
		{
			checkInstance ();
			return mInstance.mBinBarcodeMap;
		}

		/// <summary>
		/// Keyed by bin id instead of barcode, so a bin with id 17 at position 4 gives {17: 4}.
		/// </summary>
		private static void refreshBinIndexMap()
		{
			checkInstance ();
			mInstance.mBinIndexMap = new Dictionary<int, int> ();
			if (mInstance.mLocationList == null)
			{
				return;
			}
			for (int index = 0; index < mInstance.mLocationList.bins.Count; index++)
			{
				mInstance.mBinIndexMap.TryAdd (mInstance.mLocationList.bins[index].id, index, false);
			}
		}

		public static Dictionary<int, int> getBinIndexMap()
		{
			checkInstance();
			return mInstance.mBinIndexMap;
		}

		/// <summary>
		/// Only checks that the presets file exists; it does not load it.
		/// </summary>
		public static Boolean HasPresets()
		{
			return Storage.FileExists (kPresetsFile);
		}

		/// <summary>
		/// When the presets file is absent, a new empty FittingsSetup is cached instead of running
		/// the loader.
		/// </summary>
		public static async Task<FittingsSetup> getPresets()
		{
			checkInstance ();
			if (mInstance.mPresets == null) 
			{
				if (!Storage.FileExists (kPresetsFile)) 
				{
					mInstance.mPresets = new FittingsSetup ();
				} 
				else 
				{
					await genericLoad ("Loading presets", new PresetsLoader ());
				}
			}
			return mInstance.mPresets;
		}

		/// <summary>
		/// Replaces the cached presets only; nothing is written to kPresetsFile.
		/// </summary>
		public static void setPresets(FittingsSetup presets)
		{
			checkInstance();
			mInstance.mPresets = presets;
		}

		/// <summary>
		/// There is no existence check on the file: whenever the map is null, the loader runs.
		/// </summary>
		public static async Task<Dictionary<string, Dictionary<string, string>>> getVoiceTranslations()
		{
			checkInstance();
			if (mInstance.mVoiceTranslationMap == null)
			{
				await genericLoad("Loading voice translations", new VoiceTranslationsLoader());
			}
			return mInstance.mVoiceTranslationMap;
		}

		/// <summary>
		/// Rebuilds the map from scratch and assigns it to the instance before filling it. For
		/// example, entries ("qty", "two", "2") and ("qty", "Four", "4") give {"qty": {"TWO": "2",
		/// "FOUR": "4"}}, so lookups must upper-case the spoken text. The method uses mInstance
		/// directly and relies on its callers having run checkInstance.
		/// </summary>
		private static void generateTranslationMap(VoiceTranslations vt)
		{
			Dictionary<string, Dictionary<string, string>> dictionary = mInstance.mVoiceTranslationMap =
			                                                                                             new Dictionary<string, Dictionary<string, string>>();
			foreach (VoiceTranslation translation in vt.translations)
			{
				// The inner dictionary is created once per entry key, on that key's first
				// occurrence.
				if (!dictionary.ContainsKey(translation.entryKey))
				{
					dictionary.TryAdd(translation.entryKey, new Dictionary<string, string>(), false);
				}
				dictionary[translation.entryKey].TryAdd(translation.spoken.ToUpper(), translation.entered, false);
			}
		}

		public static async Task loadVoiceTranslations()
		{
			checkInstance();
			generateTranslationMap(await Storage.DeSerializeFile<VoiceTranslations>(kVoiceTranslationsFile));
		}

		public static async Task setVoiceTranslations(VoiceTranslations vt)
		{
			checkInstance();
			await Storage.SerializeToFile(kVoiceTranslationsFile, vt, true);
			generateTranslationMap(vt);
		}

		/// <summary>
		/// No existence check: the loader runs whenever the cache is null.
		/// </summary>
		public static async Task<JobAccessoryList> getJobAccList()
		{
			checkInstance ();
			if (mInstance.mJobAccList == null) 
			{
					await genericLoad ("Loading accessories", new JobAccListLoader ());
			}
			return mInstance.mJobAccList;
		}

		/// <summary>
		/// Rebuilds both the barcode maps and the sorted group list from the new list.
		/// </summary>
		public static async Task loadJobAccList()
		{
			checkInstance();
			mInstance.mJobAccList = await Storage.DeSerializeFile<JobAccessoryList>(kJobAccsListFile);
			GetPreferences().jobAccessoryListVersion = mInstance.mJobAccList.version;
			refreshJobAccBarcodeMap ();
			refreshAccGroupList ();
		}

		public static async Task setJobAccList(JobAccessoryList l)
		{
			checkInstance ();
			await Storage.SerializeToFile(kJobAccsListFile, l, true);
			mInstance.mJobAccList = l;
			GetPreferences().jobAccessoryListVersion = mInstance.mJobAccList.version;
			GetPreferences().Save();
			refreshJobAccBarcodeMap ();
			refreshAccGroupList ();
		}

		/// <summary>
		/// Clears and rebuilds both accessory maps; every entry goes into the masterID map, while
		/// barcodes are indexed only when present.
		/// </summary>
		private static void refreshJobAccBarcodeMap()
		{
			checkInstance ();
			mInstance.mJobAccBarcodeMap = new Dictionary<string, int> ();
			mInstance.mMasterIDJobAccMap = new Dictionary<int, int> ();

			if (mInstance.mJobAccList == null)
			{
				return;
			}
			for (int index = 0; index < mInstance.mJobAccList.jobAccs.Count; index++)
			{
				JobAccessoryEntry entry = mInstance.mJobAccList.jobAccs [index];
				// Null or empty barcodes are skipped, so no entry is mapped under "".
				if (entry.barcode != null && !entry.barcode.Equals("")) 
				{
					// One entry may carry several barcodes joined by the literal separator
					// backslash, backslash, pipe; for example, A\\|B maps both "A" and "B" to the
					// same index. This is a plain string split, not a regular expression.
					foreach (string s in entry.barcode.Split (new string[] { "\\\\|" }, StringSplitOptions.None)) 
					{
						mInstance.mJobAccBarcodeMap.TryAdd (s, index, true);
					}
				}

				mInstance.mMasterIDJobAccMap.TryAdd (entry.masterID, index, true);
			}
		}

		public static Dictionary<string, int> getJobAccBarcodeMap()
		{
			checkInstance();
			return mInstance.mJobAccBarcodeMap;
		}

		public static Dictionary<int, int> getMasterIDJobAccMap()
		{
			checkInstance();
			return mInstance.mMasterIDJobAccMap;
		}


		/// <summary>
		/// Collects the distinct group names through a HashSet and sorts them; groups "B", "A", "B"
		/// give ["A", "B"].
		/// </summary>
		private static void refreshAccGroupList()
		{
			checkInstance ();
			mInstance.mJobAccGroupList = new List<string> ();
			if (mInstance.mJobAccList == null)
			{
				return;
			}
			HashSet<string> groupSet = new HashSet<string> ();
			foreach (JobAccessoryEntry entry in mInstance.mJobAccList.jobAccs)
			{
				groupSet.Add (entry.group);
			}
			foreach (string s in groupSet)
			{
				mInstance.mJobAccGroupList.Add (s);
			}
			mInstance.mJobAccGroupList.Sort ();
		}

		public static List<string> getJobAccGroupList()
		{
			checkInstance ();
			return mInstance.mJobAccGroupList;
		}


		/// <summary>
		/// Same pattern as the accessory list: the loader always runs when nothing is cached.
		/// </summary>
		public static async Task<AccUnitList> getAccUnitList()
		{
			checkInstance ();
			if (mInstance.mAccUnitList == null) 
			{
					await genericLoad ("Loading accessory units", new AccUnitListLoader ());
			}
			return mInstance.mAccUnitList;
		}

		/// <summary>
		/// refreshIDMap is called on the new list before the barcode map is rebuilt.
		/// </summary>
		public static async Task loadAccUnitList()
		{
			checkInstance();
			mInstance.mAccUnitList = await Storage.DeSerializeFile<AccUnitList>(kAccUnitsListFile);
			GetPreferences().accUnitListVersion = mInstance.mAccUnitList.version;
			mInstance.mAccUnitList.refreshIDMap ();
			refreshAccUnitBarcodeMap ();
		}

		public static async Task setAccUnitList(AccUnitList l)
		{
			checkInstance ();
			await Storage.SerializeToFile(kAccUnitsListFile, l, true);
			mInstance.mAccUnitList = l;
			GetPreferences().accUnitListVersion = mInstance.mAccUnitList.version;
			GetPreferences().Save();
			l.refreshIDMap ();
			refreshAccUnitBarcodeMap ();
		}

		/// <summary>
		/// Splits barcodes the same way as accessory barcodes, so X\\|Y gives "X" and "Y" pointing
		/// to one index. It passes false as TryAdd's third argument where the accessory map passes
		/// true.
		/// </summary>
		private static void refreshAccUnitBarcodeMap()
		{
			checkInstance ();
			mInstance.mAccUnitBarcodeMap = new Dictionary<string, int> ();
            if (mInstance.mAccUnitList == null)
			{
				return;
			}
			for (int index = 0; index < mInstance.mAccUnitList.accUnits.Count; index++)
			{
				AccUnitEntry entry = mInstance.mAccUnitList.accUnits [index];
				if (entry.barcode != null && !entry.barcode.Equals("")) 
				{
					foreach (string s in entry.barcode.Split (new string[] { "\\\\|" }, StringSplitOptions.None)) 
					{
						mInstance.mAccUnitBarcodeMap.TryAdd (s, index, false);
					}
				}
			}
		}

		public static Dictionary<string, int> getAccUnitBarcodeMap()
		{
			checkInstance ();
			return mInstance.mAccUnitBarcodeMap;
		}


		/// <summary>
		/// Runs the personnel loader whenever nothing is cached; there is no fallback for a missing
		/// file.
		/// </summary>
		public static async Task<PersonnelList> getPersonnelList()
		{
			checkInstance();
			if (mInstance.mPersonnelList == null) 
			{
				await genericLoad ("Loading personnel", new PersonnelListLoader ());
			}
			return mInstance.mPersonnelList;
		}

		/// <summary>
		/// Returns the id of the first personnel entry flagged as the logged-in user, or -1 when
		/// none is flagged, loading the personnel list first if needed.
		/// </summary>
		public static async Task<int> GetMyUserID()
		{
			checkInstance();
			if (mInstance.mPersonnelList == null) 
			{
				await genericLoad ("Loading personnel", new PersonnelListLoader ());
			}
		    foreach (PersonnelEntry pe in mInstance.mPersonnelList.personnel)
		    {
                if (pe.isLoggedUser)
                    return pe.id;
		    }

		    return -1;
		}

		public static async Task<StatusList> getStatusList()
		{
			checkInstance();
			if (mInstance.mStatusList == null) 
			{
				await genericLoad ("Loading Statuses", new StatusListLoader ());
			}
			return mInstance.mStatusList;
		}

		/// <summary>
		/// Records the version in Preferences without saving them.
		/// </summary>
		public static async Task loadPersonnelList()
		{
			checkInstance();
			mInstance.mPersonnelList = await Storage.DeSerializeFile<PersonnelList>(kPersonnelListFile);
			GetPreferences().personnelListVersion = mInstance.mPersonnelList.version;
		}

		/// <summary>
		/// No version is tracked in Preferences for the status list.
		/// </summary>
		public static async Task loadStatusList()
		{
			checkInstance();
			mInstance.mStatusList = await Storage.DeSerializeFile<StatusList>(kStatusListFile);
		}

		public static async Task setPersonnelList(PersonnelList l)
		{
			checkInstance();
			await Storage.SerializeToFile(kPersonnelListFile, l, true);
			mInstance.mPersonnelList = l;
			GetPreferences().personnelListVersion = mInstance.mPersonnelList.version;
			GetPreferences().Save();
		}

		public static async Task setStatusList(StatusList l)
		{
			checkInstance();
			await Storage.SerializeToFile(kStatusListFile, l, true);
			mInstance.mStatusList = l;
			GetPreferences().Save();
		}

		/// <summary>
		/// Each call makes sure an "Off Job" task is present and not deleted, even on the empty
		/// list created when the file is missing. These repairs change only the cached list;
		/// saveCurrentTaskList is what writes it back.
		/// </summary>
		public static async Task<TaskList> getTaskList()
		{
			checkInstance ();
			if (mInstance.mTaskList == null) 
			{
				if (!Storage.FileExists (kTaskListFile)) 
				{
					mInstance.mTaskList = new TaskList ();
				} 
				else 
				{
					await genericLoad ("Loading tasks", new TaskListLoader ());
				}
			}
			if (!mInstance.mTaskList.HasOffJob)
			{
				mInstance.mTaskList.addOffJob();
			}

			// The name match is exact and case-sensitive, and only the first match is restored.
			var offJobItem = mInstance.mTaskList.tasks.FirstOrDefault(x => x.name.Equals("Off Job"));
		    if (offJobItem != null && offJobItem.deleted)
		    {
		        offJobItem.deleted = false;
		    }

		    return mInstance.mTaskList;
		}

		public static async Task loadTaskList()
		{
			checkInstance();
			mInstance.mTaskList = await Storage.DeSerializeFile<TaskList>(kTaskListFile);
			GetPreferences().taskListVersion = mInstance.mTaskList.version;
		}

		public static async Task setTaskList(TaskList l)
		{
			checkInstance();
			await Storage.SerializeToFile(kTaskListFile, l, true);
			mInstance.mTaskList = l;
			GetPreferences().taskListVersion = l.version;
			GetPreferences().Save();
		}

		/// <summary>
		/// Writes the cached task list as it stands, without replacing it or touching Preferences.
		/// </summary>
		public static async Task saveCurrentTaskList()
		{
			await Storage.SerializeToFile(kTaskListFile, mInstance.mTaskList, true);
		}

		public static async Task<NoteListResult> getNoteList()
		{
			checkInstance();
			if (mInstance.mNoteList == null) 
			{
				await genericLoad ("Loading notes", new NoteListLoader ());
			}
			return mInstance.mNoteList;
		}

		public static async Task loadNoteList()
		{
			checkInstance();
			mInstance.mNoteList = await Storage.DeSerializeFile<NoteListResult>(kNoteListFile);
		}

		public static async Task setNoteList(NoteListResult l)
		{
			checkInstance();
			await Storage.SerializeToFile(kNoteListFile, l, true);
			mInstance.mNoteList = l;
			GetPreferences().Save();
		}

		/// <summary>
		/// Runs the asset loader whenever nothing is cached, with no existence check on the file.
		/// </summary>
		public static async Task<AssetList> getAssetList()
		{
			checkInstance();
			if (mInstance.mAssetList == null) 
			{
				await genericLoad ("Loading assets", new AssetListLoader ());
			}
			return mInstance.mAssetList;
		}

		public static async Task loadAssetList()
		{
			checkInstance();
			mInstance.mAssetList = await Storage.DeSerializeFile<AssetList>(kAssetListFile);
			GetPreferences().assetListVersion = mInstance.mAssetList.version;
			refreshAssetBarcodeMap ();
		}

		public static async Task setAssetList(AssetList l)
		{
			checkInstance ();
			await Storage.SerializeToFile(kAssetListFile, l, true);
			mInstance.mAssetList = l;
			GetPreferences().assetListVersion = mInstance.mAssetList.version;
			GetPreferences().Save();
			refreshAssetBarcodeMap ();
		}

		/// <summary>
		/// Builds two maps from the same list: asset type barcodes to positions in assetTypes, and
		/// asset barcodes to positions in assets. Null or empty barcodes are skipped, and these
		/// barcodes are not split the way accessory barcodes are.
		/// </summary>
		private static void refreshAssetBarcodeMap()
		{
			checkInstance ();
			mInstance.mAssetTypeBarcodeMap = new Dictionary<string, int> ();
			mInstance.mAssetBarcodeMap = new Dictionary<string, int> ();
			if (mInstance.mAssetList == null)
			{
				return;
			}
			for (int index = 0; index < mInstance.mAssetList.assetTypes.Count; index++)
			{
				AssetTypeEntry entry = mInstance.mAssetList.assetTypes [index];
				if (!string.IsNullOrEmpty (entry.barcode)) 
				{
					mInstance.mAssetTypeBarcodeMap.TryAdd (entry.barcode, index, true);
				}
			}
			// A type and an asset may share a barcode, because they sit in separate maps.
			for (int index = 0; index < mInstance.mAssetList.assets.Count; index++)
			{
				AssetEntry entry = mInstance.mAssetList.assets[index];
				if (!string.IsNullOrEmpty (entry.barcode)) 
				{
					mInstance.mAssetBarcodeMap.TryAdd (entry.barcode, index, true);
				}
			}
		}

		public static Dictionary<string, int> getAssetTypeBarcodeMap()
		{
			checkInstance ();
			return mInstance.mAssetTypeBarcodeMap;
		}

		public static Dictionary<string, int> getAssetBarcodeMap()
		{
			checkInstance ();
			return mInstance.mAssetBarcodeMap;
		}

		/// <summary>
		/// Runs the user loader whenever nothing is cached; a missing file has no empty-list
		/// fallback here.
		/// </summary>
		public static async Task<UserList> getUserList()
		{
			checkInstance();
			if (mInstance.mUserList == null) 
			{
				await genericLoad ("Loading users", new UserListLoader ());
			}
			return mInstance.mUserList;
		}

		public static async Task loadUserList()
		{
			checkInstance();
			mInstance.mUserList = await Storage.DeSerializeFile<UserList>(kUserListFile);
			GetPreferences().userListVersion = mInstance.mUserList.version;
		}

		public static async Task setUserList(UserList l)
		{
			checkInstance();
			await Storage.SerializeToFile(kUserListFile, l, true);
			mInstance.mUserList = l;
			GetPreferences().userListVersion = mInstance.mUserList.version;
			GetPreferences().Save();
		}

		/// <summary>
		/// A missing schedule file yields an empty ScheduleItemList that is not saved.
		/// </summary>
		public static async Task<ScheduleItemList> getSchedule()
		{
			checkInstance();
			if (mInstance.mScheduleItemList == null) 
			{
				if (!Storage.FileExists (kScheduleFile)) 
				{
					mInstance.mScheduleItemList = new ScheduleItemList ();
				}
				else 
				{
					await genericLoad ("Loading schedule", new ScheduleItemListLoader ());
				}
			}
			return mInstance.mScheduleItemList;
		}

		/// <summary>
		/// Unlike most setters, this one records no version and does not save Preferences.
		/// </summary>
		public static async Task setSchedule(ScheduleItemList l)
		{
			checkInstance ();
			await Storage.SerializeToFile(kScheduleFile, l, true);
			mInstance.mScheduleItemList = l;
		}

		/// <summary>
		/// Creates Preferences on first use; every version update above goes through this shared
		/// object.
		/// </summary>
		public static Preferences GetPreferences()
		{
			checkInstance ();
			if (mInstance.mPreferences == null) 
			{
				mInstance.mPreferences = new Preferences ();
			}
			return mInstance.mPreferences;
		}


		/// <summary>
		/// A new serializer is built on every call.
		/// </summary>
		public static XmlSerializer GetXmlSerializer(Type type)
		{
			return new XmlSerializer (type);
		}

		// save current job to file if it exists
		public static async Task<Boolean> saveCurrentJob() 
		{
			// Refreshes the stored path before saving so getCurrentJob can find the file again.
			// The result is true when saveCurrentJobInJobsFolder returns null or empty, which also
			// happens when there is no current job.
			checkInstance ();
			if (mInstance.mCurrentJob != null)
			{
				CurrentJobFileName = $"jobs/{mInstance.mCurrentJob.uid.ToString()}";
			}
            // Overwrite is forced to true, so an existing file for the same uid is replaced.
            return string.IsNullOrEmpty(await saveCurrentJobInJobsFolder(true));
		}

		// save a given job to file
		public static async Task<Boolean> SaveJob(Job toSave, string path, bool overwrite)
		{
			// When the instance has no current job, this returns true without writing anything,
			// whatever toSave is. Otherwise, a write error is passed to the error handler without
			// rethrowing and is reported as false.
			checkInstance ();
			if (mInstance.mCurrentJob == null) 
			{
				return true;
			}
			try
			{
				await Storage.SerializeToFile (path, toSave, overwrite);
				return true;
			}
			catch (Exception ex)
			{
				await ValnebexErrorHandling.HandleErrorAsync (ex, false);
				return false;
			}
		}

		/// <summary>
		/// Builds the same jobs/uid path and defers to SaveJob, so the current-job rule above
		/// applies here too.
		/// </summary>
		public static async Task<Boolean> SaveJobInFolder(Job toSave, Boolean overwrite)
		{
			return await SaveJob(toSave, $"jobs/{toSave.uid.ToString()}", overwrite);
		}

		// save current job to file if it exists
		private static async Task<string> saveCurrentJobInJobsFolder(bool shouldOverwrite = false)
		{
			// Returns null on success or when there is no current job, and a message otherwise. A
			// false result from SaveJob gives the plain message, while an exception raised outside
			// SaveJob's own catch adds its text.
			checkInstance ();
			try
			{
				if (mInstance.mCurrentJob == null) 
				{
					return null;
				}
				if (!await SaveJob(mInstance.mCurrentJob, $"{kJobsDir}/{mInstance.mCurrentJob.uid.ToString()}", shouldOverwrite))
				{
					return "The current job could not be saved.";
				}
				return null;
			}
			catch (Exception ex)
			{
				await ValnebexErrorHandling.HandleErrorAsync (ex, false);
				return $"The current job could not be saved: {ex.Message}";
			}
		}

		/// <summary>
		/// Most static methods call this first, so they can read instance fields without checking
		/// mInstance for null.
		/// </summary>
		private static void checkInstance()
		{
			if (mInstance == null) 
			{
				mInstance = new Globals ();
			}
		}
	}
}
