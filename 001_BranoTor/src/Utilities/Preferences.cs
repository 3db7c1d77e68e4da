/*
 * Holds the app's persisted settings as public fields: server connection, login, device name, bin
 * IDs, feature flags, per-list version numbers, pick locations and the last personnel search. The
 * constructor calls Load, which fills every field from Storage by its key constant. Changes to the
 * fields reach Storage only when Save is called, which writes each field back under the same key.
 * Load and Save must keep the same key per field, or a saved value will not be read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace BranoTor.Utilities
{
    /// <summary>
    /// Plain public fields with no change tracking, so code must call Save itself after editing
    /// them.
    /// </summary>
    public class Preferences
    {
        /// <summary>
        /// serverAddress through pdaName hold the connection, credentials and device name; Load
        /// passes an empty string, port 2181 and false for retrieveLocalDb as defaults.
        /// </summary>
        public string serverAddress;
        public int serverPort;
        public string userName;
        public string password;
        public bool retrieveLocalDb;
        public string pdaName;
        public string manifestStatus;
        /// <summary>
        /// Bin IDs chosen per workflow; Load passes 0 as each default.
        /// </summary>
        public int manifestBinID;
        public int materialReceiptBinID;
        public int updateItemsBinID;
        public int moveItemsBinID;
        /// <summary>
        /// Feature flags; Load gives viCall, viBar, viSchedule, useFittingWizardEntry and
        /// scheduleByJob a default of true and the rest false.
        /// </summary>
        public bool viCallEnabled;
        public bool viBarEnabled;
        public bool viScheduleEnabled;
        public bool remoteEntryOnly;
        public bool serverSentPermissions;
        public bool useFittingWizardEntry;
        public bool scheduleByJob;
        public bool skipFittingVerification;
        public bool UseProjectNameAsID;
        /// <summary>
        /// One version number per stored list, each with a default of 0.
        /// </summary>
        public int jobAccessoryListVersion;
        public int accUnitListVersion;
        public int personnelListVersion;
        public int projectListVersion;
        public int taskListVersion;
        public int noteListVersion;
        public int locationListVersion;
        public int assetListVersion;
        public int userListVersion;
        /// <summary>
        /// Personnel IDs from the last search, persisted as one pipe-joined string; Load always
        /// replaces it with a new list.
        /// </summary>
        public List<int> lastSearchPersonnel;
        /// <summary>
        /// Pick location per workflow, default 0.
        /// </summary>
        public int manifestPickLocation;
        public int materialReceiptPickLocation;
        public int viCallPickLocation;
        public int timeMaterialPickLocation;

        /// <summary>
        /// Storage key strings; each names where one field is read and written, so changing a
        /// string detaches the field from values saved under the old one.
        /// </summary>
        protected const string kServerAddressKey = "ServerIP";
        protected const string kServerPortKey = "SERVER_PORT";
        protected const string kUserNameKey = "USERNAME";
        protected const string kPasswordKey = "PASSWORD";
        protected const string kRetrieveLocalDbKey = "RETRIEVE_LOCAL_DB";
        protected const string kPDANameKey = "PDA_NAME";
        protected const string kManifestStatusKey = "MANIFEST_STATUS";
        protected const string kManifestBinID = "MANIFEST_BINID";
        protected const string kMaterialReceiptBinID = "MATERIALRECEIPT_BINID";
        protected const string kUpdateItemsBinID = "UPDATEITEMS_BINID";
        protected const string kMoveItemsBinID = "MOVEITEMS_BINID";
        protected const string kEnableViCallKey = "ENABLE_VICALL";
        protected const string kEnableViBarKey = "ENABLE_VIBAR";
        protected const string kEnableViScheduleKey = "ENABLE_VISCHEDULE";
        protected const string kRemoteEntryOnly = "ENABLE_REMOTE_ENTRY_ONLY";
        protected const string kJobAccessoryListVersionKey = "JOBACCESSORYLISTVERSION";
        protected const string kAccUnitListVersionKey = "ACCUNITLISTVERSION";
        protected const string kPersonnelListVersionKey = "PERSONNELLISTVERSION";
        protected const string kProjectListVersionKey = "PROJECTLISTVERSION";
        protected const string kTaskListVersionKey = "TASKLISTVERSION";
        protected const string kNoteListVersionKey = "NOTELISTVERSION";
        protected const string kLocationListVersionKey = "LOCATIONLISTVERSION";
        protected const string kAssetListVersionKey = "ASSETLISTVERSION";
        protected const string kUserListVersionKey = "USERLISTVERSION";
        protected const string kLastPersonnelSearch = "LASTPERSONNELSEARCH";
        protected const string kManifestPickLocation = "MANIFESTPICKLOCATION";
        protected const string kMaterialReceiptPickLocation = "MATERIALRECEIPTPICKLOCATION";
        protected const string kViCallPickLocation = "VICALLPICKLOCATION";
        protected const string kTimeMaterialPickLocation = "TIMEMATERIALPICKLOCATION";
        /// <summary>
        /// Key names do not always match field names: serverSentPermissions is stored under
        /// kPermissionsFromServer, and kServerAddressKey is the only mixed-case key string.
        /// </summary>
        protected const string kPermissionsFromServer = "SERVERSENTPERMISSIONS";
        protected const string kUseFittingWizardEntry = "USEFITTINGWIZARDENTRY";
        protected const string kSkipFittingVerification = "SKIPFITTINGVERIFICATION";
        protected const string kUseProjectNameAsID = "USEPROJECTNAMEASID";
        protected const string kScheduleByJob = "SCHEDULEBYJOB";

        /// <summary>
        /// Loading in the constructor means a new instance already reflects stored values, and
        /// separate instances each hold their own copy.
        /// </summary>
        public Preferences()
        {
            this.Load();
        }

        /// <summary>
        /// Overwrites every field from Storage, discarding unsaved changes to this instance.
        /// </summary>
        public void Load()
        {
            this.serverAddress = Storage.Get(kServerAddressKey, "");
            // 2181 is the default port passed to Storage.
            this.serverPort = Storage.Get(kServerPortKey, 2181);
            this.userName = Storage.Get(kUserNameKey, "");
            this.password = Storage.Get(kPasswordKey, "");
            this.retrieveLocalDb = Storage.Get(kRetrieveLocalDbKey, false);
            this.pdaName = Storage.Get(kPDANameKey, "");
            this.manifestStatus = Storage.Get(kManifestStatusKey, "");
            this.manifestBinID = Storage.Get(kManifestBinID, 0);
            this.materialReceiptBinID = Storage.Get(kMaterialReceiptBinID, 0);
            this.updateItemsBinID = Storage.Get(kUpdateItemsBinID, 0);
            this.moveItemsBinID = Storage.Get(kMoveItemsBinID, 0);
            this.scheduleByJob = Storage.Get(kScheduleByJob, true);
            this.viCallEnabled = Storage.Get(kEnableViCallKey, true);
            this.viBarEnabled = Storage.Get(kEnableViBarKey, true);
            this.viScheduleEnabled = Storage.Get(kEnableViScheduleKey, true);
            this.remoteEntryOnly = Storage.Get(kRemoteEntryOnly, false);
            this.serverSentPermissions = Storage.Get(kPermissionsFromServer, false);
            this.useFittingWizardEntry = Storage.Get(kUseFittingWizardEntry, true);
            this.skipFittingVerification = Storage.Get(kSkipFittingVerification, false);
            this.UseProjectNameAsID = Storage.Get(kUseProjectNameAsID, false);
            this.jobAccessoryListVersion = Storage.Get(kJobAccessoryListVersionKey, 0);
            this.accUnitListVersion = Storage.Get(kAccUnitListVersionKey, 0);
            this.personnelListVersion = Storage.Get(kPersonnelListVersionKey, 0);
            this.projectListVersion = Storage.Get(kProjectListVersionKey, 0);
            this.taskListVersion = Storage.Get(kTaskListVersionKey, 0);
            this.noteListVersion = Storage.Get(kNoteListVersionKey, 0);
            this.locationListVersion = Storage.Get(kLocationListVersionKey, 0);
            this.assetListVersion = Storage.Get(kAssetListVersionKey, 0);
            this.userListVersion = Storage.Get(kUserListVersionKey, 0);
            this.manifestPickLocation = Storage.Get(kManifestPickLocation, 0);
            this.materialReceiptPickLocation = Storage.Get(kMaterialReceiptPickLocation, 0);
            this.viCallPickLocation = Storage.Get(kViCallPickLocation, 0);
            this.timeMaterialPickLocation = Storage.Get(kTimeMaterialPickLocation, 0);

            // The list is rebuilt on each Load rather than appended to, so repeated loads do not
            // duplicate IDs.
            this.lastSearchPersonnel = new List<int>();
            string lps = Storage.Get(kLastPersonnelSearch, "");
            // An empty stored string gives an empty list; otherwise each '|' separated part must
            // parse as an int, so "3|7|12" gives [3, 7, 12], while the empty token in "3||7" makes
            // Int32.Parse throw FormatException.
            if (!lps.Equals(""))
            {
                var pers = lps.Split(new String[] { "|" }, StringSplitOptions.None).ToList<String>();
                foreach (var per in pers)
                {
                    this.lastSearchPersonnel.Add(Int32.Parse(per));
                }
            }
        }

        /// <summary>
        /// Writes every field back under the key Load reads it from, including the personnel list
        /// joined the same way Load splits it.
        /// </summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            // The separator goes before every ID except the first: [3, 7, 12] becomes "3|7|12",
            // and an empty list becomes "", which Load reads back as an empty list.
            for (int i = 0; i < this.lastSearchPersonnel.Count; ++i)
            {
                if (i != 0)
                    sb.Append("|");
                sb.Append(this.lastSearchPersonnel[i].ToString());
            }

            // Each Set uses the same key constant as the matching Get in Load, so the two methods
            // must change together.
            Storage.Set<string>(kServerAddressKey, this.serverAddress);
            Storage.Set<int>(kServerPortKey, this.serverPort);
            Storage.Set<string>(kUserNameKey, this.userName);
            Storage.Set<string>(kPasswordKey, this.password);
            Storage.Set<bool>(kRetrieveLocalDbKey, this.retrieveLocalDb);
            Storage.Set<string>(kPDANameKey, this.pdaName);
            Storage.Set<string>(kManifestStatusKey, this.manifestStatus);
            Storage.Set<int>(kManifestBinID, this.manifestBinID);
            Storage.Set<int>(kMaterialReceiptBinID, this.materialReceiptBinID);
            Storage.Set<int>(kUpdateItemsBinID, this.updateItemsBinID);
            Storage.Set<int>(kMoveItemsBinID, this.moveItemsBinID);
            Storage.Set<bool>(kEnableViCallKey, this.viCallEnabled);
            // scheduleByJob is written in a different position than it is read, which has no
            // effect since each value has its own key.
            Storage.Set<bool>(kScheduleByJob, this.scheduleByJob);
            Storage.Set<bool>(kEnableViBarKey, this.viBarEnabled);
            Storage.Set<bool>(kEnableViScheduleKey, this.viScheduleEnabled);
            Storage.Set<bool>(kRemoteEntryOnly, this.remoteEntryOnly);
            Storage.Set<bool>(kPermissionsFromServer, this.serverSentPermissions);
            Storage.Set<bool>(kUseFittingWizardEntry, this.useFittingWizardEntry);
            Storage.Set<bool>(kSkipFittingVerification, this.skipFittingVerification);
            Storage.Set<bool>(kUseProjectNameAsID, this.UseProjectNameAsID);
            Storage.Set<int>(kJobAccessoryListVersionKey, this.jobAccessoryListVersion);
            Storage.Set<int>(kAccUnitListVersionKey, this.accUnitListVersion);
            Storage.Set<int>(kPersonnelListVersionKey, this.personnelListVersion);
            Storage.Set<int>(kProjectListVersionKey, this.projectListVersion);
            Storage.Set<int>(kTaskListVersionKey, this.taskListVersion);
            Storage.Set<int>(kNoteListVersionKey, this.noteListVersion);
            Storage.Set<int>(kLocationListVersionKey, this.locationListVersion);
            Storage.Set<int>(kAssetListVersionKey, this.assetListVersion);
            Storage.Set<int>(kUserListVersionKey, this.userListVersion);
            // Only the pipe-joined string is stored, not the List itself.
            Storage.Set<string>(kLastPersonnelSearch, sb.ToString());
            Storage.Set<int>(kManifestPickLocation, this.manifestPickLocation);
            Storage.Set<int>(kMaterialReceiptPickLocation, this.materialReceiptPickLocation);
            Storage.Set<int>(kViCallPickLocation, this.viCallPickLocation);
            Storage.Set<int>(kTimeMaterialPickLocation, this.timeMaterialPickLocation);
        }
    }
}
