/*
 * Two headless tests of app start-up, each driven through DeviceRun. The first writes a
 * preferences file into an empty data folder, runs a script and reads the transcript: the loading
 * page, then the main menu, then a Settings page showing the stored user name and a server address
 * typed in during the run. The second hooks the global barcode-scan event, launches the main
 * activity and dispatches key presses, so only an Enter press while reader events are not ignored
 * is handled and raises a scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Views;
using BranoTor.Droid;
using BranoTor.Utilities.EventParameters;
using Xamarin.Forms.Headless;
using Xunit;

namespace BranoTor.Tests
{
	public class StartTests
	{
		[Fact]
		public void FirstRunShowsTheMenuThenSettingsWithTheStoredPreferences()
		{
			using var device = new DeviceRun();
			// No ServerRun creates the folder here, so it is made by hand and the preferences
			// written before Run, when the app loads them.
			Directory.CreateDirectory(device.DataHome);
			File.WriteAllText(device.DataFile("preferences.xml"), "<preferences><pref key=\"USERNAME\" value=\"tech1\" /></preferences>");

			var screen = device.Run("show", "type txtServerIP 127.0.0.9", "show");

			Assert.Contains("[page] LoadingPage", screen);
			Assert.Contains("[page] MainMenu: BranoTor", screen);
			// Cutting from the last Settings page keeps the assertions on the render after typing,
			// not an earlier one.
			var settings = screen.Substring(screen.LastIndexOf("Page: Settings", StringComparison.Ordinal));
			Assert.Contains("Entry txtUsername: \"tech1\"", settings);
			Assert.Contains("Entry txtServerIP: \"127.0.0.9\"", settings);
		}

		[Fact]
		public void EnterKeyRaisesTheScanEventUnlessTheReaderIsIgnored()
		{
			using var device = new DeviceRun();
			var raised = new List<ScannedItemEventParameters>();
			EventHandler<ScannedItemEventParameters> record = (sender, e) => raised.Add(e);
			Globals.BarcodeScanEvent += record;
			try
			{
				RemainingJobsTests.InApp(device.DataHome, () =>
				{
					Activity activity = null;
					Driver.Run(() => activity = Activity.Launch(typeof(MainActivity).Assembly));
					// Enter is consumed (true) and raises the scan; the letter A is not consumed.
					Assert.True(activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
					Assert.False(activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.A)));
					// With reader events ignored, Enter is no longer consumed, and the Single
					// check below proves no second scan was raised.
					Globals.ignoringReaderEvents = true;
					Assert.False(activity.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.Enter)));
				});
			}
			finally
			{
				// Globals are static, so the flag and handler are reset in finally to keep them
				// from leaking into other tests even when an assert fails.
				Globals.ignoringReaderEvents = false;
				Globals.BarcodeScanEvent -= record;
			}
			var scan = Assert.Single(raised);
			Assert.Equal("KeyEvent", scan.Source);
			// A scan raised by a key press carries the KeyEvent source and no barcode.
			Assert.Null(scan.Barcode);
		}
	}
}
