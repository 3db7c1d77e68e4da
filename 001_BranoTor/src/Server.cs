/*
 * Drives a text-and-XML request/response exchange with a server for reference lists, jobs, notes,
 * schedules, inventory moves, barcode lookups and time records. Most public operations set
 * currentServerInteractionMessage and then run a paired worker. The worker opens a Session and
 * sends a command string, then alternates between waiting for an exact prompt from the server and
 * sending a serialized value. When a prompt does not match, the server's text is thrown as an
 * exception. Received lists go to Globals setters or back to the caller, and most workers swallow
 * failures, yielding null, "ERROR" or leaving stored data unchanged. The server build number is
 * fetched once into _serverVersion and compared with the limit fields to pick which steps run, and
 * a few workers hand an open session to a background method that finishes the exchange and
 * disconnects it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using Xamarin.Forms;
using System.Threading.Tasks;
using BranoTor.Enums;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Utilities;
using BranoTor.Helpers;
using BranoTor.Extensions;
using System.Linq;
using BranoTor.Utilities.Notifications;
using BranoTor.Utilities.Barcode;
using System.Text;

namespace BranoTor
{
    /// <summary>
    /// Static class, so every field below is shared by all callers in the process. When two
    /// operations overlap, the status strings hold whatever the most recent step of either one
    /// wrote.
    /// </summary>
    public static class Server
    {
        public static int localVersion;

        /// <summary>
        /// Progress text written at nearly every step of whichever operation is running and
        /// replaced by the next step. Several workers also store the server's final reply here.
        /// updatePresets reads it back to choose its return value, so renaming a status literal
        /// there changes behaviour.
        /// </summary>
        public static string currentServerInteractionMessage;
        /// <summary>
        /// In this class it is set by refreshLocations and refreshProjectList to the caught
        /// exception's message, and by syncSavedJobsThread to "Server Unreachable" after any sync
        /// failure.
        /// </summary>
        public static string currentError;

        /// <summary>
        /// Cached server build number, 0 until ServerVersion fills it. serverAndroidVersion returns
        /// 0 on failure, and ServerVersion fetches again whenever the value is below 1. So a failed
        /// lookup is not cached and is retried on the next call.
        /// </summary>
        private static int _serverVersion;

        /// <summary>
        /// Read by startTimeMaterial: when false, the start exchange is skipped and its result
        /// becomes "No Connection" without any session being opened.
        /// </summary>
        public static bool hasConnection;
        /// <summary>
        /// Initialised to the current time once, when the class is first initialised.
        /// </summary>
        public static DateTime lastVersionPopup = DateTime.Now;

        public static List<Session> OpenConnections = new List<Session>();

        /// <summary>
        /// Build thresholds compared with ServerVersion() using &gt;=. In this class that applies
        /// to openCallsVersionLimit, dynamicStatusLimit, fullDetailLimit and retrieveCustomerLimit.
        /// Example: a server reporting 4805 passes 4801 and both 4805 limits but not 5014, 5033 or
        /// 5057. The fields are public and not readonly, so they can be changed at run time.
        /// </summary>
        public static int openCallsVersionLimit = 4801;
        /// <summary>
        /// refreshStatusList asks the server for the status list only at or above this build and
        /// otherwise builds the list from the built-in status tables.
        /// </summary>
        public static int dynamicStatusLimit = 4805;
        /// <summary>
        /// For FABRICATED barcode scans, a server below this build sends a single UpdateItem and
        /// one at or above it sends a List&lt;UpdateItem&gt;.
        /// </summary>
        public static int fullDetailLimit = 4805;
        public static int fittingEntryWizardLimit = 5014;
        public static int scheduleByJobLimit = 5033;
        /// <summary>
        /// Below this build getCustomerList returns a one-entry placeholder list instead of
        /// contacting the server for customers.
        /// </summary>
        public static int retrieveCustomerLimit = 5057;

        /// <summary>
        /// Feature values are distinct powers of two (1, 2, 4), so they combine with bitwise OR and
        /// are tested with AND. kFeaturesAll is -1, which in two's complement has every bit set, so
        /// ANDing it with any single flag returns that flag. kFeaturesNone is 0 and tests false
        /// against each flag.
        /// </summary>
        public static int kFeaturesNone = 0;
        public static int kFeaturesViCall = 1;
        public static int kFeaturesViBar = 2;
        public static int kFeaturesViSchedule = 4;
        public static int kFeaturesAll = -1;

        /// <summary>
        /// Sends "ANDROID BUILD", reads the build number as an XML-serialized int, and then does
        /// the closing "OK" exchange whose reply is discarded. Any exception inside the exchange is
        /// logged and turned into 0, which ServerVersion treats as not yet known. The Session is
        /// constructed outside the try, so an exception from constructing it propagates to the
        /// caller.
        /// </summary>
        public static async Task<int> serverAndroidVersion()
        {
            using (var session = new Session())
            {
                try
                {
                    currentServerInteractionMessage = string.Format("Looking up\n\\\"%s:%d\\\"\\u2026", Globals.GetPreferences().serverAddress, Globals.GetPreferences().serverPort);
                    currentServerInteractionMessage = "Connecting\\u2026\\u2026";

                    // No prompt follows the command: the server's first reply is the build number
                    // itself.
                    await session.SendObjectAsXML("ANDROID BUILD");

                    // Example: if the server answers 5033, that value is returned and
                    // ServerVersion caches it, so later checks against retrieveCustomerLimit
                    // (5057) fail while the others pass.
                    int serverVersion = await session.ReceiveObjectAsXML<int>();

                    // Closing handshake used throughout this class: the client sends "OK", reads
                    // one final message and ignores its content here.
                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();

                    return serverVersion;
                }
                catch (Exception ex)
                {
                    ValnebexErrorHandling.HandleError(ex);
                    // don't put a popup here, this is called on the app starting and can completely
                    // disrupt app startup processes
                    return 0;
                }
            }
        }

        /// <summary>
        /// Fetches the location list: the client sends "LOCATION LIST", requires "OK", reads a
        /// LocationList and closes with the OK exchange. Any failure inside the exchange leaves ll
        /// null, so the stored list is left as it was. Only a list that actually arrived is passed
        /// to Globals.setLocationList, and exceptions from that call go to the async error handler.
        /// </summary>
        static async Task refreshLocationsThread()
        {
            LocationList ll = null;

            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("LOCATION LIST");
                    string message = await session.ReceiveMessage();

                    // A reply other than "OK" is thrown with the server's text as the message. The
                    // empty catch below swallows it, so this only ends the exchange early with ll
                    // still null.
                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    currentServerInteractionMessage = "Receiving location list\\u2026";
                    ll = await session.ReceiveObjectAsXML<LocationList>();

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            if (ll != null)
            {
                try
                {
                    await Globals.setLocationList(ll);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        /// <summary>
        /// Fetches settings but, unlike the other list refreshes, ends by calling
        /// Globals.setSettingsList whenever the session could be created. It passes the server's
        /// list when one arrived, or a default with ScheduleByJob false otherwise. sentFromServer
        /// tells the setter which of the two it received.
        /// </summary>
        public static async Task getSettingsListThread()
        {
            bool sentFromServer = false;
            SettingsList sl = new SettingsList() {ScheduleByJob = false};

            using (var session = new Session())
            {
                try
                {
                    // Connect is called explicitly with the default timeout, then Timeout is set
                    // to 3 for the rest of this exchange. transmitNewJobThread assigns the same
                    // property from TimeSpan.TotalSeconds.
                    await session.Connect(Session.DefaultTimeout);
                    session.Timeout = 3;
                    // No prompt is awaited after the command; the next thing read is the
                    // SettingsList itself.
                    await session.SendObjectAsXML("SETTINGS LIST");

                    currentServerInteractionMessage = "Receiving settings list\\u2026";
                    sl = await session.ReceiveObjectAsXML<SettingsList>();
                    // Set only after a list deserializes. If just the closing OK exchange then
                    // fails, the received list is kept and still marked as coming from the server.
                    sentFromServer = true;

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            // Covers the case where the receive produced null. The replacement mirrors the initial
            // default, so the setter never receives null from this path.
            if (sl == null)
            {
                sl = new SettingsList() { ScheduleByJob = false };
            }

            try
            {
                await Globals.setSettingsList(sl, sentFromServer);
            }
            catch (Exception ex)
            {
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        /// <summary>
        /// Starts from a default granting ViBar, ViCall and ViSchedule. The user name is sent and a
        /// PermissionsList read only when the server answers "SEND USER". Any other reply leaves
        /// the defaults with sentFromServer false, and those defaults are still stored below.
        /// </summary>
        public static async Task getPermissionListThread()
        {
            bool sentFromServer = false;
            PermissionsList pl = new PermissionsList() {ViBar = true, ViCall = true, ViSchedule = true,};

            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("PERMISSIONS LIST");

                    var message = await session.ReceiveMessage();

                    if (message.Equals("SEND USER"))
                    {
                        // Send user info for more accurate permission list.
                        await session.SendObjectAsXML(Globals.GetPreferences().userName);


                        currentServerInteractionMessage = "Receiving permission list\\u2026";
                        // pl is assigned before Verify runs. If Verify throws, the received list
                        // is kept but sentFromServer stays false. If the received value is null,
                        // calling Verify throws, pl becomes null and nothing is stored.
                        pl = await session.ReceiveObjectAsXML<PermissionsList>();
                        pl.Verify();
                        sentFromServer = true;

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                }
                catch (Exception)
                {
                }
            }

            if (pl != null)
            {
                try
                {
                    await Globals.setPermissionList(pl, sentFromServer);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        /// <summary>
        /// Returns false only when refreshLocationsThread itself throws. The exchange there is
        /// wrapped in a catch-all, so only exceptions raised outside it reach this catch: from
        /// constructing or disposing the Session, from the setter's error handler, or from the
        /// setter when no list arrived. A failed download therefore still returns true.
        /// </summary>
        public static async Task<bool> refreshLocations()
        {
            bool ret = true;
            currentServerInteractionMessage = "Update Locations";
            try
            {
                await refreshLocationsThread();
            }
            catch (Exception ex)
            {
                currentError = ex.Message;
                await ValnebexErrorHandling.HandleErrorAsync(ex);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Same shape as the location refresh, using "PROJECT LIST" and a ProjectList. On any
        /// exchange failure the stored project list is left unchanged.
        /// </summary>
        static async Task refreshProjectListThread()
        {
            ProjectList pl = null;

            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("PROJECT LIST");
                    string message = await session.ReceiveMessage();

                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    currentServerInteractionMessage = "Receiving project list\\u2026";
                    pl = await session.ReceiveObjectAsXML<ProjectList>();

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            if (pl != null)
            {
                try
                {
                    await Globals.setProjectList(pl);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        /// <summary>
        /// updateLocalDatabaseThread and syncLocalDatabaseThread call refreshProjectListThread
        /// directly, bypassing this wrapper's status text and its boolean result.
        /// </summary>
        public static async Task<bool> refreshProjectList()
        {
            bool ret = true;
            currentServerInteractionMessage = "Update Project List";
            try
            {
                await refreshProjectListThread();
            }
            catch (Exception ex)
            {
                currentError = ex.Message;
                await ValnebexErrorHandling.HandleErrorAsync(ex);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// The server asks "SEND ID" and receives "ViBar" before it confirms with "OK" and sends
        /// the JobAccessoryList. The client's "OK" then requests the AccUnitList. Both lists are
        /// stored only if both arrived, so a failure between them discards the first one. If
        /// setJobAccList throws, setAccUnitList is skipped.
        /// </summary>
        static async Task refreshJobAccListThread()
        {
            JobAccessoryList jal = null;
            AccUnitList aul = null;
                
            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("JOB ACC LIST");

                    string message = await session.ReceiveMessage();

                    if (!"SEND ID".Equals(message))
                        throw new Exception(message);

                    await session.SendObjectAsXML("ViBar");

                    message = await session.ReceiveMessage();

                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    currentServerInteractionMessage = "Receiving job accessory list\\u2026";
                    jal = await session.ReceiveObjectAsXML<JobAccessoryList>();

                    // This "OK" acknowledges the first list and lets the server send the second;
                    // it is not the closing handshake, which follows the second list.
                    await session.SendObjectAsXML("OK");

                    aul = await session.ReceiveObjectAsXML<AccUnitList>();

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            if (jal != null && aul != null)
            {
                try
                {
                    await Globals.setJobAccList(jal);
                    await Globals.setAccUnitList(aul);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        /// <summary>
        /// Sets the status text and runs the worker. No result is returned, and the worker handles
        /// errors from the exchange itself.
        /// </summary>
        public static async Task refreshJobAccList()
        {
            currentServerInteractionMessage = "Update Accessory List";
            await refreshJobAccListThread();
        }

        /// <summary>
        /// Same pattern with "PERSONNEL LIST" and a PersonnelList stored through
        /// Globals.setPersonnelList. On failure the stored personnel list is kept.
        /// </summary>
        static async Task refreshPersonnelListThread()
        {
            PersonnelList pl = null;

            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("PERSONNEL LIST");
                    string message = await session.ReceiveMessage();

                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    currentServerInteractionMessage = "Receiving personnel list\\u2026";
                    pl = await session.ReceiveObjectAsXML<PersonnelList>();

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            if (pl != null)
            {
                try
                {
                    await Globals.setPersonnelList(pl);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        /// <summary>
        /// Unlike the other list refreshes, a non-"OK" reply is not thrown: reading is simply
        /// skipped. Any null result then falls back to fillStatusListLocal, so a status list is
        /// still stored. The early return ends the method after a successful set. If setStatusList
        /// throws, the error is reported and no local fallback is attempted.
        /// </summary>
        static async Task refreshStatusListThread()
        {
            StatusList sl = null;

            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("STATUS LIST");
                    string message = await session.ReceiveMessage();

                    if ("OK".Equals(message))
                    {
                        currentServerInteractionMessage = "Receiving status list\\u2026";
                        sl = await session.ReceiveObjectAsXML<StatusList>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                }
                catch (Exception)
                {
                }
            }

            if (sl != null)
            {
                try
                {
                    await Globals.setStatusList(sl);
                    return;
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
            else
            {
                await fillStatusListLocal();
            }
        }

        /// <summary>
        /// For servers below dynamicStatusLimit (4805) the built-in lists are used without asking;
        /// for example, a server reporting 4801 takes the local branch. If the build is not cached
        /// yet, ServerVersion opens its own session before this decision.
        /// </summary>
        public static async Task refreshStatusList()
        {
            currentServerInteractionMessage = "Update Status List";

            if (await Server.ServerVersion() >= Server.dynamicStatusLimit)
            {
                await refreshStatusListThread();
            }
            else
            {
                await fillStatusListLocal();
            }
        }

        /// <summary>
        /// Builds a StatusList by copying, in order, each entry of
        /// ValnebexStatusLists.fabricatedItems, accessories and assets into the new list's
        /// fabricated, accessories and assets collections. It then stores the result and reports
        /// any storage exception to the async handler.
        /// </summary>
        static async Task fillStatusListLocal()
        {
            StatusList sl = new StatusList();

            foreach (var item in ValnebexStatusLists.fabricatedItems)
            {
                sl.fabricated.Add(item);
            }

            foreach (var item in ValnebexStatusLists.accessories)
            {
                sl.accessories.Add(item);
            }

            foreach (var item in ValnebexStatusLists.assets)
            {
                sl.assets.Add(item);
            }

            try
            {
                await Globals.setStatusList(sl);
            }
            catch (Exception ex)
            {
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        public static async Task refreshPersonnelList()
        {
            currentServerInteractionMessage = "Update Personnel List";
            await refreshPersonnelListThread();
        }

        /// <summary>
        /// Same pattern with "TASK LIST" and a TaskList stored through Globals.setTaskList. A
        /// failed exchange leaves the stored task list unchanged.
        /// </summary>
        static async Task refreshTaskListThread()
        {
            TaskList tl = null;

            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("TASK LIST");
                    string message = await session.ReceiveMessage();

                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    currentServerInteractionMessage = "Receiving task list\\u2026";
                    tl = await session.ReceiveObjectAsXML<TaskList>();

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            if (tl != null)
            {
                try
                {
                    await Globals.setTaskList(tl);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        public static async Task refreshTaskList()
        {
            currentServerInteractionMessage = "Update Task List";
            await refreshTaskListThread();
        }
        
        // Refresh Note list with optional filter
        static async Task refreshNoteListThread(int projectID = -1, int jobID = -1, int personnelID = -1, int categoryGroupID = -1, int categoryID = -1, int customerID = -1)
        {
            // The request is filled in before the session opens, so getPermissionsList is awaited
            // first. Foreman carries the Admin permission, and each filter argument, -1 by
            // default, is copied into the request unchanged.
            NoteListResult result = null;
            NoteListRequest request = new NoteListRequest();
            request.Foreman = (await Globals.getPermissionsList()).Admin;
            request.ProjectID = projectID;
            request.JobID = jobID;
            request.CategoryGroupID = categoryGroupID;
            request.CategoryID = categoryID;
            request.PersonnelID = personnelID;
            request.CustomerID = customerID;

            // The server prompts "SEND NOTE REQUEST" for the filter object. There is no closing OK
            // exchange here: once the NoteListResult is read, the session is disposed directly.
            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("NOTE LIST");
                    string message = await session.ReceiveMessage();

                    if (!"SEND NOTE REQUEST".Equals(message))
                        throw new Exception(message);

                    // Send filter request
                    await session.SendObjectAsXML(request);

                    currentServerInteractionMessage = "Receiving note list\\u2026";
                    result = await session.ReceiveObjectAsXML<NoteListResult>();
                }
                catch (Exception)
                {
                }
            }

            // Only a received result replaces the stored notes; a failed exchange keeps whatever
            // was stored before.
            if (result != null)
            {
                try
                {
                    await Globals.setNoteList(result);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        // Refresh Note list with optional filter
        public static async Task refreshNoteList(int projectID = -1, int jobID = -1, int personnelID = -1, int categoryGroupID = -1,
             int categoryID = -1, int customerID = -1)
        {
            // Passes all six filters on in the same order, so omitted arguments reach the request
            // as -1.
            currentServerInteractionMessage = "Update Note List";
            await refreshNoteListThread(projectID, jobID, personnelID, categoryGroupID, categoryID, customerID);
        }
        
        /// <summary>
        /// Same pattern with "ASSET LIST" and an AssetList stored through Globals.setAssetList. A
        /// failed exchange keeps the stored asset list.
        /// </summary>
        static async Task refreshAssetListThread()
        {
            AssetList al = null;
                
            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("ASSET LIST");
                    string message = await session.ReceiveMessage();

                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    currentServerInteractionMessage = "Receiving asset list\\u2026";
                    al = await session.ReceiveObjectAsXML<AssetList>();

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            if (al != null)
            {
                try
                {
                    await Globals.setAssetList(al);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }
            
        public static async Task refreshAssetList()
        {
            currentServerInteractionMessage = "Update Asset List";
            await refreshAssetListThread();
        }

        /// <summary>
        /// Same pattern with "USER LIST" and a UserList stored through Globals.setUserList. A
        /// failed exchange keeps the stored user list.
        /// </summary>
        static async Task refreshUserListThread()
        {
            UserList ul = null;

            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("USER LIST");
                    string message = await session.ReceiveMessage();

                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    currentServerInteractionMessage = "Receiving user list\\u2026";
                    ul = await session.ReceiveObjectAsXML<UserList>();

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            if (ul != null)
            {
                try
                {
                    await Globals.setUserList(ul);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        public static async Task refreshUserList()
        {
            currentServerInteractionMessage = "Update User List";
            await refreshUserListThread();
        }
        

        /// <summary>
        /// Lazy cache: while _serverVersion is below 1 each call opens a session through
        /// serverAndroidVersion, and after that the stored number is returned. The field is private
        /// and assigned only here, so a value of 1 or more stays for the rest of the process.
        /// </summary>
        public static async Task<int> ServerVersion()
        {
            if (_serverVersion < 1)
            {
                _serverVersion = await serverAndroidVersion();
            }
            
            return _serverVersion;
        }

        /// <summary>
        /// Prompt sequence: command, "SEND ID" answered with "ViSchedule", "SEND PERSONNEL" with
        /// the IDs, "SEND MAXDATE" with maxDate, and "SEND FULL" with the flag. The
        /// ScheduleItemList and the closing OK follow. Any failure inside yields null. The outer
        /// catch sees only exceptions raised outside the inner try and turns them into a status
        /// message.
        /// </summary>
        static async Task<ScheduleItemList> retrieveScheduleThread(List<int> personnel, DateTime maxDate, bool full)
        {
            ScheduleItemList ret = null;
            try
            {
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("SEARCH SCHEDULE");
                        var message = await session.ReceiveMessage();
                        if (!"SEND ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML("ViSchedule");
                        message = await session.ReceiveMessage();
                        if (!"SEND PERSONNEL".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending search criteria\\u2026";
                        // A new List<int> copied from the argument is sent. A null personnel
                        // argument makes that constructor throw, which the inner catch turns into
                        // a null result.
                        await session.SendObjectAsXML(new List<int>(personnel));

                        message = await session.ReceiveMessage();
                        if (!"SEND MAXDATE".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(maxDate);

                        message = await session.ReceiveMessage();
                        if (!"SEND FULL".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(full);

                        ret = await session.ReceiveObjectAsXML<ScheduleItemList>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();

                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \"{0}\"\n{1}", Globals.GetPreferences().serverAddress, ex.Message);
            }

            return ret;
        }

        // this is run asynchronously
        public static async Task<ScheduleItemList> retrieveSchedule(List<int> personnel, DateTime maxDate, bool full)
        {
            currentServerInteractionMessage = "Retrieving Schedule List";
            // The status text is set before the worker task is created as the argument. Whatever
            // the worker yields is returned, null when the exchange failed.
            return await ValnebexExtensions.ExecuteNow(retrieveScheduleThread(personnel, maxDate, full));
        }

        /// <summary>
        /// Sends the requested mask as an int and then, on "SEND VERSIONS", the matching local
        /// version numbers as a pipe-joined string. The int read back is cast to VersionedObjects
        /// as the set of kinds to refresh. Example: Personnel|Tasks with stored versions 12 and 7
        /// sends the mask value and then "12|7". Any failure leaves ret 0, so no flag bit is set
        /// and every (which &amp; X) != 0 test in the callers is false.
        /// </summary>
        static async Task<VersionedObjects> CheckVersionsThread(VersionedObjects syncVersions)
        {
            int ret = 0;
            try
            {
                // Check object versions on server.
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("SYNC VERSIONS");
                        var message = await session.ReceiveMessage();
                        if (!"SEND MASK".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending sync info\\u2026";

                        // The flags are sent as their plain integer value, which is why the reply
                        // can be cast straight back to VersionedObjects.
                        await session.SendObjectAsXML((int)syncVersions);

                        message = await session.ReceiveMessage();
                        if (!"SEND VERSIONS".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(versionString(syncVersions));

                        ret = await session.ReceiveObjectAsXML<int>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = ex.Message;
            }

            return (VersionedObjects)ret;
        }

        /// <summary>
        /// A request for None returns None without opening a session. When
        /// StartUpLoader.forceUpdate is set, All is reported without asking the server, so every
        /// list is refetched.
        /// </summary>
        public static async Task<VersionedObjects> CheckVersions(VersionedObjects which)
        {
            if (which == VersionedObjects.None)
                return VersionedObjects.None;

            if (StartUpLoader.forceUpdate)
                return VersionedObjects.All;
            
            return await CheckVersionsThread(which);
        }

        // This is run asynchronously
        public static async Task<bool> updateLocalDatabaseThread()
        {
            // Two passes over the same mask. When not everything changed, each kind whose bit is
            // clear is loaded through its Globals getter. Then each kind whose bit is set is
            // fetched from the server. Example: Personnel|Tasks loads the accessory, project,
            // note, location, asset and user lists through getters and refreshes personnel and
            // tasks from the server. The status list is refreshed at the end in every case.
            var which = await CheckVersions(VersionedObjects.All);

            if (which != VersionedObjects.All)
            {
                // The accessory and unit lists are loaded only when both of those bits are clear.
                // If either bit is set, both lists are fetched together below, because
                // refreshJobAccListThread always requests the pair.
                if ((which & (VersionedObjects.PurchasableItems | VersionedObjects.ItemUnits)) == 0)
                {
                    await Globals.getJobAccList();
                    await Globals.getAccUnitList();
                }

                if ((which & VersionedObjects.Personnel) == 0)
                    await Globals.getPersonnelList();

                if ((which & VersionedObjects.Projects) == 0)
                    await Globals.getProjectList();

                if ((which & VersionedObjects.Tasks) == 0)
                    await Globals.getTaskList();

                // Notes appear only in this first pass; a set Notes bit causes no server fetch in
                // the second pass below.
                if ((which & VersionedObjects.Notes) == 0)
                    await Globals.getNoteList();

                if ((which & VersionedObjects.Locations) == 0)
                    await Globals.getLocationList();

                if ((which & VersionedObjects.Assets) == 0)
                    await Globals.getAssetList();

                if ((which & VersionedObjects.Users) == 0)
                    await Globals.getUserList();
            }

            // Personnel goes through the public wrapper, which also updates the status text; the
            // other kinds call their workers directly.
            if ((which & VersionedObjects.Personnel) != 0)
                await refreshPersonnelList();

            if ((which & VersionedObjects.Projects) != 0)
                await refreshProjectListThread();

            if ((which & (VersionedObjects.PurchasableItems | VersionedObjects.ItemUnits)) != 0)
                await refreshJobAccListThread();

            if ((which & VersionedObjects.Tasks) != 0)
                await refreshTaskListThread();

            if ((which & VersionedObjects.Locations) != 0)
                await refreshLocationsThread();

            if ((which & VersionedObjects.Assets) != 0)
                await refreshAssetListThread();



            if ((which & VersionedObjects.Users) != 0)
                await refreshUserListThread();


			// Runs regardless of the mask. refreshStatusList picks the server or the built-in
			// lists by build number.
			await refreshStatusList();

            // Returns true whenever it runs to the end; failures inside the individual refreshes
            // are handled there and do not change this result.
            return true;
        }

        public static async Task<bool> updateLocalDatabase()
        {
            currentServerInteractionMessage = "Update Local Database";
            // The status text is set before the worker task is created and passed on; the result
            // is the worker's true.
            return await ValnebexExtensions.ExecuteNow(updateLocalDatabaseThread());
        }

        // This is run asynchronously
        static async Task syncLocalDatabaseThread()
        {
            // Like the second pass of updateLocalDatabaseThread: only kinds the server reports as
            // changed are refetched, nothing is loaded through getters, and no result is returned.
            // A failed version check sets no bits, so nothing is refetched, but the status list is
            // still refreshed afterwards.
            var which = await CheckVersions(VersionedObjects.All);

            if (which != VersionedObjects.None)
            {
                if ((which & VersionedObjects.Personnel) != 0)
                    await refreshPersonnelList();

                if ((which & VersionedObjects.Projects) != 0)
                    await refreshProjectListThread();

                if ((which & (VersionedObjects.PurchasableItems | VersionedObjects.ItemUnits)) != 0)
                    await refreshJobAccListThread();

                if ((which & VersionedObjects.Tasks) != 0)
                    await refreshTaskListThread();

                if ((which & VersionedObjects.Locations) != 0)
                    await refreshLocationsThread();

                if ((which & VersionedObjects.Assets) != 0)
                    await refreshAssetListThread();

                if ((which & VersionedObjects.Users) != 0)
                    await refreshUserListThread();
            }

			await refreshStatusList();
        }

        /// <summary>
        /// Sets the status text and runs the worker. Callers can also call Get3DViewThread
        /// directly, which skips the status text.
        /// </summary>
        public static async Task Get3DView(Fitting fe, Image top, Image side, Image end, Image iso)
        {
            currentServerInteractionMessage = "Generating View";
            await Get3DViewThread(fe, top, side, end, iso);
        }

        /// <summary>
        /// Requests four renderings of a fitting: "SEND TYPE" is answered with "ALL3D", "SEND
        /// FITTING" with the fitting, and the server then confirms with "OK". "SEND PICTURES" then
        /// returns the raw bytes of the top, side, end and iso images in that order, each
        /// acknowledged with "OK". Each block is decoded straight into the matching Image's Source.
        /// A failure part way therefore leaves the earlier images updated and the later ones
        /// unchanged, and the error goes to the synchronous handler.
        /// </summary>
        public static async Task Get3DViewThread(Fitting fe, Image top, Image side, Image end, Image iso)
        {
            // Request Drawings from Server.
            using (var session = new Session())
            {
                try
                {
                    await session.SendObjectAsXML("FITTING PICTURE");
                    var message = await session.ReceiveMessage();
                    if (!"SEND TYPE".Equals(message))
                        throw new Exception(message);

                    await session.SendObjectAsXML("ALL3D");
                    message = await session.ReceiveMessage();
                    if (!"SEND FITTING".Equals(message))
                        throw new Exception(message);

                    await session.SendObjectAsXML(fe);

                    message = await session.ReceiveMessage();
                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    // Each following "OK" both acknowledges the image just received and asks for
                    // the next one, so the order of the four reads must match the server's sending
                    // order.
                    await session.SendObjectAsXML("SEND PICTURES");
                    top.Source = ValnebexHelpers.DecodeBitmap(await session.ReceiveBytes());

                    await session.SendObjectAsXML("OK");
                    side.Source = ValnebexHelpers.DecodeBitmap(await session.ReceiveBytes());

                    await session.SendObjectAsXML("OK");
                    end.Source = ValnebexHelpers.DecodeBitmap(await session.ReceiveBytes());

                    await session.SendObjectAsXML("OK");
                    iso.Source = ValnebexHelpers.DecodeBitmap(await session.ReceiveBytes());

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception ex1)
                {
                    ValnebexErrorHandling.HandleError(ex1);
                }
            }
        }

        // This is run asynchronously
        public static async Task syncLocalDatabase()
        {
            currentServerInteractionMessage = "Synchronize Progress";
            await syncLocalDatabaseThread();
        }

        /// <summary>
        /// Returns the presets XML, which arrives as a plain message after "UPDATE REQUEST", or ""
        /// when the exchange fails before it arrives. If only the closing OK exchange fails, the
        /// received text is still returned. Inner failures go to HandleError. The outer catch,
        /// reached only by exceptions outside the inner try, resets the result to "" and writes an
        /// error status.
        /// </summary>
        static async Task<string> updatePresetsThread(bool dismissWhenDone)
        {
            string presetsXML = "";

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";

                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("UPDATE REQUEST");

                        currentServerInteractionMessage = "Receiving presets\\u2026";
                        presetsXML = await session.ReceiveMessage();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception ex)
                    {
                        ValnebexErrorHandling.HandleError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                presetsXML = "";
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
            }

            return presetsXML;
        }

        /// <summary>
        /// An empty download skips the update and returns true with the presets untouched. A
        /// downloaded document is deserialized. With askFirst false it is applied without any
        /// comparison. With askFirst true it is offered only when it differs from the current
        /// presets, and declining still returns true. Any exception after the download nulls
        /// presetsXml, sets the failure status and restores presets from kPresetsFile, or a new
        /// FittingsSetup if no file exists, then returns false.
        /// </summary>
        public static async Task<bool> updatePresets(bool askFirst = false)
        { 
            // Save current presets.
            string presetsXml = await updatePresetsThread(false);
            // Loaded before parsing; it is used only for the Equals comparison when askFirst is
            // true.
            FittingsSetup currentPresets = await Globals.getPresets();

            try
            {
                // Do the update.
                if (!string.IsNullOrEmpty(presetsXml))
                {
                    currentServerInteractionMessage = "Unpacking";

                    FittingsSetup newPresets;
                    using (TextReader reader = presetsXml.GetReader())
                    {
                        XmlSerializer xmlSerializer = Globals.GetXmlSerializer(typeof(FittingsSetup));

                        newPresets = (FittingsSetup)xmlSerializer.Deserialize(reader);
                    }

                    // With askFirst false the || short-circuits, so currentPresets.Equals is never
                    // called and the download is applied directly.
                    if (askFirst == false || currentPresets.Equals(newPresets) == false)
                    {
                        // Starts as the opposite of askFirst: applied without asking when no
                        // confirmation is wanted, otherwise decided by the popup below.
                        bool performUpdate = !askFirst;

                        if (askFirst == true)
                            performUpdate = await Popup.ShowMessage("Update Presets", "A new version of the presets is avaible. Would you like to upgrade now?", "Upgrade", "Cancel");

                        if (performUpdate == true)
                        {
                            // Applied in memory before being written to kPresetsFile. If
                            // SerializeToFile throws, the catch reloads the file, which still
                            // holds the previous presets, undoing the in-memory change.
                            Globals.setPresets(newPresets);

                            currentServerInteractionMessage = "Updating";
                            await Storage.SerializeToFile(Globals.kPresetsFile, newPresets);
                        }
                    }

                    // Reached after any successful parse, including when the user declined or the
                    // presets were equal, so those cases also report true.
                    return true;
                }
            }
            catch (Exception)
            {
                presetsXml = null;
                currentServerInteractionMessage = "Updating failed, reverting";
            }

            // Revert to current presets on fail.
            if (presetsXml == null)
            {
                // Revert path: uses the presets saved on disk if present, otherwise an empty
                // FittingsSetup, so something is always set after a failure here.
                if (Storage.FileExists(Globals.kPresetsFile) == true)
                {
                    Globals.setPresets(await Storage.DeSerializeFile<FittingsSetup>(Globals.kPresetsFile));
                }
                else
                {
                    Globals.setPresets(new FittingsSetup());
                }
            }

            // The result depends on this exact status literal matching the one set in the catch
            // above. An empty download leaves the status text from updatePresetsThread and returns
            // true.
            if (currentServerInteractionMessage.Equals("Updating failed, reverting") == true)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// After the command, the first reply is read without checking its content. The client then
        /// sends "CONTINUE" and requires "OK" before reading the VoiceTranslations object and doing
        /// the closing exchange. A received object is stored, and storage errors go to the async
        /// handler with false as its second argument.
        /// </summary>
        static async Task refreshVoiceTranslationsThread()
        {
            VoiceTranslations vt = null;
            using (var session = new Session())
            {
                try
                {
                    string message;
                    // Inner try limited to the command and first read, so only a failure there
                    // ends the method quietly without storing anything; later failures fall to the
                    // outer empty catch.
                    try
                    {
                        await session.SendObjectAsXML("VOICE TRANSLATIONS");
                        message = await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                        // Server doesn't have voice translations support.
                        return;
                    }
                    await session.SendObjectAsXML("CONTINUE");
                    message = await session.ReceiveMessage();
                    if (!"OK".Equals(message))
                        throw new Exception(message);

                    currentServerInteractionMessage = "Receiving voice translations\\u2026";
                    vt = await session.ReceiveObjectAsXML<VoiceTranslations>();

                    await session.SendObjectAsXML("OK");
                    await session.ReceiveMessage();
                }
                catch (Exception)
                {
                }
            }

            if (vt != null)
            {
                try
                {
                    await Globals.setVoiceTranslations(vt);
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex, false);
                }
            }
        }

        public static async Task refreshVoiceTranslations()
        {
            currentServerInteractionMessage = "Update Voice Translations";
            await refreshVoiceTranslationsThread();
        }
        
        /// <summary>
        /// Places the delimiter only between items: ["3","5","9"] with "|" gives "3|5|9", a single
        /// item gives just that item, and an empty list gives "".
        /// </summary>
        static string join(List<string> values, string delimiter)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Count; i++)
            {
                if (i > 0)
                    sb.Append(delimiter);

                sb.Append(values[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Emits one stored version per set flag in a fixed order: accessories, units, personnel,
        /// projects, tasks, notes, locations, assets, users. The order does not depend on how the
        /// bits were combined, so a number's position, not a label, identifies its list. Example:
        /// Projects|Users with projectListVersion 4 and userListVersion 11 gives "4|11".
        /// </summary>
        static string versionString(VersionedObjects syncVersions)
        {
            List<string> vs = new List<string>();
            if ((syncVersions & VersionedObjects.PurchasableItems) != 0)
                vs.Add(Globals.GetPreferences().jobAccessoryListVersion.ToString());
            if ((syncVersions &VersionedObjects.ItemUnits) != 0)
                vs.Add(Globals.GetPreferences().accUnitListVersion.ToString());
            if ((syncVersions &VersionedObjects.Personnel) != 0)
                vs.Add(Globals.GetPreferences().personnelListVersion.ToString());
            if ((syncVersions &VersionedObjects.Projects) != 0)
                vs.Add(Globals.GetPreferences().projectListVersion.ToString());
            if ((syncVersions &VersionedObjects.Tasks) != 0)
                vs.Add(Globals.GetPreferences().taskListVersion.ToString());
            if ((syncVersions &VersionedObjects.Notes) != 0)
                vs.Add(Globals.GetPreferences().noteListVersion.ToString());
            if ((syncVersions &VersionedObjects.Locations) != 0)
                vs.Add(Globals.GetPreferences().locationListVersion.ToString());
            if ((syncVersions &VersionedObjects.Assets) != 0)
                vs.Add(Globals.GetPreferences().assetListVersion.ToString());
            if ((syncVersions &VersionedObjects.Users) != 0)
                vs.Add(Globals.GetPreferences().userListVersion.ToString());

            return join(vs, "|");
        }

        // This is run asynchronously
        public static async Task transmitNewJobThread(Job job, bool overwrite)
        {
            // Read once up front, so the mode chosen for this job stays fixed even if the
            // preference changes during transmission.
            bool skipVerification = Globals.GetPreferences().skipFittingVerification;

            for (int i = 0; i < job.fittings.Count; i++)
            {
                if (await job.fittings[i].getRequiredEntriesFilled() == false)
                {
                    currentServerInteractionMessage = string.Format("Fitting #{0} is not filled-out completely.", i + 1);
                    return;
                }
            }
            try
            {
                // Send to Server.
                currentServerInteractionMessage = "Connecting\\u2026";
                // Not in a using block: the session is handed to ProcessJobSubmission, which
                // disconnects it in its finally block. If a step fails before that handoff, the
                // catch below disconnects it.
                var session = new Session(false);
                try
                {
                    await session.Connect(Session.DefaultTimeout);
                    // TimeSpan.FromMinutes(15).TotalSeconds is 900.0, cast to float, replacing the
                    // timeout used for Connect.
                    session.Timeout = (float) TimeSpan.FromMinutes(15).TotalSeconds;
                    await session.SendObjectAsXML("JOB");

                    var message = await session.ReceiveMessage();
                    if (!"SEND ID".Equals(message))
                        throw new Exception(message);

                    // Verify Fittings
                    await session.SendObjectAsXML("ViCall");

                    message = await session.ReceiveMessage();
                    if (!"SEND VERSIONS".Equals(message))
                        throw new Exception(message);

                    // versionString(All) includes every stored version field, the same set
                    // CheckVersionsThread sends for a full check.
                    await session.SendObjectAsXML(versionString(VersionedObjects.All));

                    message = await session.ReceiveMessage();
                    if (!"SEND JOB".Equals(message))
                        throw new Exception(message);
                    await session.SendObjectAsXML(job);

                    if (!skipVerification)
                    {
                        await ProcessJobSubmission(session, overwrite, skipVerification, job);
                    }
                    else
                    {
                        // The task from Task.Run is not awaited, so control returns to the caller
                        // once the job has been sent. The outcome is reported later through local
                        // notifications.
                        Task.Run(() =>
                        {
                            ProcessJobSubmission(session, overwrite, skipVerification, job);
                        });
                    }
                }
                catch (Exception ex)
                {
                    session.Disconnect();
                    //it will show up later in the notification
                    NotificationManager.SendLocalNotification("Transmission Failed", $"Job: {job.name} " +
                             $"Error: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions outside the inner try. The failure is reported three
                // ways: status text, a local notification and the async handler.
                currentServerInteractionMessage = string.Format("Error transmitting to \"{0}\"\n {1}", Globals.GetPreferences().serverAddress, ex.Message);
                NotificationManager.SendLocalNotification("Transmission Failed", $"Job: {job.name} " +
                         $"Error: {ex.Message}");
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        /// <summary>
        /// Reads the server's response to a submitted job in three phases: fitting errors, a
        /// notifications block, then the database ID and final status. This method owns the session
        /// and disconnects it in finally. skipVerification replaces each prompt with an automatic
        /// answer and each popup with a notification. The job is saved locally whether or not the
        /// server processed it, with transmitted recording the outcome.
        /// </summary>
        static async Task ProcessJobSubmission(Session session, bool overwrite, bool skipVerification, Job job)
        {
            try
            {
                // Each "FITTING ERROR" is followed by two text parts; parts "P" and "Q" give
                // "Fittings won't calculate. PQ\nContinue?". The message that ends the loop is
                // consumed by this test and not examined further, so the next read must be
                // "NOTIFICATIONS START".
                while ((await session.ReceiveMessage()).Equals("FITTING ERROR"))
                {
                    string dialogMessage = string.Format("Fittings won't calculate. {0}", await session.ReceiveMessage());
                    dialogMessage = dialogMessage + await session.ReceiveMessage() + "\nContinue?";

                    // In skip mode every fitting error is answered with "CONTINUE" without asking;
                    // otherwise the user's No sends "STOP".
                    if (skipVerification)
                        await session.SendObjectAsXML("CONTINUE");
                    else
                    {
                        if (await Popup.ShowMessage("Fitting Error", dialogMessage, "Yes", "No"))
                            await session.SendObjectAsXML("CONTINUE");
                        else
                            await session.SendObjectAsXML("STOP");
                    }
                }

                var message = await session.ReceiveMessage();
                if (!"NOTIFICATIONS START".Equals(message))
                    throw new Exception(message);

                // Counts every message in the block, not only failures, so the number shown is the
                // message's position. If the third message is "NOTIFICATIONS FAILED", the popup
                // reads "Reception action #3".
                var action = 1;
                while (!"NOTIFICATIONS END".Equals(message = await session.ReceiveMessage()))
                {
                    if (message.Equals("NOTIFICATIONS FAILED"))
                    {
                        // A failure message is followed by its error text; interactive mode shows
                        // it in a popup, while skip mode sends it as a local notification.
                        if (!skipVerification)
                        {
                            var error = await session.ReceiveMessage();
                            await Popup.ShowMessage("Error", $"Reception action #{action} failed: {error}", "Ok");
                        }
                        else
                        {
                            var error = await session.ReceiveMessage();
                            NotificationManager.SendLocalNotification("Transmission Failed", $"Job: {job.name} " +
                                     $"Error: {error}");
                        }
                    }
                    else
                    {
                        // Only these four "EXISTS" messages get a reply from the client. Any other
                        // message in the block is counted and otherwise passed over.
                        string overwritePrompt = null;
                        if (message.Equals("JOB FILE EXISTS"))
                            overwritePrompt = "The job file already exists on the server, press \"OK\" to overwrite it.";
                        else if (message.Equals("ACC FILE EXISTS"))
                            overwritePrompt = "The accessories file already exists on the server. Press \"OK\" to overwrite.";
                        else if (message.Equals("ASSETS FILE EXISTS"))
                            overwritePrompt = "The assets file already exists on the server. Press \"OK\" to overwrite.";
                        else if (message.Equals("FITTINGS FILE EXISTS"))
                            overwritePrompt = "The fittings file already exists on the server. Press \"OK\" to overwrite.";

                        if (overwritePrompt != null)
                        {
                            // Skip mode or the caller's overwrite flag answers "OK" without
                            // prompting. Otherwise the user decides, and Cancel sends "CANCEL".
                            var overwriteOk = skipVerification || overwrite;
                            if (!overwriteOk)
                            {
                                overwriteOk = await Popup.ShowMessage("Confirm Overwrite", overwritePrompt, "OK", "Cancel");
                            }

                            if (overwriteOk)
                            {
                                await session.SendObjectAsXML("OK");
                            }
                            else
                            {
                                await session.SendObjectAsXML("CANCEL");
                            }
                        }
                    }

                    action++;
                }

                await session.SendObjectAsXML("SEND ID");
                // An ID of 0 leaves job.dbID as it was; any other value replaces it before the job
                // is saved.
                var id = await session.ReceiveObjectAsXML<int>();
                if (id != 0)
                {
                    job.dbID = id;
                }
                await session.SendObjectAsXML("OK");

                message = await session.ReceiveMessage();

                // Success requires an exact match with "Job processed."; any other final text
                // marks the job untransmitted and appears as the notification's error.
                job.transmitted = message.Equals("Job processed.");

                // Saved before the notification, so the local copy records the server's verdict in
                // both the success and the failure case.
                await Globals.SaveJobInFolder(job, true);
                if (job.transmitted)
                    NotificationManager.SendLocalNotification("Transmission Succeeded", $"Job: {job.name} " + "Transmitted successfully.");
                else
                    NotificationManager.SendLocalNotification("Transmission Failed", $"Job: {job.name} " + $"Error: {message}");
                currentServerInteractionMessage = message;
            }
            catch (Exception ex)
            {
                //Only display error if this is NOT synchronous (slow mode)
                if (!skipVerification)
                    ValnebexErrorHandling.HandleError(ex);
                // Sent in both modes, so a failure always leaves a notification even when no popup
                // was shown.
                NotificationManager.SendLocalNotification("Transmission Failed", $"Job: {job.name} " +
                     $"Error: {ex.Message}");
            }
            finally
            {
                session.Disconnect();
            }
        }

        /// <summary>
        /// Sends the current job only if it was not retrieved from the server or if overwrite is
        /// true; otherwise nothing happens. In this class retrieved is set on jobs received through
        /// a JOB barcode scan. getCurrentJob is awaited twice, once for the check and once for the
        /// job that is sent.
        /// </summary>
        public static async Task transmitJob(bool overwrite)
        {
            if ((await Globals.getCurrentJob()).retrieved == false || overwrite == true)
            {
                try
                { 
                    currentServerInteractionMessage = "Transmit Progress";
                    await transmitNewJobThread(await Globals.getCurrentJob(), overwrite);
                } catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }
        }

        // This is run asynchronously
        public static async Task TransmitNoteThread(Note note)
        {
            try
            {
                // Send to Server.
                currentServerInteractionMessage = "Connecting\\u2026";
                var session = new Session(false);
                try
                {
                    await session.Connect(Session.DefaultTimeout);
                    // The same 900-second value used for job transmission, applied after
                    // connecting with the default timeout.
                    session.Timeout = (float) TimeSpan.FromMinutes(15).TotalSeconds;
                    await session.SendObjectAsXML("TRANSMIT NOTE");

                    var message = await session.ReceiveMessage();
                    if (!"SEND NOTE".Equals(message))
                        throw new Exception(message);

                    await session.SendObjectAsXML(note);

                    message = await session.ReceiveMessage();
                    if (!"OK".Equals(message))
                        throw new Exception(message);
                }
                catch (Exception ex)
                {
                    NotificationManager.SendLocalNotification("Transmission Failed", $"Note Transmission Error: {ex.Message}");
                }
                finally
                {
                    session.Disconnect();
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = $"Error transmitting to \"{Globals.GetPreferences().serverAddress}\"\n {ex.Message}";
                NotificationManager.SendLocalNotification("Transmission Failed", $"Note Transmission Error: {ex.Message}");
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        /// <summary>
        /// Sets the status text and awaits the worker; anything that still escapes the worker goes
        /// to the async handler.
        /// </summary>
        public static async Task TransmitNote(Note note)
        {
            try
            {
                currentServerInteractionMessage = "Transmit Progress";
                await TransmitNoteThread(note);
            }
            catch (Exception ex)
            {
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        // This is run asynchronously
        static async Task sendScheduleThread()
        {
            try
            {
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("SAVE SCHEDULE");
                        var message = await session.ReceiveMessage();
                        if (!"SEND ID".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML("ViSchedule");
                        message = await session.ReceiveMessage();

                        if (!"SEND SCHEDULE".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending schedule changes\\u2026";

                        var evalSchedule = (await Globals.getSchedule()).items;
                        
                        for (var group = 0; group < evalSchedule.Count; group++)
                        {
                            for (var itemInGroup = 0; itemInGroup < evalSchedule[group].items.Count; itemInGroup++)
                            {
                                var send = evalSchedule[group].items[itemInGroup];
                                // Items failing any of the three conditions are left untouched and
                                // not sent.
                                if (send.dirty && send.jobID != 0 && send.taskID != 0)
                                {
                                    await session.SendObjectAsXML("ITEM");

                                    message = await session.ReceiveMessage();
                                    if (!"OK".Equals(message))
                                        throw new Exception(message);

                                    await session.SendObjectAsXML(send);

                                    ScheduleItem recv = await session.ReceiveObjectAsXML<ScheduleItem>();

                                    // Removing and reinserting at the same index keeps the order.
                                    // After a deletion the index steps back so the item that
                                    // shifted into this slot is still visited. Example: [a,b,c]
                                    // with b deleted removes index 1, the index drops to 0, and
                                    // the loop's increment lands on c at 1.
                                    evalSchedule[group].items.RemoveAt(itemInGroup);
                                    if(!recv.deleted)
                                        evalSchedule[group].items.Insert(itemInGroup, recv);
                                    else
                                        itemInGroup--;
                                }
                            }
                        }
                        await session.SendObjectAsXML("DONE");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        // this is run asynchronously
        public static async Task sendSchedule()
        {
            bool needServerInteraction = false;

            var items = (await Globals.getSchedule()).items;

            for (var group = 0; group < items.Count && !needServerInteraction; group++)
            {
                for (var i = 0; i < items[group].items.Count && !needServerInteraction; i++)
                {
                    var send = items[group].items[i];
                    needServerInteraction = send.dirty && (send.id != 0 || send.jobID != 0 && send.taskID != 0);
                }
            }
            if (needServerInteraction)
            {
                currentServerInteractionMessage = "Sending Schedule";
                await sendScheduleThread();
            }
        }

        /// <summary>
        /// Identifies as "ViBar", waits for "SEND PACKAGE", sends the package and returns the
        /// server's next message unchanged. Callers treat exactly "OK" as sent. A failure returns
        /// an "Error transmitting to ..." text instead.
        /// </summary>
        static async Task<string> sendTimeMaterialPackageThread(TimeMaterialPackage pkg)
        {
            var message = "";
            using (var session = new Session())
            {
                try
                {
                    currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                    await session.SendObjectAsXML("TIME MATERIAL");
                    currentServerInteractionMessage = "Submitting\\u2026";
                    var reply = await session.ReceiveMessage();
                    if(!"SEND ID".Equals(reply))
                        throw new Exception(reply);
                    await session.SendObjectAsXML("ViBar");
                    reply = await session.ReceiveMessage();
                    if(!"SEND PACKAGE".Equals(reply))
                        throw new Exception(reply);
                    await session.SendObjectAsXML(pkg);
                    message = await session.ReceiveMessage();
                }
                catch (Exception ex)
                {
                    message = $"Error transmitting to {Globals.GetPreferences().serverAddress}: {ex?.Message}";
                }
            }

            return message;
        }

        // This is run asynchronously
        public static async Task<string> sendTimeMaterialPackage(TimeMaterialPackage pkg)
        {
            currentServerInteractionMessage = "Submit Time & Material";
            return await ValnebexExtensions.ExecuteNow(sendTimeMaterialPackageThread(pkg));
        }

        /// <summary>
        /// Saves the whole list to the cache before any send. It then sends the packages marked
        /// ReadyToSend one by one from a separate list, so removing sent ones from pkgs does not
        /// disturb the loop. The cache is saved again with only the unsent packages, and the
        /// caller's list is changed in place. Returns "OK" if every send succeeded, otherwise the
        /// reply of the last failure. Example: three ready packages where only the second fails
        /// with "X" keeps that package and returns "X".
        /// </summary>
        public static async Task<string> SendTimeMaterialPackages(List<TimeMaterialPackage> pkgs)
        {
            await Cache.SaveTimeAndMaterialPackages(pkgs);
            var sendingPkgs = pkgs.Where(t => t.ReadyToSend).ToList();
            var msg = "OK";

            var currentCount = 0;
            foreach (var pkg in sendingPkgs)
            {
                currentCount++;
                // Example progress text for the second of three: "Sending 2 out of 3 time
                // packages."
                Popup.ShowLoading($"Sending {currentCount} out of {sendingPkgs.Count} time packages.");
                var sent = await sendTimeMaterialPackage(pkg);
                if (sent.Equals("OK"))
                {
                    pkgs.Remove(pkg);
                }
                else
                {
                    msg = sent;
                }
            }

            await Cache.SaveTimeAndMaterialPackages(pkgs);
            return msg;   
        }

        /// <summary>
        /// Two optional sections. First the client says whether a previous package exists; if it
        /// does, it sends it and receives a new start-of-shift time, which is copied onto current
        /// when current is not null. Then the client says whether a current package exists and
        /// sends it. The server's final message is returned. Failures go to the async handler and
        /// return an error text.
        /// </summary>
        static async Task<string> startTimeMaterialThread(TimeMaterialPackage previous, TimeMaterialPackage current)
        {
            var message = "";
            using (var session = new Session())
            {
                try
                {
                    currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                    await session.SendObjectAsXML("START TIME MATERIAL");
                    currentServerInteractionMessage = "Starting\\u2026";
                    var reply = await session.ReceiveMessage();

                    if (!"SEND HAVE PREVIOUS".Equals(reply))
                        throw new Exception(reply);

                    // The boolean answers decide which prompts follow: "SEND PREVIOUS" and "SEND
                    // CURRENT" are read only after true was sent for that section.
                    await session.SendObjectAsXML(previous != null);

                    if (previous != null)
                    {
                        reply = await session.ReceiveMessage();
                        if (!"SEND PREVIOUS".Equals(reply))
                            throw new Exception(reply);

                        await session.SendObjectAsXML(previous);

                        var newStartOfShift = await session.ReceiveObjectAsXML<DateTime>();

                        await session.SendObjectAsXML("OK");

                        if (current != null)
                        {
                            current.startOfShift = newStartOfShift;
                        }
                    }

                    reply = await session.ReceiveMessage();
                    if (!"SEND HAVE CURRENT".Equals(reply))
                        throw new Exception(reply);

                    await session.SendObjectAsXML(current != null);
                    
                    if (current != null)
                    {
                        reply = await session.ReceiveMessage();
                        if (!"SEND CURRENT".Equals(reply))
                            throw new Exception(reply);

                        await session.SendObjectAsXML(current);
                    }

                    message = await session.ReceiveMessage();
                }
                catch (Exception ex)
                {
                    message = $"Error transmitting to {Globals.GetPreferences().serverAddress}: {ex?.Message}";
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }

            return message;
        }

        /// <summary>
        /// Loads the cached packages and sends the ready ones; the result is the same "OK" or
        /// last-failure text as SendTimeMaterialPackages.
        /// </summary>
        public static async Task<string> SendQueuedTime()
        {
            var pkgs = await Cache.GetTimeAndMaterialPackages();
            return await SendTimeMaterialPackages(pkgs);
        }

        // this is run asynchronously
        public static async Task<string> startTimeMaterial()
        {
            // Sends queued packages first, then reloads the cache, which now holds only unsent
            // ones. The last of these becomes current and the one before it previous. With exactly
            // one package there is no previous, so current's startOfShift is reset to
            // default(DateTime). With an empty cache current is also null, that assignment throws,
            // and the catch returns "Error Starting".
            try
            {
                string sendPkgResponse = "OK";
                sendPkgResponse = await SendQueuedTime();

                var pkgs = await Cache.GetTimeAndMaterialPackages();

                var count = pkgs.Count;
                TimeMaterialPackage previous = count > 1 ? pkgs[count - 2] : null; // the second to last item
                TimeMaterialPackage current = count > 0 ? pkgs[count - 1] : null; // last item

                if (previous == null)
                    current.startOfShift = new DateTime();


                // Without the connection flag the start exchange is skipped and "No Connection"
                // stands as its result.
                string startPkgResponse = "No Connection";
                if (Server.hasConnection)
                    startPkgResponse = await ValnebexExtensions.ExecuteNow(startTimeMaterialThread(previous, current));

                // Results are combined as follows. If the start succeeded, the send result is
                // returned. If the start failed but the send succeeded, the start message is
                // returned. If both failed, both are joined with a newline, e.g. "A\nNo
                // Connection".
                if (startPkgResponse.Equals("OK"))
                {
                    return sendPkgResponse;
                }
                else
                {
                    if (sendPkgResponse.Equals("OK"))
                        return startPkgResponse;
                    else
                        return sendPkgResponse + "\n" + startPkgResponse;
                }
            }
            catch (Exception exception)
            {
                ValnebexErrorHandling.HandleError(exception, true);
            }

            return "Error Starting";
        }

        /// <summary>
        /// "BETWEEN JOBS TIMER" is answered with "SEND STOP OR START", the client answers "START",
        /// and the server's reply is returned. Failures go to the async handler and return an error
        /// text.
        /// </summary>
        static async Task<string> endTimeMaterialPackageThread()
        {
            var message = "";
            using (var session = new Session())
            {
                try
                {
                    currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                    await session.SendObjectAsXML("BETWEEN JOBS TIMER");
                    currentServerInteractionMessage = "Starting\\u2026";
                    var reply = await session.ReceiveMessage();

                    if (!"SEND STOP OR START".Equals(reply))
                        throw new Exception(reply);

                    await session.SendObjectAsXML("START");
                    message = await session.ReceiveMessage();
                }
                catch (Exception ex)
                {
                    message = $"Error transmitting to {Globals.GetPreferences().serverAddress}: {ex?.Message}";
                    await ValnebexErrorHandling.HandleErrorAsync(ex);
                }
            }

            return message;
        }

        /// <summary>
        /// Sends the given packages (updating the cache), then runs the between-jobs exchange
        /// whatever the send result was. Results combine as: both "OK" gives "OK"; a send failure
        /// "A" with an end "OK" gives "A"; both failing gives "A\nB".
        /// </summary>
        public static async Task<string> EndTimeMaterialPackage(List<TimeMaterialPackage> pkgs)
        {
            string sendPkgResponse = "OK";
            sendPkgResponse = await SendTimeMaterialPackages(pkgs);

            string endPackageResponse = await ValnebexExtensions.ExecuteNow(endTimeMaterialPackageThread());

            if (sendPkgResponse.Equals("OK"))
            {
                return endPackageResponse;
            }
            else
            {
                if (endPackageResponse.Equals("OK"))
                    return sendPkgResponse;
                else
                    return sendPkgResponse + "\n" + endPackageResponse;
            }
        }

        // This is run asynchronously
        static async Task<BinQtyList> getBinsForJobAccThread(int masterID)
        {
            BinQtyList ret = null;
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("LOCATE JOB ACC");
                        currentServerInteractionMessage = "Locating\\u2026";
                        var message = await session.ReceiveMessage();
                        if (!"SEND MASTER ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(masterID);

                        currentServerInteractionMessage = "Receiving locations\\u2026";
                        ret = await session.ReceiveObjectAsXML<BinQtyList>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        /// <summary>
        /// Returns the worker's list, or null when the lookup failed.
        /// </summary>
        public static async Task<BinQtyList> getBinsForJobAcc(int masterID)
        {
            return await ValnebexExtensions.ExecuteNow(getBinsForJobAccThread(masterID));
        }

        // This is run asynchronously
        static async Task<BinQtyList> getBinsForAssetThread(int typeID, int assetID)
        {
            BinQtyList ret = null;
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("LOCATE ASSET");
                        currentServerInteractionMessage = "Locating\\u2026";
                        var message = await session.ReceiveMessage();
                        if (!"SEND TYPE ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(typeID);

                        message = await session.ReceiveMessage();
                        if (!"SEND ASSET ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(assetID);

                        currentServerInteractionMessage = "Receiving locations\\u2026";
                        ret = await session.ReceiveObjectAsXML<BinQtyList>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        public static async Task<BinQtyList> getBinsForAsset(int typeID, int assetID)
        {
            return await ValnebexExtensions.ExecuteNow(getBinsForAssetThread(typeID, assetID));
        }

        /// <summary>
        /// Four prompts in fixed order — master ID, quantity (sent as float), source bin,
        /// destination bin — followed by the updated bin list and the closing exchange. Returns
        /// null on any inner failure.
        /// </summary>
        static async Task<BinQtyList> moveJobAccessoryThread(int masterID, float qty, int srcBinID, int dstBinID)
        {
            BinQtyList ret = null;
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("MOVE JOB ACC");
                        currentServerInteractionMessage = "Moving\\u2026";
                        var message = await session.ReceiveMessage();
                        if (!"SEND MASTER ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(masterID);

                        message = await session.ReceiveMessage();
                        if (!"SEND QUANTITY".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(qty);

                        message = await session.ReceiveMessage();
                        if (!"SEND SRC BIN".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(srcBinID);

                        message = await session.ReceiveMessage();
                        if (!"SEND DST BIN".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(dstBinID);

                        currentServerInteractionMessage = "Receiving locations\\u2026";
                        ret = await session.ReceiveObjectAsXML<BinQtyList>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        public static async Task<BinQtyList> moveJobAccessory(int masterID, float qty, int srcBinID, int dstBinID)
        {
            return await ValnebexExtensions.ExecuteNow(moveJobAccessoryThread(masterID, qty, srcBinID, dstBinID));
        }

        /// <summary>
        /// Uses the same prompts as a move but stops after "SEND SRC BIN", which is answered with
        /// the single bin being adjusted; no destination is sent.
        /// </summary>
        static async Task<BinQtyList> adjustJobAccessoryThread(int masterID, float qty, int binID)
        {
            BinQtyList ret = null;
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("ADJUST JOB ACC");
                        currentServerInteractionMessage = "Adjusting\\u2026";
                        var message = await session.ReceiveMessage();
                        if (!"SEND MASTER ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(masterID);

                        message = await session.ReceiveMessage();
                        if (!"SEND QUANTITY".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(qty);

                        message = await session.ReceiveMessage();
                        if (!"SEND SRC BIN".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(binID);

                        currentServerInteractionMessage = "Receiving locations\\u2026";
                        ret = await session.ReceiveObjectAsXML<BinQtyList>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        public static async Task<BinQtyList> adjustJobAccessory(int masterID, float qty, int binID)
        {
            return await ValnebexExtensions.ExecuteNow(adjustJobAccessoryThread(masterID, qty, binID));
        }

        /// <summary>
        /// "SEND ASSET ID" and "SEND BIN ID" are answered in turn, then the resulting bin list is
        /// read. Returns null on failure.
        /// </summary>
        static async Task<BinQtyList> moveAssetThread(int assetID, int binID)
        {
            BinQtyList ret = null;
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("MOVE ASSET");
                        currentServerInteractionMessage = "Moving\\u2026";
                        var message = await session.ReceiveMessage();
                        if (!"SEND ASSET ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(assetID);

                        message = await session.ReceiveMessage();
                        if (!"SEND BIN ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(binID);

                        currentServerInteractionMessage = "Receiving locations\\u2026";
                        ret = await session.ReceiveObjectAsXML<BinQtyList>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        public static async Task<BinQtyList> moveAsset(int assetID, int binID)
        {
            currentServerInteractionMessage = "Moving Asset";
            return await ValnebexExtensions.ExecuteNow(moveAssetThread(assetID, binID));
        }

        /// <summary>
        /// Identifies as "BranoTor" rather than ViBar or ViCall, sends the project name on "SEND
        /// NAME" and returns the ProjectEntry the server creates, or null on failure. It is public,
        /// so it can be called without the wrapper's status text.
        /// </summary>
        public static async Task<ProjectEntry> newProjectThread(string projectName)
        {
            ProjectEntry ret = null;
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("NEW PROJECT");
                        var message = await session.ReceiveMessage();
                        if (!"SEND ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML("BranoTor");

                        message = await session.ReceiveMessage();
                        if (!"SEND NAME".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(projectName);

                        ret = await session.ReceiveObjectAsXML<ProjectEntry>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        public static async Task<ProjectEntry> newProject(string projectName)
        {
            currentServerInteractionMessage = "Creating New Project";
            return await ValnebexExtensions.ExecuteNow(newProjectThread(projectName));
        }

        // this is run asynchronously
        static async Task sendSavedJobsThread()
        {
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("SENDING SAVED JOBS");
                        var c = 1;

                        IList<string> files = Storage.GetAllFilesInDir(Globals.kJobsDir);

                        foreach (var jobFile in files)
                        {
                            currentServerInteractionMessage = string.Format("Sending job {0} of {1}", c++, files.Count);

                            var message = await session.ReceiveMessage();
                            if (!"SEND DONE".Equals(message))
                                throw new Exception(message);

                            await session.SendObjectAsXML(false);

                            message = await session.ReceiveMessage();
                            if (!"SEND JOB".Equals(message))
                                throw new Exception(message);
                            await session.SendObjectAsXML(await Storage.DeSerializeFile<Job>(jobFile));
                        }
                        var followingMessage = await session.ReceiveMessage();
                        if (!"SEND DONE".Equals(followingMessage))
                            throw new Exception(followingMessage);

                        await session.SendObjectAsXML(true);
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        /// <summary>
        /// Sets the status text and awaits the upload; the worker handles its own errors.
        /// </summary>
        public static async Task sendSavedJobs()
        {
            currentServerInteractionMessage = "Send Jobs Progress";
            await sendSavedJobsThread();
        }

        /// <summary>
        /// Sets the status text, then runs the action synchronously on the caller's thread.
        /// Exceptions go to HandleErrorAsync with false as its second argument; since this method
        /// is void, the returned task is not awaited.
        /// </summary>
        static void ExecuteWithMessage(Action method, string message)
        {
            currentServerInteractionMessage = message;
            try
            {
                method.Invoke();
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleErrorAsync(ex, false);
            }
        }

        // this is run asynchronously
        static async Task retreiveSavedJobsThread()
        {
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("RETRIEVING SAVED JOBS");
                        var receiveCount = await session.ReceiveObjectAsXML<int>();
                        await session.SendObjectAsXML("OK");

                        for (var i = 1; i <= receiveCount; i++)
                        {
                            var check = await session.ReceiveMessage();
                            if (check.Equals("DONE"))
                            {
                                await session.SendObjectAsXML("OK");
                                break;
                            }
                            currentServerInteractionMessage = string.Format("Receiving job %d of %d", i, receiveCount);
                            await session.SendObjectAsXML("SEND JOB");

                            Job job = await session.ReceiveObjectAsXML<Job>();

                            string fn = $"{Globals.kJobsDir}/{job.uid}";
                            if (Storage.FileExists(fn) == false)
                            {
                                await Storage.SerializeToFile(fn, job);
                            }

                            await session.SendObjectAsXML("OK");
                        }
                        var confirmation = await session.ReceiveMessage();
                        if (confirmation.Equals("DONE"))
                            await session.SendObjectAsXML("OK");
                        Storage.Set<bool>("SyncedSavedJobs", true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        /// <summary>
        /// Sets the status text and awaits the download worker.
        /// </summary>
        public static async Task retrieveSavedJobs()
        {
            currentServerInteractionMessage = "Retrieve Jobs Progress";
            await retreiveSavedJobsThread();
        }

        // this is run asynchronously
        static async Task syncSavedJobsThread(List<long> uids)
        {
            try
            {
                currentServerInteractionMessage = $"Connecting";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("SYNC SAVED JOBS");
                        var message = await session.ReceiveMessage();
                        if (!"SEND UIDS".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(uids);
                        List<ulong> toSend = await session.ReceiveObjectAsXML<List<ulong>>();

                        await session.SendObjectAsXML("OK");

                        int c = 1;

                        var files = Storage.GetAllFilesInDir(Globals.kJobsDir);

                        foreach (var jobFile in files)
                        {
                            // File names are parsed as ulong uids, matching the dir/uid name used
                            // when saving downloaded jobs. A name that is not a number makes Parse
                            // throw, which aborts the whole sync through the outer catch.
                            if (toSend.Contains(ulong.Parse(Path.GetFileName(jobFile))))
                            {
                                currentServerInteractionMessage = string.Format("Sending job {0} of {1}", c++, toSend.Count);

                                message = await session.ReceiveMessage();
                                if (!"SEND DONE".Equals(message))
                                    throw new Exception(message);

                                await session.SendObjectAsXML(false);

                                message = await session.ReceiveMessage();
                                if (!"SEND JOB".Equals(message))
                                    throw new Exception(message);
                                await session.SendObjectAsXML(await Storage.DeSerializeFile<Job>(jobFile));
                            }
                        }

                        message = await session.ReceiveMessage();
                        if (!"SEND DONE".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(true);

                        var receiveCount = await session.ReceiveObjectAsXML<int>();
                        await session.SendObjectAsXML("OK");

                        string dir = Globals.kJobsDir;

                        // No upper bound: receiveCount only labels progress. The loop ends on
                        // "DONE" or an exception, and existing files are not overwritten.
                        for (var i = 1;; ++i)
                        {
                            message = await session.ReceiveMessage();

                            if (message.Equals("DONE"))
                            {
                                await session.SendObjectAsXML("OK");
                                break;
                            }

                            currentServerInteractionMessage = string.Format("Receiving job %d of %d", i, receiveCount);
                            await session.SendObjectAsXML("SEND JOB");
                            Job job = await session.ReceiveObjectAsXML<Job>();

                            string fn = $"{dir}/{job.uid}";
                            if (Storage.FileExists(fn) == false)
                            {
                                await Storage.SerializeToFile(fn, job);
                            }
                            await session.SendObjectAsXML("OK");
                        }

                        currentServerInteractionMessage = await session.ReceiveMessage();

                        NotificationManager.SendLocalNotification(NotificationType.JobsSynced);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                currentError = "Server Unreachable";
                NotificationManager.SendLocalNotification(NotificationType.SyncFailed);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        /// <summary>
        /// Sets the status text and awaits the sync worker; failures are reported by the worker's
        /// outer catch.
        /// </summary>
        public static async Task syncSavedJobs(List<long> uids)
        {
            currentServerInteractionMessage = "Sync Jobs Progress";
            await syncSavedJobsThread(uids);
        }

        /// <summary>
        /// The first command chooses between material receipt and manifest creation; the rest of
        /// the exchange is the same for both. The client sends "ViBar", a copy of the items, and
        /// then the numeric and string project IDs. The server may answer "ASK PROJECT", which is
        /// returned as is without sending the bin. Otherwise it answers "DON'T ASK PROJECT", is
        /// acknowledged, and receives the bin. Errors are rethrown to the outer catch, which
        /// returns "ERROR".
        /// </summary>
        public static async Task<string> createManifestThread(bool isMaterialReceipt, int projectID,
            string strPID, List<CreateManifestItem> items, int binID)
        {
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session(false))
                {
                    try
                    {
                        if (isMaterialReceipt)
                            await session.SendObjectAsXML("MATERIAL RECEIPT");
                        else
                            await session.SendObjectAsXML("CREATE MANIFEST");

                        currentServerInteractionMessage = "Creating manifest\\u2026";

                        var message = await session.ReceiveMessage();
                        if (!"SEND ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML("ViBar");

                        message = await session.ReceiveMessage();
                        if (!"SEND ITEMS".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(new List<CreateManifestItem>(items));

                        message = await session.ReceiveMessage();
                        if (!"SEND PROJECT ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(projectID);

                        message = await session.ReceiveMessage();
                        if (!"SEND STRING PROJECT ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(strPID);

                        message = await session.ReceiveMessage();
                        if ("ASK PROJECT".Equals(message))
                        {
                            return "ASK PROJECT";
                        }
                        if (!"DON'T ASK PROJECT".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML("OK");

                        message = await session.ReceiveMessage();
                        if (!"SEND BIN".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(binID);

                        // Not awaited: this method returns "OK" while the background method is
                        // still waiting for "MANIFEST CREATED", and that method disconnects the
                        // session in its finally.
                        WaitForManifestInBackground(session, projectID);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);

                await ValnebexErrorHandling.HandleErrorAsync(ex);
                return "ERROR";
            }

            return "OK";
        }

        /// <summary>
        /// Clears the session's HandleException flag before waiting, as backgroundUpdateItems does.
        /// On "MANIFEST CREATED" it acknowledges, stores the final message as status and sends
        /// "Manifest Generated". Any other reply produces a "Manifest Failed" notification carrying
        /// that text. Exceptions are swallowed with no notification, and the session is
        /// disconnected in finally.
        /// </summary>
        static async Task WaitForManifestInBackground(Session session, int projectId)
        {
            try
            {
                session.HandleException = false;
                var message = await session.ReceiveMessage();
                if (!"MANIFEST CREATED".Equals(message))
                {
                    NotificationManager.SendLocalNotification("Manifest Failed", $"Project: {projectId} " +
                                                                                 $"Error: {message}");
                    return;
                }

                currentServerInteractionMessage = $"Printing manifest\\u2026";
                await session.SendObjectAsXML("OK");

                currentServerInteractionMessage = await session.ReceiveMessage();

                NotificationManager.SendLocalNotification("Manifest Generated", $"Project: {projectId}");
            }
            catch(Exception)
            {

            }
            finally
            {
                session.Disconnect();
            }
        }

        // Scan barcode on server
        public static async Task<Pair> checkServerForBarcodeThread(string barcode, string extra)
        {
            Pair item = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("BARCODE");

                        var message = await session.ReceiveMessage();
                        if (!"SEND BARCODE".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending barcode\\u2026";

                        await session.SendObjectAsXML(barcode);

                        message = await session.ReceiveMessage();

                        if (!"SEND EXTRA".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(extra);
						
                        ScannedObjectType generalType = ScannedObjectType.UNKNOWN;
                        object specificObject = null;

                        var type = await session.ReceiveMessage();

                        switch (ValnebexExtensions.GetEnum<ScannedObjectType>(type))
                        {
                            case ScannedObjectType.MANIFEST:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving manifest\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<Manifest>();
                                }
                                break;
                            case ScannedObjectType.JOB:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving job\\u2026";

                                    // Jobs fetched this way are marked retrieved, which
                                    // transmitJob checks before resending. REQUEST and TICKET also
                                    // arrive as Job objects but are not marked.
                                    var job = await session.ReceiveObjectAsXML<Job>();
                                    specificObject = job;
                                    if (job != null)
                                    {
                                        job.retrieved = true;
                                    }
                                }
                                break;
                            case ScannedObjectType.REQUEST:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving request\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<Job>();
                                }
                                break;
                            case ScannedObjectType.TICKET:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving ticket\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<Job>();
                                }
                                break;
                            case ScannedObjectType.PROJECT:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving project entry\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<ProjectEntry>();
                                }
                                break;
                            case ScannedObjectType.BIN:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving location entry\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<BinEntry>();
                                }
                                break;
                            case ScannedObjectType.ASSET:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving asset entry\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<AssetEntry>();
                                }
                                break;
                            case ScannedObjectType.ITEM:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving accessory entry\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<JobAccessoryEntry>();
                                }
                                break;
                            case ScannedObjectType.UNIT:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving accessory unit entry\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<AccUnitEntry>();
                                }
                                break;
                            case ScannedObjectType.JOBINV:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving accessory\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<UpdateItem>();
                                }
                                break;
                            case ScannedObjectType.FABRICATED:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving fitting\\u2026";

                                    // If the build is not cached, ServerVersion opens a second
                                    // session here while this one waits. Below fullDetailLimit
                                    // (4805) one UpdateItem arrives, otherwise a list; a 4801
                                    // server, for example, sends a single item. The object in the
                                    // Pair therefore has a different type depending on the server
                                    // build.
                                    if (await ServerVersion() < fullDetailLimit)
                                    {
                                        specificObject = await session.ReceiveObjectAsXML<UpdateItem>();
                                    }
                                    else
                                    {
                                        specificObject = await session.ReceiveObjectAsXML<List<UpdateItem>>();
                                    }
                                }
                                break;
                            case ScannedObjectType.JOB_FILE:
                                {
                                    await session.SendObjectAsXML("SEND OBJECT");

                                    currentServerInteractionMessage = "Retrieving fabricated ticket\\u2026";

                                    specificObject = await session.ReceiveObjectAsXML<List<UpdateItem>>();
                                }
                                break;
                            // UNKNOWN requests no object, so the Pair below carries UNKNOWN and
                            // null, yet the closing OK and final message are still exchanged.
                            case ScannedObjectType.UNKNOWN:
                                break;
                            default:
                                throw new Exception(type);
                        }

                        // The type string is parsed again only when an object arrived; a null
                        // object from the server leaves generalType at UNKNOWN.
                        if (specificObject != null)
                            generalType = ValnebexExtensions.GetEnum<ScannedObjectType>(type);
						
                        item = new Pair(generalType, specificObject);

                        await session.SendObjectAsXML("OK");

                        currentServerInteractionMessage = await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);

                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return item;
        }

        /// <summary>
        /// Sends a copy of the items on "SEND ITEMS" and returns the list the server sends back, or
        /// null on failure. It is public and sets no top-level status text of its own.
        /// </summary>
        public static async Task<List<CreateManifestItem>> lookupManifestItemsThread(List<CreateManifestItem> items)
        {
            List<CreateManifestItem> lookedUpItems = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("LOOKUP ITEMS");

                        currentServerInteractionMessage = "Looking-up Items\\u2026";

                        var message = await session.ReceiveMessage();
                        if (!"SEND ITEMS".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(new List<CreateManifestItem>(items));

                        lookedUpItems = await session.ReceiveObjectAsXML<List<CreateManifestItem>>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);

                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return lookedUpItems;
        }

        /// <summary>
        /// Same exchange as the manifest lookup but with "LOOKUP UPDATE ITEMS" and UpdateItem
        /// lists. Returns null on failure.
        /// </summary>
        public static async Task<List<UpdateItem>> lookupUpdateItemsThread(List<UpdateItem> items)
        {
            List<UpdateItem> lookedUpItems = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("LOOKUP UPDATE ITEMS");

                        currentServerInteractionMessage = "Looking-up Items\\u2026";

                        var message = await session.ReceiveMessage();
                        if (!"SEND ITEMS".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(new List<UpdateItem>(items));

                        lookedUpItems = await session.ReceiveObjectAsXML<List<UpdateItem>>();

                        await session.SendObjectAsXML("OK");
                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);

                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return lookedUpItems;
        }

        /// <summary>
        /// Identifies as "ViBar", then sends a copy of the items, the status text and the bin. It
        /// then hands the session to backgroundUpdateItems without awaiting and returns "OK". The
        /// server's result arrives later as status text and a notification. Failures are rethrown
        /// to the outer catch, which returns "ERROR".
        /// </summary>
        static async Task<string> updateItemsThread(List<UpdateItem> items, string statusText, int binID, string project)
        {
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session(false))
                {
                    try
                    {
                        currentServerInteractionMessage = "Updating items\\u2026";

                        await session.SendObjectAsXML("UPDATE ITEMS");

                        var message = await session.ReceiveMessage();
                        if (!"SEND ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML("ViBar");

                        message = await session.ReceiveMessage();
                        if (!"SEND ITEMS".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending items\\u2026";
                        await session.SendObjectAsXML(new List<UpdateItem>(items));

                        message = await session.ReceiveMessage();
                        if (!"SEND STATUS".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(statusText);

                        message = await session.ReceiveMessage();
                        if (!"SEND BIN".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(binID);

                        // Not awaited, so "OK" here means the request was sent, not that the
                        // server finished applying it.
                        backgroundUpdateItems(session, project);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);

                await ValnebexErrorHandling.HandleErrorAsync(ex);
                return "ERROR";
            }

            return "OK";
        }

        /// <summary>
        /// Reads one final message into the status and then sends an "Update status succeeded"
        /// notification titled with the project, whatever that message says. Exceptions are
        /// swallowed without a notification.
        /// </summary>
        static async Task backgroundUpdateItems(Session session, string project)
        {
            try
            {
                session.HandleException = false;

                currentServerInteractionMessage = await session.ReceiveMessage();

                NotificationManager.SendLocalNotification(project, "Update status succeeded");
            }
            catch (Exception)
            {
            }
            finally
            {
                //only close connection when work is done
                session.Disconnect();
            }
        }

        public static async Task<string> updateItems(List<UpdateItem> items, string statusText, int binID, string project)
        {
            currentServerInteractionMessage = "Update Items";
            return await ValnebexExtensions.ExecuteNow(updateItemsThread(items, statusText, binID, project));
        }

        /// <summary>
        /// "SEND TYPE" is answered with the serialized ItemType and "SEND ID" with dbID. The
        /// UpdateItem is read, acknowledged, and the server's last message stored as status.
        /// Returns null on any inner failure.
        /// </summary>
        static async Task<UpdateItem> retrieveItemFromServerThread(ItemType type, int dbID)
        {
            UpdateItem ret = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("RETRIEVE UPDATE ITEM");

                        currentServerInteractionMessage = "Retrieving item\\u2026";

                        var message = await session.ReceiveMessage();
                        if (!"SEND TYPE".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending type\\u2026";
                        await session.SendObjectAsXML(type);

                        message = await session.ReceiveMessage();
                        if (!"SEND ID".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending ID\\u2026";
                        await session.SendObjectAsXML(dbID);

                        ret = await session.ReceiveObjectAsXML<UpdateItem>();

                        await session.SendObjectAsXML("OK");

                        currentServerInteractionMessage = await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        public static async Task<UpdateItem> retrieveUpdateItemFromServer(ItemType type, int dbID)
        {
            currentServerInteractionMessage = "Retrieve Item";
            return await ValnebexExtensions.ExecuteNow(retrieveItemFromServerThread(type, dbID));
        }

        /// <summary>
        /// IDs and names arrive as two parallel lists, each acknowledged with "OK", and are paired
        /// by index after a leading ("", -1) blank entry. Example: ids [7, 9] with names ["A", "B"]
        /// gives [("", -1), ("A", 7), ("B", 9)]. If names has fewer entries the indexer throws, and
        /// the partly built list already in ret is returned.
        /// </summary>
        static async Task<List<Pair>> getCustomerListThread()
        {
            List<Pair> ret = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("RETRIEVE CUSTOMER LIST");

                        currentServerInteractionMessage = "Retrieving customers\\u2026";

                        var ids = await session.ReceiveObjectAsXML<List<int>>();
                        await session.SendObjectAsXML("OK");

                        var names = await session.ReceiveObjectAsXML<List<string>>();
                        await session.SendObjectAsXML("OK");

                        ret = new List<Pair>();
                        ret.Add(new Pair("", -1));

                        for (var i = 0; i < ids.Count; i++)
                        {
                            ret.Add(new Pair(names[i], ids[i]));
                        }

                        currentServerInteractionMessage = await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        /// <summary>
        /// Sends the project ID on "SEND PROJECT ID" and pairs job names with IDs by index as for
        /// customers, but without a leading blank entry.
        /// </summary>
        static async Task<List<Pair>> getJobsForProjectThread(int projectID)
        {
            List<Pair> ret = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("RETRIEVE PROJECT JOBS");

                        currentServerInteractionMessage = "Retrieving jobs\\u2026";

                        var message = await session.ReceiveMessage();
                        if (!"SEND PROJECT ID".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(projectID);

                        var ids = await session.ReceiveObjectAsXML<List<int>>();
                        await session.SendObjectAsXML("OK");

                        var names = await session.ReceiveObjectAsXML<List<string>>();
                        await session.SendObjectAsXML("OK");

                        ret = new List<Pair>();

                        for (var i = 0; i < ids.Count; i++)
                        {
                            ret.Add(new Pair(names[i], ids[i]));
                        }

                        currentServerInteractionMessage = await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        public static async Task<List<Pair>> getJobsForProject(int projectID)
        {
            currentServerInteractionMessage = "Retrieve Jobs";
            return await ValnebexExtensions.ExecuteNow(getJobsForProjectThread(projectID));
        }

        /// <summary>
        /// The default -1 group is sent to the server unchanged; the result includes the leading
        /// ("", -1) entry.
        /// </summary>
        public static async Task<List<Pair>> GetCategoriesList(int categoryGroupID = -1)
        {
            currentServerInteractionMessage = "Retrieve Categories";
            return await ValnebexExtensions.ExecuteNow(GetCategoriesListThread(categoryGroupID));
        }

        /// <summary>
        /// Answers "SEND CATEGORY GROUP" with the group ID, then pairs names with IDs by index
        /// behind a ("", -1) blank entry. Returns null if the exchange fails before the list is
        /// created.
        /// </summary>
        static async Task<List<Pair>> GetCategoriesListThread(int categoryGroupID)
        {
            List<Pair> ret = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("RETRIEVE CATEGORIES LIST");
                        currentServerInteractionMessage = "Retrieving categories\\u2026";

                        var message = await session.ReceiveMessage();
                        if (!"SEND CATEGORY GROUP".Equals(message))
                            throw new Exception(message);

                        await session.SendObjectAsXML(categoryGroupID);

                        var ids = await session.ReceiveObjectAsXML<List<int>>();
                        await session.SendObjectAsXML("OK");

                        var names = await session.ReceiveObjectAsXML<List<string>>();
                        await session.SendObjectAsXML("OK");

                        ret = new List<Pair>();
                        ret.Add(new Pair("", -1));

                        for (var i = 0; i < ids.Count; i++)
                        {
                            ret.Add(new Pair(names[i], ids[i]));
                        }

                        currentServerInteractionMessage = await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        public static async Task<List<Pair>> GetCategoryGroupList()
        {
            currentServerInteractionMessage = "Retrieve Categories";
            return await ValnebexExtensions.ExecuteNow(GetCategoryGroupListThread());
        }

        /// <summary>
        /// The lists follow the command directly with no prompt. Pairing and the leading blank
        /// entry match the category list.
        /// </summary>
        static async Task<List<Pair>> GetCategoryGroupListThread()
        {
            List<Pair> ret = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("RETRIEVE CATEGORY GROUP LIST");
                        currentServerInteractionMessage = "Retrieving category groups\\u2026";

                        var ids = await session.ReceiveObjectAsXML<List<int>>();
                        await session.SendObjectAsXML("OK");

                        var names = await session.ReceiveObjectAsXML<List<string>>();
                        await session.SendObjectAsXML("OK");

                        ret = new List<Pair>();
                        ret.Add(new Pair("", -1));

                        for (var i = 0; i < ids.Count; i++)
                        {
                            ret.Add(new Pair(names[i], ids[i]));
                        }

                        currentServerInteractionMessage = await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        /// <summary>
        /// Example: a server reporting 5033 is below retrieveCustomerLimit (5057), so a single
        /// ("Server Update Required", -1) pair is returned without requesting customers. The
        /// version lookup itself may still open a session.
        /// </summary>
        public static async Task<List<Pair>> getCustomerList()
        {
            if (await Server.ServerVersion() >= Server.retrieveCustomerLimit)
            {
                currentServerInteractionMessage = "Retrieve Customers";
                return await ValnebexExtensions.ExecuteNow(getCustomerListThread());
            }

            var ret = new List<Pair>() { new Pair("Server Update Required", -1) };
            return ret;
        }

        /// <summary>
        /// Criteria are sent in a fixed prompt order: project, job, type, asset type, asset,
        /// master, status, bin, inventory-only. Open-calls-only is sent only when the build is at
        /// or above openCallsVersionLimit (4801); a 4800 server, for example, never receives it.
        /// The matching UpdateItem list is returned, or null on failure, and the server's last
        /// message becomes the status.
        /// </summary>
        static async Task<List<UpdateItem>> findItemsThread(int pID, int jobID, ItemType type, int assetTypeID, int assetID,
            int masterID, string status, int binID, bool openCallsOnly, bool inventoryOnly)
        {
            List<UpdateItem> ret = null;

            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";
                using (var session = new Session())
                {
                    try
                    {
                        await session.SendObjectAsXML("FIND ITEMS");

                        var message = await session.ReceiveMessage();
                        if (!"SEND PROJECT ID".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending criteria\\u2026";

                        await session.SendObjectAsXML(pID);

                        message = await session.ReceiveMessage();
                        if (!"SEND JOB ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(jobID);

                        message = await session.ReceiveMessage();
                        if (!"SEND TYPE".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(type);

                        message = await session.ReceiveMessage();
                        if (!"SEND ASSET TYPE ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(assetTypeID);

                        message = await session.ReceiveMessage();
                        if (!"SEND ASSET ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(assetID);

                        message = await session.ReceiveMessage();
                        if (!"SEND MASTER ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(masterID);

                        message = await session.ReceiveMessage();
                        if (!"SEND STATUS".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(status);

                        message = await session.ReceiveMessage();
                        if (!"SEND BIN ID".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(binID);

                        message = await session.ReceiveMessage();
                        if (!"SEND INVENTORY ONLY".Equals(message))
                            throw new Exception(message);
                        // inventoryOnly is sent before openCallsOnly, the reverse of the parameter
                        // order.
                        await session.SendObjectAsXML(inventoryOnly);
                        
                        // If the build is not cached, ServerVersion opens a separate session while
                        // this one is still mid-exchange.
                        if (await Server.ServerVersion() >= openCallsVersionLimit)
                        {
                            message = await session.ReceiveMessage();
                            
                            if (!"SEND OPEN CALLS ONLY".Equals(message))
                                throw new Exception(message);
                            
                            await session.SendObjectAsXML(openCallsOnly);
                        }

                        currentServerInteractionMessage = "Searching for items\\u2026";

                        ret = await session.ReceiveObjectAsXML<List<UpdateItem>>();

                        await session.SendObjectAsXML("OK");

                        currentServerInteractionMessage = await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);
                await ValnebexErrorHandling.HandleErrorAsync(ex);
            }

            return ret;
        }

        /// <summary>
        /// Both flags default to false and are passed to the worker by position.
        /// </summary>
        public static async Task<List<UpdateItem>> findItems(int pID, int jobID, ItemType type, int assetTypeID,
            int assetID, int masterID, string status, int binID, bool openCallsOnly = false, bool inventoryOnly = false)
        {
            currentServerInteractionMessage = "Find Items";
            return await ValnebexExtensions.ExecuteNow(findItemsThread(pID, jobID, type, assetTypeID, assetID, masterID, status, binID, openCallsOnly, inventoryOnly));
        }

        // This is run asynchronously.
        static async Task<string> moveItemsThread(List<UpdateItem> items, int binID)
        {
            try
            {
                currentServerInteractionMessage = "Connecting\\u2026\\u2026";

                using (var session = new Session())
                {
                    try
                    {
                        currentServerInteractionMessage = "Moving items\\u2026";
                        await session.SendObjectAsXML("MOVE ITEMS");

                        var message = await session.ReceiveMessage();
                        if (!"SEND ITEMS".Equals(message))
                            throw new Exception(message);

                        currentServerInteractionMessage = "Sending items\\u2026";
                        await session.SendObjectAsXML(new List<UpdateItem>(items));

                        message = await session.ReceiveMessage();
                        if (!"SEND BIN".Equals(message))
                            throw new Exception(message);
                        await session.SendObjectAsXML(binID);

                        await session.ReceiveMessage();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                currentServerInteractionMessage = string.Format("Error transmitting to \\\"%s\\\"\n%s", Globals.GetPreferences().serverAddress, ex.Message);

                await ValnebexErrorHandling.HandleErrorAsync(ex);
                return "ERROR";
            }

            return "OK";
        }

        /// <summary>
        /// Sets the status text before the worker task is created, then returns the worker's "OK"
        /// or "ERROR".
        /// </summary>
        public static async Task<string> moveItems(List<UpdateItem> items, int binID)
        {
            currentServerInteractionMessage = "Move Items";
            return await ValnebexExtensions.ExecuteNow(moveItemsThread(items, binID));
        }
    }
}
