/*
 * A settings page where the user edits the server address, username, password and several toggles,
 * saves them to preferences, and then tests a connection and login. The stored "ValidSetup" flag
 * records the result. It is set after a successful login and cleared after a login failure, or
 * after a failed connection to a changed server. It also controls whether the force-update and
 * clear-cache buttons appear. Credentials can be typed or scanned, either as one code holding
 * three backtick-separated fields or as three codes scanned in turn. Saving or forcing an update
 * pops the page and may invoke the constructor's callback with a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using BranoTor.Extensions;
using BranoTor.Helpers;
using BranoTor.Request;
using BranoTor.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace BranoTor
{
    public partial class Settings : ContentPage
    {
        private ZXingScannerPage _scanPage;
        /// <summary>
        /// May be null. Force update passes true; save passes whether the server or user changed
        /// while the setup is valid.
        /// </summary>
        private Action<bool> CallAfterSettings;
        /// <summary>
        /// _hasNewServer is recomputed on each save. _isScanning is true while the scanner page is
        /// shown, and it stops save from invoking the callback.
        /// </summary>
        private bool _hasNewServer, _isScanning;
        private int _scrollHitCount;
        /// <summary>
        /// Captured once in the constructor and never updated, so every save compares against the
        /// address the page opened with.
        /// </summary>
        private string _previousServer;

        public Settings(Action<bool> afterSettings = null)
        {
            InitializeComponent();
            txtServerIP.Text = _previousServer = Globals.GetPreferences().serverAddress;
            txtUsername.Text = Globals.GetPreferences().userName;
            txtPassword.Text = Globals.GetPreferences().password;

            chkShowDebug.IsToggled = Storage.Get<bool>("ShowDebug", false);
            chkUseFittingWizard.IsToggled = Globals.GetPreferences().useFittingWizardEntry;
            chkFittingVerification.IsToggled = Globals.GetPreferences().skipFittingVerification;
            chkUseProjectNameAsID.IsToggled = Globals.GetPreferences().UseProjectNameAsID;

            // These actions only appear once an earlier save has marked the setup valid.
            btnForceUpdate.IsVisible = lblForceUpdate.IsVisible = Storage.Get<bool>("ValidSetup", false);
            btnClearTMCache.IsVisible = lblClearTMCache.IsVisible = Storage.Get<bool>("ValidSetup", false);

            btnBarcodeEntry.Clicked += BtnBarcodeEntry_Clicked;
            btnSave.Clicked += BtnSave_Clicked;
            btnForceUpdate.Clicked += BtnForceUpdate_Clicked;
            btnClearTMCache.Clicked += BtnClearTMCache_Clicked;
            chkFittingVerification.Toggled += ChkFittingVerification_Toggled;
            // Editing any credential hides force update, because the stored valid setup no longer
            // matches the fields.
            txtServerIP.TextChanged += SetupChanged;
            txtUsername.TextChanged += SetupChanged;
            txtPassword.TextChanged += SetupChanged;

            scrlView.Scrolled += ScrlView_Scrolled;

            CallAfterSettings = afterSettings;
        }

        private async void BtnClearTMCache_Clicked(object sender, EventArgs e)
        {
            // Pending Time & Material is cleared by saving an empty package list over it.
            await Cache.SaveTimeAndMaterialPackages(new List<Objects.TimeMaterialPackage>());
            await Popup.ShowMessage("Operation Successful", "All pending Time & Material has been cleared.", "Ok");
        }

        private async void ChkFittingVerification_Toggled(object sender, ToggledEventArgs e)
        {
            // Setting IsToggled in code below fires Toggled again. This guard makes that nested
            // call a no-op once the toggle matches the stored preference.
            if (chkFittingVerification.IsToggled != Globals.GetPreferences().skipFittingVerification)
            {
                // Only switching on asks for confirmation. Answering No sets the toggle back to
                // false, and that value is then stored.
                if (e.Value == true)
                {
                    chkFittingVerification.IsToggled = await Popup.ShowMessage("Notice", "Turning this off will require the shop to fix any calculation errors, but will increase job transmission speed. Are your sure you want to do this?", "Yes", "No");
                }
                Globals.GetPreferences().skipFittingVerification = chkFittingVerification.IsToggled;
            }
        }

        private void ScrlView_Scrolled(object sender, ScrolledEventArgs e)
        {
            _scrollHitCount++;
            // The counter cycles 0, 1, 2, 0, resetting on every third scroll event.
            if (_scrollHitCount > 2) _scrollHitCount = 0;
        }

        private void SetupChanged(object sender, TextChangedEventArgs e)
        {
            btnForceUpdate.IsVisible = false;
            lblForceUpdate.IsVisible = false;
        }

        private async void BtnForceUpdate_Clicked(object sender, EventArgs e)
        {
            // The page is popped first. The callback then runs with true only if the setup is
            // still marked valid.
            await Navigation.PopAsync();
            if (Storage.Get<bool>("ValidSetup", false) && CallAfterSettings != null)
                CallAfterSettings.Invoke(true);
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            // Both buttons stay disabled during the async connection test and are re-enabled only
            // if the user stays on the page.
            btnSave.IsEnabled = false;
            btnBarcodeEntry.IsEnabled = false;

            bool goToMainMenu = true;
            // Compares the untrimmed field text, while userChanged compares the Trim(true) result.
            _hasNewServer = !_previousServer.Equals(txtServerIP.Text);
            // Read before the preference is overwritten below, so it reflects the previously saved
            // user.
            bool userChanged = Globals.GetPreferences().userName != txtUsername.Text.Trim(true);

            Globals.GetPreferences().serverAddress = txtServerIP.Text.Trim(true);
            Globals.GetPreferences().userName = txtUsername.Text.Trim(true);
            Globals.GetPreferences().password = txtPassword.Text.Trim(true);

            Globals.GetPreferences().useFittingWizardEntry = chkUseFittingWizard.IsToggled;
            Globals.GetPreferences().skipFittingVerification = chkFittingVerification.IsToggled;
            Globals.GetPreferences().UseProjectNameAsID = chkUseProjectNameAsID.IsToggled;
            // Preferences are saved before the connection test, so values persist even when the
            // connection or login fails.
            Globals.GetPreferences().Save();

            Storage.Set<bool>("ShowDebug", chkShowDebug.IsToggled);
            var connectionResult = false;
            int loginResult = 0;
            try
            {
                UserDialogs.Instance.ShowLoading("Attempting Connection");
                using (var s = new Session())
                {
                    // Any exception from connecting or checking the login falls into the catch and
                    // counts as a failed connection.
                    await s.Connect(5f);
                    connectionResult = s.isOpen;
                    if (s.isOpen)
                        loginResult = await s.CheckLogin();
                }
            }
            catch
            {
                connectionResult = false;
            }
            // Only a positive login code counts as success. Zero, -3 or no connection is reported
            // as an unavailable server, -1 as an unknown username, and any other code as a wrong
            // password.
            if (connectionResult && loginResult > 0)
            {
                Storage.Set<bool>("ValidSetup", true);
                // The task is deliberately not awaited; SetOptions swallows its own errors.
                _ = SetOptions();
                UserDialogs.Instance.HideLoading();
                await DisplayAlert("Success", "Connection established to the server.", "Ok");
                // The preference was just assigned from this toggle, so this runs only if the
                // stored value changed after the save.
                if (chkUseFittingWizard.IsToggled && Globals.GetPreferences().useFittingWizardEntry != chkUseFittingWizard.IsToggled)
                {
                    chkUseFittingWizard.IsToggled = false;
                    await DisplayAlert("Server Mismatch", "Your server requires an update to enable the fitting entry wizard.", "Ok");
                }
            }
            else
            {
                if (!connectionResult || loginResult == -3 || loginResult == 0)
                {
                    UserDialogs.Instance.HideLoading();
                    // A failed connection to the unchanged server keeps the earlier valid flag.
                    if (_hasNewServer)
                        Storage.Set<bool>("ValidSetup", false);
                    // DisplayAlert returns true for "Retry", which keeps the user on the page.
                    var retry = await DisplayAlert("Failed to Connect", "Server is unavailable", "Retry", "Menu");
                    goToMainMenu = !retry;
                }
                else
                {
                    UserDialogs.Instance.HideLoading();
                    Storage.Set<bool>("ValidSetup", false);
                    var retry = await DisplayAlert("Login Failed", loginResult == -1 ? "Username does not exist." : "Password is incorrect.", "Change Login", "Menu");
                    goToMainMenu = !retry;
                }
            }

            if (goToMainMenu)
            {
                if (!_isScanning && CallAfterSettings != null)
                    CallAfterSettings.Invoke(_hasNewServer | userChanged && Storage.Get<bool>("ValidSetup", false));
                await Navigation.PopAsync();
            }
            else
            {
                btnSave.IsEnabled = true;
                btnBarcodeEntry.IsEnabled = true;
            }
        }

        /// <summary>
        /// Fetches the permission list and ignores any failure.
        /// </summary>
        private async Task SetOptions()
        {
            try
            {
                await Server.getPermissionListThread();
            }
            catch {}
        }
        protected override void OnDisappearing() { base.OnDisappearing(); }

        private async void BtnBarcodeEntry_Clicked(object sender, EventArgs e)
        {
            // Emptying the fields lets ProcessSingleInput fill them in order. It also fires
            // SetupChanged, which hides force update.
            txtServerIP.Text = "";
            txtUsername.Text = "";
            txtPassword.Text = "";

            _isScanning = true;
            _scanPage = ValnebexHelpers.DefaultScannerPage();
            _scanPage.OnScanResult += ScanPage_OnScanResult;
            _scanPage.Disappearing += ScanPage_Disappearing;
            _scanPage.Title = "Scan IP";
            await Navigation.PushAsync(_scanPage);
            // Scanning is paused until the user dismisses the focus hint.
            _scanPage.IsScanning = false;
            await Popup.ShowMessage("Start Scan", "If needed, tap on the screen to adjust focus", "Start");
            _scanPage.IsScanning = true;
        }
        /// <summary>
        /// Runs whenever the scanner leaves, including after PopScanPage, so a later save can
        /// invoke the callback again.
        /// </summary>
        private void ScanPage_Disappearing(object sender, EventArgs e) { _isScanning = false; }

        private void ScanPage_OnScanResult(Result result)
        {
            // Scan results are handled on the main thread because the handler updates entries and
            // navigation.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (_scanPage.IsScanning && result != null && result.Text != null)
                {
                    var resultText = result.Text.Trim(true);
                    // Exactly two backticks give three fields, for example "host`user`pass" splits
                    // into server, username and password.
                    if (resultText.ToCharArray().Where(x => x.Equals('`')).Count() == 2)
                    {
                        string[] sa = resultText.Split('`');
                        try
                        {
                            txtServerIP.Text = sa[0];
                            txtUsername.Text = sa[1];
                            txtPassword.Text = sa[2];
                            await PopScanPage();
                        }
                        catch (Exception ex) { ValnebexErrorHandling.HandleError(ex, false); }
                    }
                    else
                    {
                        await ProcessSingleInput(resultText);
                    }
                }
            });
        }

        private async Task ProcessSingleInput(string resultText)
        {
            // Fills the first empty field and retitles the scanner to prompt for the next code.
            if (txtServerIP.Text.Length < 1)
            {
                txtServerIP.Text = resultText;
                _scanPage.Title = "Scan Username";
                return;
            }
            else if (txtUsername.Text.Length < 1 && txtServerIP.Text != resultText)
            {
                txtUsername.Text = resultText;
                _scanPage.Title = "Scan Password";
                return;
            }
            else if (txtPassword.Text.Length < 1 && txtServerIP.Text != resultText && txtUsername.Text != resultText)
            {
                txtPassword.Text = resultText;
            }
            // The scanner closes only once all three fields hold text.
            if (txtServerIP.Text.Length > 0 && txtUsername.Text.Length > 0 && txtPassword.Text.Length > 0)
                await PopScanPage();
        }

        private async Task PopScanPage()
        {
            // Scanning and the torch are stopped before popping so no further results or light
            // remain active.
            _scanPage.IsScanning = false;
            _scanPage.IsTorchOn = false;
            await Navigation.PopAsync();
        }
    }
}
