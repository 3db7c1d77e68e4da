/*
 * Checks login, start-up sync and server-driven settings actions. Each test sets up a device
 * through ServerRun, runs scripted steps, then reads the printed screen, the device's saved files
 * and, through Log, the request lines the server records per user. Handlers are swapped to make
 * one request fail, and putting back the kept handler lets the next run succeed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTor.ServerStandIn;
using Xunit;

namespace BranoTor.Tests
{
	public class ServerJobsTests
	{
		// A new device that knows only the server's port (not editable in the app).
		static void PortOnly(ServerRun s)
		{
			File.WriteAllText(s.Device.DataFile("preferences.xml"), $"<preferences><pref key=\"SERVER_PORT\" value=\"{s.Server.Port}\" /></preferences>");
		}

		/// <summary>
		/// Replaces the server's Log with a collector that adds lines under a lock on the list;
		/// only requests made after this call are captured.
		/// </summary>
		static List<string> Log(ServerRun s)
		{
			var log = new List<string>();
			s.Server.Log = line => { lock (log) log.Add(line); };
			return log;
		}

		[Fact]
		public void SettingsLoginFetchesPermissionsAndTheMenuShowsTheUsersGroups()
		{
			using var s = new ServerRun();
			PortOnly(s);

			var screen = s.Run("type txtServerIP 127.0.0.1", "type txtUsername tech", "type txtPassword tech", "tap btnSave", "answer Ok", "wait", "show");

			Assert.Contains("[alert] Success | Connection established to the server. [Ok]", screen);
			Assert.Contains("<pref key=\"ValidSetup\" value=\"True\" />", File.ReadAllText(s.Device.DataFile("preferences.xml")));
			Assert.Contains("ViBar=\"false\"", File.ReadAllText(s.Device.DataFile("permissions.dat")));
			var menu = screen.Substring(screen.LastIndexOf("Page: MainMenu", StringComparison.Ordinal));
			Assert.Contains("btnNewJob", menu);
			Assert.Contains("btnTimeAndMaterial", menu);
			// The tech user's menu lacks the manifest, status and reports groups.
			Assert.DoesNotContain("grpManifest", menu);
			Assert.DoesNotContain("grpStatus", menu);
			Assert.DoesNotContain("grpReports", menu);
		}

		[Fact]
		public void LoginErrorsShowUnknownUserWrongPasswordAndNoServer()
		{
			using var s = new ServerRun();
			PortOnly(s);

			// Three attempts in turn: an unknown user, a wrong password, and an address where no
			// server listens.
			var screen = s.Run("type txtServerIP 127.0.0.1", "type txtUsername nobody", "type txtPassword admin", "tap btnSave", "answer Change Login",
				"type txtUsername admin", "type txtPassword wrong", "tap btnSave", "answer Change Login",
				"type txtServerIP 127.0.0.2", "type txtPassword admin", "tap btnSave", "answer Retry");

			Assert.Contains("[alert] Login Failed | Username does not exist. [Change Login] [Menu]", screen);
			Assert.Contains("[alert] Login Failed | Password is incorrect. [Change Login] [Menu]", screen);
			Assert.Contains("[alert] Failed to Connect | Server is unavailable [Retry] [Menu]", screen);
			// After the failed attempts the setup is stored as not valid.
			Assert.Contains("<pref key=\"ValidSetup\" value=\"False\" />", File.ReadAllText(s.Device.DataFile("preferences.xml")));
		}

		[Fact]
		public void UnreachableServerOffersSettingsAndContinueGoesOffline()
		{
			using var s = new ServerRun();
			s.SetUp("admin", "admin");
			// The server is stopped after setup, so the start-up connection fails.
			s.Server.Stop();

			var screen = s.Run("wait", "answer Continue", "show");

			Assert.Contains("[alert] Server Unavailable | Could not connect to the server. [Settings] [Continue]", screen);
			var menu = screen.Substring(screen.LastIndexOf("Page: MainMenu", StringComparison.Ordinal));
			Assert.Contains("Label lblConnectionStatus: Offline", menu);
			Assert.DoesNotContain("grpManifest", menu);
			Assert.DoesNotContain("btnSchedule", menu);
			Assert.Contains("btnNewJob", menu);
		}

		[Fact]
		public void StartUpSyncFetchesEveryListAndSavedJobsThenOnlyStaleLists()
		{
			using var s = new ServerRun();
			s.SetUp("tech", "tech");
			// The first start fetches every list and the saved job checked below.
			s.Run("wait");
			foreach (var file in new[] { "presets.dat", "personnel_list.dat", "project_list.dat", "job_accs.dat", "acc_units.dat", "task_list.dat", "locations2.dat", "assets.dat", "users.dat", "status_list.dat", "jobs/1001" })
				Assert.True(File.Exists(s.Device.DataFile(file)), file);

			var state = s.Server.State;
			lock (state)
			{
				state.Projects.projects[0].name = "Riverside Clinic East";
				// Renaming a project and marking the project version changed makes only that list
				// stale for the next sync.
				state.Changed(Versioned.Projects, "projects.xml", state.Projects);
			}
			// Logging starts here, so it captures only the second start.
			var log = Log(s);
			s.Run("wait");

			Assert.Contains("tech: SYNC VERSIONS", log);
			Assert.Contains("tech: PROJECT LIST", log);
			// During the second start, no list request may appear other than the project,
			// permissions, settings and status lists.
			Assert.DoesNotContain(log, l => l.EndsWith(" LIST") && !l.EndsWith("PROJECT LIST") && !l.EndsWith("PERMISSIONS LIST") && !l.EndsWith("SETTINGS LIST") && !l.EndsWith("STATUS LIST"));
			Assert.Contains("Riverside Clinic East", File.ReadAllText(s.Device.DataFile("project_list.dat")));
		}

		[Fact]
		public void SavedJobsThatFailToDownloadAreFetchedAtTheNextStart()
		{
			using var s = new ServerRun();
			s.SetUp("tech", "tech");
			var savedJobs = s.Server.Handlers["RETRIEVING SAVED JOBS"];
			// The working handler is kept so it can be restored after this failing run.
			s.Server.Handlers["RETRIEVING SAVED JOBS"] = c => c.SendMessage("Database locked");
			s.Run("wait");

			Assert.False(File.Exists(s.Device.DataFile("jobs/1001")));
			// The flag is not set to True, so the next start retries the download.
			Assert.DoesNotContain("<pref key=\"SyncedSavedJobs\" value=\"True\" />", File.ReadAllText(s.Device.DataFile("preferences.xml")));
			s.Server.Handlers["RETRIEVING SAVED JOBS"] = savedJobs;
			s.Run("wait");

			Assert.Contains("<Name>Clinic supply ducts</Name>", File.ReadAllText(s.Device.DataFile("jobs/1001")));
		}

		[Fact]
		public void SettingsForceUpdateRedownloadsClearsTimeAndMaterialAndConfirmsSkipVerification()
		{
			using var s = new ServerRun();
			s.SetUp("admin", "admin");
			var log = Log(s);

			var screen = s.Run("wait", "tap btnSettings", "toggle chkFittingVerification on", "answer Yes", "tap btnForceUpdate", "wait",
				"tap btnSettings", "tap btnClearTMCache", "answer Ok");

			// One PROJECT LIST request comes from start-up and the other from Force Update.
			Assert.Equal(2, log.Count(l => l == "admin: PROJECT LIST"));
			Assert.Contains("[alert] Notice | Turning this off will require the shop to fix any calculation errors", screen);
			Assert.Contains("<pref key=\"SKIPFITTINGVERIFICATION\" value=\"True\" />", File.ReadAllText(s.Device.DataFile("preferences.xml")));
			Assert.Contains("[alert] Operation Successful | All pending Time & Material has been cleared. [Ok]", screen);
			Assert.DoesNotContain("<TimeMaterialPackage", File.ReadAllText(s.Device.DataFile("timematerialpkgs.dat")));
		}

		[Fact]
		public void VoiceTranslationsDownloadIntoTheFileAndTheMap()
		{
			using var s = new ServerRun();
			s.SetUp("admin", "admin");
			var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			// Sets the data folder and resets Globals by hand, as InApp does but without the
			// Driver, and restores both in finally.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", s.Device.DataHome);
			Globals.mInstance = null;
			try
			{
				Xamarin.Forms.DependencyService.Register<ISocket, Droid.AndroidSocket>();
				Server.refreshVoiceTranslations().Wait();

				Assert.Contains("spoken=\"TWENTY FOUR\"", File.ReadAllText(s.Device.DataFile("voice.dat")));
				// Translations are a nested map: section [Liner], spoken ONE INCH, written 1 in.
				Assert.Equal("1 in", Globals.getVoiceTranslations().Result["[Liner]"]["ONE INCH"]);
			}
			finally
			{
				Globals.mInstance = null;
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
			}
		}
	}
}
