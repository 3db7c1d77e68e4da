/*
 * Runs the app's home screen. The constructor wires each button to a handler that pushes a page,
 * and shows or hides button groups from the stored preferences and the server connection state. On
 * each appearance the page takes one of two paths. Before the first initialisation it runs Init,
 * which tests the server connection and then calls Globals.init. Afterwards it rechecks the
 * connection, runs throttled preset and database updates, and prompts about app updates once a
 * day. Failed or first-run connections lead to the Settings page, whose callback AfterSettings
 * restarts initialisation.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using BranoTor.Utilities;
using Xamarin.Forms;
using BranoTor.Extensions;

namespace BranoTor
{
    public partial class MainMenu : ContentPage
    {
        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed menu page.
        /// </summary>
        public static MainMenu Instance;

        public MainMenu()
        {
            InitializeComponent();

			Instance = this;

            // The splash image comes from an embedded resource and is made visible only while Init
            // performs the first initialisation.
            imgLoading.Source = ImageSource.FromResource("BranoTor.Images.splashscreen.png");
            imgLoading.IsVisible = false;
				
            // Hidden until a failed connection or AfterPermissions finds the server unreachable;
            // CheckConnection also reads its visibility to decide whether to prompt the user.
            lblConnectionStatus.IsVisible = false;

			ValnebexUtilities.AdjustMargin(btnCheckStatus);
			ValnebexUtilities.AdjustMargin(btnCreateManifest);
			ValnebexUtilities.AdjustMargin(btnFieldManifest);
			ValnebexUtilities.AdjustMargin(btnJobInProcess);
			ValnebexUtilities.AdjustMargin(btnNewJob);
			ValnebexUtilities.AdjustMargin(btnSavedJobs);
			ValnebexUtilities.AdjustMargin(btnSchedule);
			ValnebexUtilities.AdjustMargin(btnTimeAndMaterial);
			ValnebexUtilities.AdjustMargin(btnUpdateStatus);


			btnAbout.Clicked += BtnAbout_Clicked;
            btnSettings.Clicked += BtnSettings_Clicked;
            btnNewJob.Clicked += BtnNewJob_Clicked;
            btnUpdateStatus.Clicked += BtnUpdateStatus_Clicked;
            btnSavedJobs.Clicked += BtnSavedJobs_Clicked;
            btnJobInProcess.Clicked += BtnJobInProcess_Clicked;
            btnCreateManifest.Clicked += BtnCreateManifest_Clicked;
            btnFieldManifest.Clicked += BtnFieldManifest_Clicked;
            btnCheckStatus.Clicked += BtnCheckStatus_Clicked;
            btnSchedule.Clicked += BtnSchedule_Clicked;
            btnTimeAndMaterial.Clicked += BtnTimeAndMaterial_Clicked;
            btnReports.Clicked += BtnReports_Clicked;
            btnAddNote.Clicked += BtnAddNote_Clicked;
            btnNoteBrowser.Clicked += BtnNoteBrowser_Clicked;

            // Sets the job button's initial state here; OnAppearing repeats the check each time
            // the page returns, and AfterPermissions runs whenever Globals raises that event.
            CheckForCurrentJob();
            Globals.AfterPermissions += AfterPermissions;
            UpdateVisible();
        }

        private async void BtnNoteBrowser_Clicked(object sender, EventArgs e)
        {
            // The notes pages open only when the server reports a version at least
            // Server.retrieveCustomerLimit; older servers get a message instead.
            if(await Server.ServerVersion() >= Server.retrieveCustomerLimit)
            { 
                await Navigation.PushAsync(new NoteBrowser());
            }
            else
            {
                Popup.ShowMessage("Server Update Required", "Your server needs updated to enable this feature.", "Ok");
            }
        }

        private async void BtnAddNote_Clicked(object sender, EventArgs e)
        {
            if(await Server.ServerVersion() >= Server.retrieveCustomerLimit)
            {
                await Navigation.PushAsync(new AddNote());
            }
            else
            {
                Popup.ShowMessage("Server Update Required", "Your server needs updated to enable this feature.", "Ok");
            }
        }

        /// <summary>
        /// In remote-entry-only mode only the jobs group is shown; otherwise each group follows its
        /// preference flag, with manifest, status and reports all tied to viBarEnabled. Because
        /// this can turn groups back on, AfterPermissions and CheckConnection hide the
        /// server-dependent groups again when there is no connection.
        /// </summary>
        private void UpdateVisible()
        {
            if (!Globals.GetPreferences().remoteEntryOnly)
            {
                btnSchedule.IsVisible = true;
                grpJobs.IsVisible = Globals.GetPreferences().viCallEnabled;
                grpManifest.IsVisible = Globals.GetPreferences().viBarEnabled;
                grpStatus.IsVisible = Globals.GetPreferences().viBarEnabled;
                grpTime.IsVisible = Globals.GetPreferences().viScheduleEnabled;
                grpReports.IsVisible = Globals.GetPreferences().viBarEnabled;
            }
            else
            {
                grpJobs.IsVisible = true;
                grpManifest.IsVisible = false;
                grpStatus.IsVisible = false;
                grpTime.IsVisible = false;
                grpReports.IsVisible = false;
            }
        }

        private async void BtnReports_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ReportsList());
        }

        private async void BtnFieldManifest_Clicked(object sender, EventArgs e)
        {
            // Opens the same CreateManifest page as btnCreateManifest, passing true instead of
            // false.
            await Navigation.PushAsync(new CreateManifest(true));
        }

        private async void BtnTimeAndMaterial_Clicked(object sender, EventArgs e)
        {
            // Init is awaited before the push so the page is loaded before it is shown.
            var page = new TimeClockAndMaterial();
            await page.Init();
            await Navigation.PushAsync(page);
        }

        private async void BtnSchedule_Clicked(object sender, EventArgs e)
        {
            var page = new Pages.ScheduleAndReview();
            await page.Init();
            await Navigation.PushAsync(page);
        }

        private async void BtnCheckStatus_Clicked(object sender, EventArgs e)
        {
            var page = new CheckStatus(null, true);
            page.Title = "Check Status";
            await Navigation.PushAsync(page);
        }

        private async void BtnCreateManifest_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new CreateManifest(false));
        }

        //On Opening an App Check as to whether or not we have a current job, and change the button Accordingly
        private async void CheckForCurrentJob()
        {
            // Disabled first so the button stays off while the lookup is pending and whenever no
            // current job exists.
            btnJobInProcess.IsEnabled = false;
            var job = await Globals.getCurrentJob();

            if (job == null) { return; }

            btnJobInProcess.IsEnabled = true;
        }
        
        //Button Click code
        private async void BtnJobInProcess_Clicked(object sender, EventArgs e)
        {
            // The loading dialog covers the time spent retrieving the current job and pushing its
            // page.
            Popup.ShowLoading();
            var j = await Globals.getCurrentJob();
            await Navigation.PushAsync(new JobTabPage(j));
            Popup.HideLoading();
        }
        
        /// <summary>
        /// Callback handed to TreeSelect: the selected item arrives as an object, is cast to a job
        /// id string, passed through the Trim(true) extension, and deserialised from jobs/{id}. The
        /// job then becomes the current job and its page is opened. Any exception goes to
        /// HandleErrorAsync, and the finally block hides the loading dialog even when
        /// deserialisation throws.
        /// </summary>
        private async Task SetCurrentJob(object jobToOpen)
        {
            var jobId = (string)jobToOpen;
            jobId = jobId.Trim(true);
			try
			{
				Popup.ShowLoading("Loading");

				var jb = await Storage.DeSerializeFile<Objects.Job>($"jobs/{jobId}");
                Globals.setCurrentJob(jb);

                Popup.HideLoading();
                await Navigation.PushAsync(new JobTabPage(jb));
            }
            catch (Exception ex)
            {
                ex.HandleErrorAsync();
            }
			finally
			{
				Popup.HideLoading();
			}
		}

        private async void BtnSavedJobs_Clicked(object sender, EventArgs e)
        {
            // The saved-jobs picker is driven by SavedJobListController and reports the chosen job
            // through SetCurrentJob.
            var page = new TreeSelect(SetCurrentJob, false, typeof(FilteredListControllers.SavedJobListController));

            await Navigation.PushAsync(page);
        }

        private async void BtnUpdateStatus_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new UpdateStatus());
        }

        //DOWNLOADS - FEATURES - SERVER CONNECTIONS STARTERS
        public static bool hasDoneInit;
        /// <summary>
        /// Guards against a second Init running while one is in progress; OnAppearing and
        /// AfterSettings both check it.
        /// </summary>
        private bool _isIniting;
        private bool _isGettingSettings;
        /// <summary>
        /// Time of the last initialisation or data update, used by CheckUpdate's five-minute
        /// throttle.
        /// </summary>
        private DateTime _lastUpdate;
        /// <summary>
        /// Starts at DateTime's default value, so the first CheckForAppUpdate call always passes
        /// the one-day throttle.
        /// </summary>
        private DateTime _lastAppUpdateCheck;
        private bool _checkingSettings;
        private async Task Init()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Checked inside the main-thread callback, so a second queued Init returns without
                // doing anything.
                if (_isIniting) { return; }
                try
                {
                    _isIniting = true;
                    // Stops when there is no connection (CheckConnection may already have opened
                    // Settings) or initialisation has already happened. The flag is cleared so a
                    // later call can try again.
                    if (!await CheckConnection() || hasDoneInit)
                    {
                        _isIniting = false;
                        return;
                    }

                    // Set before Globals.init runs, so later appearances take the
                    // already-initialised path; only AfterSettings with new settings clears it.
                    hasDoneInit = true;
                    imgLoading.IsVisible = true;

                    Popup.ShowLoading();
                    await Globals.init();
					_lastUpdate = DateTime.Now;
                }
                catch (Exception ex)
                {
                    ex.HandleErrorAsync();
                }
                finally
                {
                    // The finally block also runs after the early return above, so the app update
                    // check follows every Init attempt.
                    imgLoading.IsVisible = false;
                    Popup.HideLoading();
                    _isIniting = false;
                    CheckForAppUpdate();
                }
            });
        }

        private async void BtnNewJob_Clicked(object sender, EventArgs e)
        {
            var j = new NewJob();
            await Navigation.PushAsync(new NewJob());
        }

        protected override void OnAppearing()
        {
            InvalidateMeasure();
            base.OnAppearing();
            CheckForCurrentJob();
            UpdateVisible();

            // After initialisation, the connection is rechecked with CheckUpdate as the success
            // callback; before it, Init is started unless one is already running.
            if(hasDoneInit)
            {
                CheckConnection(CheckUpdate);
				CheckForAppUpdate();
            }
            else if(!_isIniting)
            {
                Init();
            }
        }

        private async Task CheckForAppUpdate()
        {
            // _appUpdateFrequency is measured in days: a check 20 hours after the last one gives
            // 0.83, which is below 1, so it returns.
            if ((DateTime.Now - _lastAppUpdateCheck).TotalDays < _appUpdateFrequency)
            {
                return;
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                Popup.ShowLoading("Checking for update");
                await Task.Delay(10);
                var hasUpdate = DependencyService.Get<IApp>().CompareVersions();

                if (hasUpdate)
                {
                    Popup.HideLoading();
                    await Task.Delay(10);
                    var result = await Popup.ShowMessage("Update Available", "This update fixes bugs or adds features. We highly recommend downloading it as soon as possible.", "Download", "Skip");

                    if (result)
                    {
                        // Only Android and iOS open a store page; other platforms skip the
                        // download step.
                        switch (Device.RuntimePlatform)
                        {
                            case Device.Android:
                                Device.OpenUri(new Uri("https://play.google.com/store/apps/details?id=YOUR_PACKAGE_ID&hl=en"));
                                break;
                            case Device.iOS:
                                Device.OpenUri(new Uri("https://itunes.apple.com/us/app/branotor/idYOUR_APP_ID"));
                                break;
                        }
                    }
                }

                Popup.HideLoading();
                // Stamped after the prompt whichever button is chosen, so Skip also suppresses the
                // prompt for a day.
                _lastAppUpdateCheck = DateTime.Now;
            });
        }

        //SETTINGS RESULT CALLBACK ACTION
        private async void AfterSettings(bool isNew)
        {
            // Called by the Settings page with whether the settings are new. If Init isn't
            // running, new settings reset hasDoneInit and force StartUpLoader to update, so Init
            // repeats the full initialisation; otherwise Init just rechecks the connection. If
            // Init is running and settings are unchanged, only the connection is rechecked.
            _isGettingSettings = false;

            if (!_isIniting)
            {
                if (isNew)
                {
                    hasDoneInit = false;
                    StartUpLoader.forceUpdate = true; 
                }

                await Task.Delay(10);
                Init();
            }
            else if (!isNew)
            {
                CheckConnection();
            }
        }

        private void AfterPermissions()
        {
            // Refreshes visibility from the preferences, then hides server-dependent controls
            // again when offline.
            UpdateVisible();

			if (!Server.hasConnection)
			{
				lblConnectionStatus.IsVisible = true;
				btnSchedule.IsVisible = false;
				grpManifest.IsVisible = false; grpStatus.IsVisible = false; grpReports.IsVisible = false;
			}
        }

		private bool _isInitialRun = true;
        /// <summary>
        /// Measured in minutes by CheckUpdate, while _appUpdateFrequency below is in days.
        /// </summary>
        private float _updateFrequency = 5f;
        private float _appUpdateFrequency = 1f;
		private async void CheckUpdate()
		{
			// Runs only after initialisation, while connected, and at least five minutes after
			// _lastUpdate; a call three minutes later returns. The timestamp is stamped before the
			// awaits, so calls made during the update are skipped too.
			if (!hasDoneInit || (DateTime.Now - _lastUpdate).TotalMinutes < _updateFrequency || !Server.hasConnection) { return; }
			
			_lastUpdate = DateTime.Now;
			await Server.updatePresets();
			await Server.updateLocalDatabaseThread();
		}

		private async Task<bool> TestConnection()
        {
            // An already open server connection counts as success without starting a new session.
            if (Server.OpenConnections.Count > 0)
            {
                return true;
            }

            bool connectionResult = false;

            // Cancelling the progress dialog runs CanceledConnection, which opens Settings.
            var prog = UserDialogs.Instance.Progress("Attempting Connection", CanceledConnection);
            try
            {
                using (var s = new Session())
                {
                    s.Connect(5f);
                    // Polls for up to 5000 ms in 100 steps of 50 ms; the percentage is elapsed /
                    // timeout * 100, so 2500 ms shows 50.
                    float timeOut = 5000f;
                    float elapsed = 0;

                    var tick = timeOut / 100;
                    while (!s.isOpen && elapsed < timeOut)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            prog.PercentComplete = (int)(elapsed / timeOut * 100);
                        });
                        await Task.Delay((int)tick);
                        elapsed += tick;
                    }

                    // A dialog that is no longer showing means the user cancelled, so the result
                    // is false even if the session opened.
                    if (!prog.IsShowing)
                    {
                        return false;
                    }

                    connectionResult = s.isOpen;

                    if (s.isOpen)
                    {
                        // The login check runs only on an open session, before the using block
                        // disposes it.
                        await s.CheckLogin();
                    }
                }
            }
            finally
            {
                // Hides the progress dialog on every path, including the cancelled return.
                prog.Hide();
            }

            return connectionResult;
        }

        private async void CanceledConnection()
        {
            await Navigation.PushAsync(new Settings(AfterSettings));
        }
        
		private async Task<bool> CheckConnection(Action afterConnectionFound = null)
		{
			//Check if it is our very first run or if something in the setup process was not completed
			if (!Storage.Get("ValidSetup", false))
			{
				Server.hasConnection = false;
				//It's the very first run - send us to the setup page
				await Navigation.PushAsync(new Settings(AfterSettings));
				return false;
			}
			
			bool hasConnection = await TestConnection();
			UserDialogs.Instance.HideLoading();

            if (!hasConnection)
            {
                // A visible status label means the offline state is already shown, so the prompt
                // is skipped and the page stays offline.
                bool showSettingScreen = !lblConnectionStatus.IsVisible;

                if (showSettingScreen)
                {
                    //If this is the current page, ask and send to settings
                    showSettingScreen = await Popup.ShowMessage("Server Unavailable", "Could not connect to the server.", "Settings", "Continue");
                }

                if (showSettingScreen)
                {
                    //Our selection was yes - send to the settings page
                    Server.hasConnection = false;
                    await Navigation.PushAsync(new Settings(AfterSettings));
                    return false;
                }

                // Continue chosen: the page switches to offline mode, hiding schedule, manifest,
                // status and reports.
                lblConnectionStatus.IsVisible = true;
                btnSchedule.IsVisible = false;
                grpManifest.IsVisible = false; grpStatus.IsVisible = false; grpReports.IsVisible = false;
                Server.hasConnection = false;

                return false;
            }

            lblConnectionStatus.IsVisible = false;
            Server.hasConnection = true;

			// Queued time is sent only once initialisation has happened.
			if(hasDoneInit)
			{
				//Send any time that we could not send earlier
				await Server.SendQueuedTime();	
			}

            // The callback runs only when a connection was found; OnAppearing passes CheckUpdate.
            if (afterConnectionFound != null)
            {
                afterConnectionFound();
            }

            return true;
        }

        //BUTTON PRESS CODE - STARTS HERE
        private async void BtnSettings_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Settings(AfterSettings));
        }
        
        private async void BtnAbout_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new About());
        }
    }
}
