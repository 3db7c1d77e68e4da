/*
 * Exercises the remaining app features end to end: the About page, the store update prompt, error
 * reporting and analytics tracking, the job items page, inventory server calls, and saved-job
 * sync. Most tests drive the app through ServerRun scripts. Others call app code directly through
 * InApp, which points the process at a device data folder, captures Driver output and resets
 * shared static state afterwards. Assertions read the printed screen text, the device's saved
 * files, or the server's State, which is read under its lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using BranoTor.Droid;
using BranoTor.Enums;
using BranoTor.Extensions;
using BranoTor.Objects;
using BranoTor.ServerStandIn;
using Microsoft.AppCenter.Analytics;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using Xunit;

namespace BranoTor.Tests
{
	public class RemainingJobsTests
	{
		// Runs app code in this process on the device's data folder (its preferences reach the server); returns what the screen printed.
		internal static string InApp(string dataHome, Action actions)
		{
			// Setting XDG_DATA_HOME is what points this process at the device's data folder; the
			// old value is kept so the finally block can restore it.
			var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			var output = new StringWriter();
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
			// Everything the Driver prints while the actions run goes to this writer, and its text
			// becomes the return value.
			Driver.Out = output;
			// Clearing the Globals singleton makes the app build it afresh instead of reusing
			// whatever an earlier run left behind.
			Globals.mInstance = null;
			// Registers AndroidSocket as the ISocket implementation with DependencyService, so the
			// app's server calls can resolve a socket.
			DependencyService.Register<ISocket, AndroidSocket>();
			try
			{
				actions();
			}
			finally
			{
				// Cleanup runs even when an assertion inside the actions throws. The next test
				// then starts with console output, no Globals instance, hasDoneInit false, no open
				// server connections and its own XDG_DATA_HOME.
				Driver.Reset();
				Driver.Out = Console.Out;
				Globals.mInstance = null;
				MainMenu.hasDoneInit = false;
				Server.OpenConnections.Clear();
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
			}
			return output.ToString();
		}

		/// <summary>
		/// Pairs each bin's description with the quantity at the same index of qtys, e.g. "Shelf A1
		/// 500, Truck 1 50"; qtys must be at least as long as bins.
		/// </summary>
		static string Bins(BinQtyList l) => string.Join(", ", l.bins.Select((b, i) => b.description + " " + l.qtys[i]));

		[Fact]
		public void AboutShowsTheVersionAndCopyright()
		{
			using var s = new ServerRun();
			s.SetUp("admin", "admin");

			var screen = s.Run("wait", "tap btnAbout", "show");

			Assert.Contains("Label lblVersion: Version: 1.1.0", screen);
			// The year comes from the clock at run time, so this assertion holds in any year.
			Assert.Contains("Label lblCopyright: Copyright © 2011-" + DateTime.Now.Year, screen);
		}

		[Fact]
		public void ANewerStoreVersionIsOfferedOnceADayAndDownloadOpensTheStore()
		{
			using var s = new ServerRun();
			s.SetUp("admin", "admin");
			// A latest version of 1.2, above the app's 1.1.0, makes the update prompt appear. It
			// is cleared in finally so other tests see no newer version.
			Environment.SetEnvironmentVariable("PLAYSTORE_LATEST_VERSION", "1.2");
			string screen;
			try
			{
				// Going to About and back, then waiting again, gives the app a second chance to
				// prompt; the assertion below requires exactly one alert.
				screen = s.Run("wait", "answer Download", "tap btnAbout", "back", "wait");
			}
			finally
			{
				Environment.SetEnvironmentVariable("PLAYSTORE_LATEST_VERSION", null);
			}

			// Splitting on the alert text and skipping the first piece leaves one piece per
			// occurrence, so Single means it appeared once.
			Assert.Single(screen.Split("[alert] Update Available").Skip(1));
			Assert.Contains("[uri] https://play.google.com/store/apps/details?id=YOUR_PACKAGE_ID&hl=en", screen);
		}

		[Fact]
		public void AFailingServerCallWithShowDebugOffersTheReportByMailAndEveryErrorIsTracked()
		{
			using var s = new ServerRun();
			// Only the port is stored, so the steps below must type the address and login before
			// saving.
			File.WriteAllText(s.Device.DataFile("preferences.xml"), $"<preferences><pref key=\"SERVER_PORT\" value=\"{s.Server.Port}\" /></preferences>");
			// This handler sends no reply, so the app's read fails with the closed-connection
			// error asserted below.
			s.Server.Handlers["ANDROID BUILD"] = c => { };

			var screen = s.Run("type txtServerIP 127.0.0.1", "type txtUsername admin", "type txtPassword admin", "toggle chkShowDebug on", "tap btnSave", "answer Send Report");

			Assert.Contains("[alert] Alert | Remote connection was unexpectedly closed. [Send Report] [Ignore]", screen);
			Assert.Contains("[email] To: support@mail.example | Subject: BranoTor Handled Exception | Message: Remote connection was unexpectedly closed. \n\n StackTrace:    at BranoTor.Session.ReceiveBytes()", screen);
			Assert.Contains("[alert] Failed to Connect | Server is unavailable", screen);

			Exception error = null;
			try
			{
				// Throwing is needed to give the exception a stack trace, because a constructed
				// but unthrown exception has a null StackTrace. The 300-character message is
				// longer than the tracked key allows.
				throw new InvalidOperationException(new string('m', 300));
			}
			catch (Exception e)
			{
				error = e;
			}
			using var quiet = new DeviceRun();
			// HandleErrorAsync runs in a separate device folder, and the test then reads the last
			// event sent to Analytics.
			InApp(quiet.DataHome, () => error.HandleErrorAsync().Wait());
			var tracked = Analytics.TrackedEvents.Last();
			// A 300-character message is tracked under its first 256 characters, and the
			// Stack_Trace property keeps only the last 64 characters of the trace.
			Assert.Equal(new string('m', 256), tracked.Key);
			Assert.Equal(error.StackTrace.Substring(error.StackTrace.Length - 64), tracked.Value["Stack_Trace"]);
		}

		[Fact]
		public void JobItemsListsTheJobsItemsAddsScansAdjustsAndDeletesThem()
		{
			using var s = new ServerRun();
			s.SetUp("tech", "tech");

			var screen = InApp(s.Device.DataHome, () =>
			{
				// Launching the activity and waiting lets start-up sync save jobs/1001 before it
				// is deserialized below.
				Driver.Run(() => Activity.Launch(typeof(MainActivity).Assembly));
				Driver.Wait();
				// The job is made current before its JobItems page is pushed onto the MainMenu
				// navigation stack.
				Driver.Run(async () =>
				{
					var job = await Storage.DeSerializeFile<Job>("jobs/1001");
					Globals.setCurrentJob(job);
					await MainMenu.Instance.Navigation.PushAsync(new JobItems(job));
				});
				// This first description is the single TAPE-FOIL line with quantity 2 that is
				// asserted below.
				Driver.Out.WriteLine(Driver.Describe());
				Driver.Tap("btnAddAcc");
				Driver.Tap("btnDescription");
				Driver.Pick("lstItems", "Hex bolt");
				Driver.Type("txtRequestedAmount", "3");
				Driver.Tap("btnSubmit");
				Driver.Tap("btnAddAcc");
				Driver.Tap("btnDescription");
				Driver.Pick("lstItems", "Hex bolt");
				// Adding with the Box of 50 unit and amount 1 gives a second BOLT-38 line of 1 ×
				// 50 = 50, which is the line picked below. The first add, with the default unit,
				// stays at 3.
				Driver.Tap("btnUnit");
				Driver.Pick("lstItems", "Box of 50");
				Driver.Type("txtRequestedAmount", "1");
				Driver.Tap("btnSubmit");
				Driver.Tap("btnAddAsset");
				Driver.Tap("btnAsset");
				Driver.Pick("lstItems", "Generator");
				Driver.Type("txtQty", "1");
				Driver.Tap("btnSubmit");
				// TAPE-FOIL is adjusted from 2 to 5 and the 50 line to 100, both in place.
				// Deleting the 100 line then leaves the three-item list printed next.
				Driver.Pick("lstItems", "TAPE-FOIL");
				Driver.Answer("Adjust Quantity");
				Driver.Answer("5");
				Driver.Pick("lstItems", "BOLT-38 | 50");
				Driver.Answer("Adjust Quantity");
				Driver.Answer("100");
				Driver.Pick("lstItems", "BOLT-38 | 100");
				Driver.Answer("Delete Item");
				Driver.Out.WriteLine(Driver.Describe());
				// Deleting the remaining BOLT-38 line and entering asset AST001 manually gives the
				// Scissor Lift line in the final list.
				Driver.Pick("lstItems", "BOLT-38");
				Driver.Answer("Delete Item");
				Driver.Tap("btnScanItem");
				Driver.Answer("Manual");
				Driver.Answer("AST001");
				Driver.Type("txtQty", "1");
				Driver.Tap("btnSubmit");
				// Entering the same code a second time still leaves a single Scissor Lift line in
				// the final description.
				Driver.Tap("btnScanItem");
				Driver.Answer("Manual");
				Driver.Answer("AST001");
				Driver.Out.WriteLine(Driver.Describe());
			});

			Assert.Contains("ListView lstItems: 1 items\n  1. TAPE-FOIL | 2 | Foil tape 2 in\n", screen);
			Assert.Contains("[actionsheet] Barcode Entry [Camera] [Manual] [Cancel]", screen);
			Assert.Contains("ListView lstItems: 3 items\n  1. TAPE-FOIL | 5 | Foil tape 2 in\n  2. BOLT-38 | 3 | Hex bolt 3/8 in\n  3. 2 | 1 | Generator\n", screen);
			Assert.Contains("ListView lstItems: 3 items\n  1. TAPE-FOIL | 5 | Foil tape 2 in\n  2. 2 | 1 | Generator\n  3. 1 | 1 | Scissor Lift 19 ft #1\nButton btnAddAcc: Add Accessory\nButton btnAddAsset: Add Asset\nButton btnScanItem: Scan Item\n", screen);
			// The saved job file shows the edits reached storage: the adjusted quantity 5, no bolt
			// lines, and asset ID 1.
			var saved = File.ReadAllText(s.Device.DataFile("jobs/1001"));
			Assert.Contains("partID=\"TAPE-FOIL\" quantity=\"5\"", saved);
			Assert.DoesNotContain("BOLT-38", saved);
			Assert.Contains("dbAssetID=\"1\"", saved);
		}

		[Fact]
		public void InventoryCallsLocateMoveAdjustAndLookUpFromTheServersStock()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");
			// The State is kept so stock can be checked under its lock after the calls.
			var state = s.Server.State;

			InApp(s.Device.DataHome, () =>
			{
				// Accessory 1 starts with 500 on Shelf A1 and 50 on Truck 1.
				Assert.Equal("Shelf A1 500, Truck 1 50", Bins(Server.getBinsForJobAcc(1).Result));
				// Moving 20 of accessory 1 takes Shelf A1 from 500 to 480 and Truck 1 from 50 to
				// 70. The OnHand(1, 6) check below shows that Truck 1 is bin 6.
				Assert.Equal("Shelf A1 480, Truck 1 70", Bins(Server.moveJobAccessory(1, 20, 4, 6).Result));
				Assert.Equal("Aisle B 30", Bins(Server.adjustJobAccessory(3, 30, 3).Result));
				Assert.Equal("Aisle A 1, Shipping Dock 1", Bins(Server.getBinsForAsset(1, 0).Result));
				Assert.Equal("Truck 1 1", Bins(Server.moveAsset(1, 6).Result));
				Assert.Equal("OK", Server.moveItems(new List<UpdateItem> { new UpdateItem { type = ItemType.Asset, dbID = 3 } }, 5).Result);
				// From here on, MOVE ITEMS answers with an error text, which moveItems reports as
				// ERROR; asset 3 stays in bin 5 from the previous move.
				s.Server.Handlers["MOVE ITEMS"] = c => c.SendMessage("Database locked");
				Assert.Equal("ERROR", Server.moveItems(new List<UpdateItem> { new UpdateItem { type = ItemType.Asset, dbID = 3 } }, 6).Result);
				var item = Assert.Single(Server.lookupUpdateItemsThread(new List<UpdateItem> { new UpdateItem { type = ItemType.Asset, dbID = 3 } }).Result);
				// The lookup returns the asset's description and its current bin, 5, set by the
				// successful move.
				Assert.Equal(("Generator 5 kW", 5), (item.description, item.binID));
				// An unallocated accessory line is returned with its codes and the requested
				// quantity 4 as a float.
				var line = Assert.Single(Server.lookupManifestItemsThread(new List<CreateManifestItem> { new CreateManifestItem { type = ItemType.AccessoryUnallocated, dbID = 2, quantity = 4 } }).Result);
				Assert.Equal(("GASKET-12", "Flange gasket 12 in", 4f), (line.shortDesc, line.longDesc, line.quantity));
			});

			lock (state)
			{
				Assert.Equal(70, state.OnHand(1, 6));
				// Asset 1 ended in bin 6 and asset 3 in bin 5, so the failed move to 6 left the
				// stock unchanged; asset 2 is excluded.
				Assert.Equal(new[] { 6, 5 }, state.AllItems().Where(i => i.type == ItemType.Asset && i.dbID != 2).Select(i => i.binID));
			}
		}

		[Fact]
		public void SavedJobsGoUpAndTheServersJobsComeDownWithTheLists()
		{
			using var s = new ServerRun();
			s.SetUp("tech", "tech");
			var state = s.Server.State;
			Directory.CreateDirectory(s.Device.DataFile("jobs"));
			// Each draft is untransmitted and uses its uid both as the file name and as the uid
			// element.
			string Draft(long uid) => $"<job transmitted=\"false\"><Name>Draft {uid}</Name><ID>P-200</ID><ProjectID>2</ProjectID><uid>{uid}</uid></job>";
			File.WriteAllText(s.Device.DataFile("jobs/2002"), Draft(2002));

			var screen = InApp(s.Device.DataHome, () =>
			{
				// The upload is stored on the server under the logged-in user, tech.
				Server.sendSavedJobs().Wait();
				Assert.Contains(state.Jobs.jobs, j => j.owner == "tech" && j.job.name == "Draft 2002");

				File.WriteAllText(s.Device.DataFile("jobs/3003"), Draft(3003));
				// The second draft is synced by uid list. syncLocalDatabase then refreshes
				// jobs/1001 and project_list.dat, which are checked after the run.
				Server.syncSavedJobs(new List<long> { 2002, 3003 }).Wait();
				Server.syncLocalDatabase().Wait();
				// With SYNC SAVED JOBS failing, the repeated sync must post exactly one Sync
				// Failed notification, asserted at the end.
				s.Server.Handlers["SYNC SAVED JOBS"] = c => c.SendMessage("Database locked");
				Server.syncSavedJobs(new List<long> { 2002, 3003 }).Wait();
			});

			Assert.Contains(state.Jobs.jobs, j => j.owner == "tech" && j.job.name == "Draft 3003");
			Assert.Contains("<Name>Clinic supply ducts</Name>", File.ReadAllText(s.Device.DataFile("jobs/1001")));
			Assert.True(File.Exists(s.Device.DataFile("project_list.dat")));
			Assert.Single(screen.Split("[notification] Sync Failed | Failed to sync jobs with server").Skip(1));
		}
	}
}
