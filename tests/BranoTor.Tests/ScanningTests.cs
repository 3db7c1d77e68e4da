/*
 * Drives barcode-based flows through ServerRun scripts: a shop manifest built from camera scans,
 * then a field manifest started from its barcode; settings filled from scanned codes; the checks a
 * manifest makes before submit; codes known only to the server; and lookups when login is refused.
 * Scripts are built from helper step sequences for scanned and typed codes. Results are read from
 * the printed screen, device files and the server's State.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTor.Enums;
using BranoTor.Objects;
using Xunit;

namespace BranoTor.Tests
{
	// Issue 6: barcode scanning, shop and field manifests, notifications.
	public class ScanningTests
	{
		/// <summary>
		/// Reads one item from the server's stock under the State lock; Single throws if the type
		/// and ID match no item or several.
		/// </summary>
		internal static UpdateItem Item(ServerRun s, ItemType type, int id)
		{
			lock (s.Server.State)
				return s.Server.State.AllItems().Single(i => i.type == type && i.dbID == id);
		}

		/// <summary>
		/// Each code expands to three steps: the scan, acknowledging its Scanned alert, and a wait,
		/// so two codes give six steps.
		/// </summary>
		static string[] Scans(params string[] codes) => codes.SelectMany(c => new[] { "scan " + c, "answer Ok", "wait" }).ToArray();

		/// <summary>
		/// Enters a code by hand through the Add button's Manual Barcode choice, then waits for the
		/// lookup.
		/// </summary>
		static string[] Typed(string code) => new[] { "tap btnAdd", "answer Manual Barcode", "answer " + code, "wait" };

		[Fact]
		public void ScannedShopManifestThenAFieldManifestOfItsBarcodeMoveTheItems()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");

			// The shop manifest gets a bin, a project, an asset, a job and the same asset again,
			// which is reported as Duplicate. After submitting, the field manifest is started from
			// barcode MAN1 and bin BIN006.
			var screen = s.Run(new[] { "tap btnCreateManifest", "tap btnAdd", "answer Scan Barcode", "answer Start" }
				.Concat(Scans("BIN005", "PRJ100", "AST001", "JOB1", "AST001")).Concat(new[] { "back", "wait", "show", "tap btnSubmit", "answer Ok", "wait",
				"tap btnFieldManifest" }).Concat(Typed("MAN1")).Concat(Typed("BIN006")).Concat(new[] { "show", "tap btnSubmit", "answer Ok", "wait" }).ToArray());

			Assert.Contains("[alert] Start Scan | If needed, tap on the screen to adjust focus [Start]", screen);
			Assert.Contains("[alert] Scanned | Added: BIN005 [Ok]", screen);
			Assert.Contains("[alert] Scanned | Duplicate: AST001 [Ok]", screen);
			// IndexOf finds the shop manifest page by its title; the LastIndexOf below finds the
			// field manifest, the last CreateManifest page printed.
			var shop = screen.Substring(screen.IndexOf("Page: CreateManifest \"Manifest ([P-100]: Riverside Clinic)\"", StringComparison.Ordinal));
			Assert.Contains("Button btnLocation: Shipping Dock", shop);
			Assert.Contains("1. ASSET | 1 | Scissor Lift 19 ft #1", shop);
			Assert.Contains("2. SD | 4 | Straight Duct", shop);
			var field = screen.Substring(screen.LastIndexOf("Page: CreateManifest", StringComparison.Ordinal));
			Assert.Contains("Label lblManifestType: Sets status: \"At Job Site\"", field);
			Assert.Contains("Button btnLocation: Truck 1", field);
			Assert.Contains("SD | 4 | Straight Duct", field);
			Assert.Contains("[alert] Manifest Started | Manifest will be generated in the background. [Ok]", screen);
			// Split yields one more piece than there are matches, so Length - 1 counts one
			// notification per submitted manifest.
			Assert.Equal(2, screen.Split("[notification] Manifest Generated | Project: 1").Length - 1);
			// Both the scanned asset and fabricated item 1004 end At Job Site in bin 6 for project
			// 1, the result of the field manifest.
			foreach (var item in new[] { Item(s, ItemType.Asset, 1), Item(s, ItemType.Fabricated, 1004) })
				Assert.Equal(("At Job Site", 6, 1), (item.status, item.binID, item.projectID));
			// The shop manifest holds MAN1, the code the field manifest was started from, and the
			// field manifest gets MAN2.
			Assert.Equal(new[] { "MAN1", "MAN2" }, s.Server.State.Items.manifests.Select(m => m.barcode));
		}

		[Fact]
		public void SettingsScanFillsServerAndLoginFromOneCodeOrThreeInTurn()
		{
			using var s = new ServerRun();
			// Only the port is stored, so the settings page is filled entirely by scanning.
			File.WriteAllText(s.Device.DataFile("preferences.xml"), $"<preferences><pref key=\"SERVER_PORT\" value=\"{s.Server.Port}\" /></preferences>");

			// The first scan carries address, username and password separated by backticks. Later,
			// three separate scans fill the address, username and password in turn, with a Scan
			// Password page shown before the third.
			var screen = s.Run("tap btnBarcodeEntry", "answer Start", "scan 127.0.0.1`yard`yard", "wait", "tap btnSave", "answer Ok", "wait",
				"tap btnSettings", "tap btnBarcodeEntry", "answer Start", "scan 127.0.0.2", "scan tech", "show", "scan secret", "wait", "show");

			Assert.Contains("[alert] Success | Connection established to the server. [Ok]", screen);
			// Only the first, saved round writes USERNAME yard; the second round is never saved.
			Assert.Contains("<pref key=\"USERNAME\" value=\"yard\" />", File.ReadAllText(s.Device.DataFile("preferences.xml")));
			Assert.Contains("Page: TabletScanPage \"Scan Password\"", screen);
			var settings = screen.Substring(screen.LastIndexOf("Page: Settings", StringComparison.Ordinal));
			Assert.Contains("Entry txtServerIP: \"127.0.0.2\"", settings);
			Assert.Contains("Entry txtUsername: \"tech\"", settings);
			Assert.Contains("Entry txtPassword: \"******\"", settings);
		}

		[Fact]
		public void ManifestChecksProjectMismatchAndReservationChange()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");

			// Each submit is tried before one more required part is set, giving Project Missing,
			// Location Missing and Empty Manifest in that order. The job code then brings items
			// from another project, which are refused with Project Mis-Match.
			var screen = s.Run(new[] { "tap btnCreateManifest", "tap btnSubmit", "answer Ok" }.Concat(Typed("PRJ200")).Concat(new[] { "tap btnSubmit", "answer Ok" })
				.Concat(Typed("BIN005")).Concat(new[] { "tap btnSubmit", "answer Ok" }).Concat(Typed("JOB1")).Concat(new[] { "answer OK",
				"tap btnAdd", "answer Find Items", "tap btnProject", "pick lstItems P-100", "tap btnType", "pick lstItems Asset", "tap btnFind", "wait", "answer Yes", "wait",
				"show", "tap btnSubmit", "answer Ok", "wait" }).ToArray());

			Assert.Contains("[alert] Project Missing | You must set a project [Ok]", screen);
			Assert.Contains("[alert] Location Missing | You must set a location [Ok]", screen);
			Assert.Contains("[alert] Empty Manifest | You cannot create a manifest with no items [Ok]", screen);
			Assert.Contains("[alert] Project Mis-Match | Cannot add items from different projects. One or more items were not added. [OK]", screen);
			Assert.Contains("[alert] Confirm Reservation Change | \"Scissor Lift 19 ft #2\" is reserved for a different project. Change asset reservation? [Yes] [No]", screen);
			var page = screen.Substring(screen.LastIndexOf("Page: CreateManifest", StringComparison.Ordinal));
			Assert.Contains("ListView lstItems: 1 items", page);
			Assert.Contains("1. Scissor Lift | 1 | Scissor Lift 19 ft #2", page);
			// After Yes to the reservation change, asset 2 is reserved for project 2 in bin 5 with
			// status Loaded for Delivery.
			var asset = Item(s, ItemType.Asset, 2);
			Assert.Equal(("Loaded for Delivery", 5, 2), (asset.status, asset.binID, asset.projectID));
		}

		[Fact]
		public void CodesOnlyTheServerKnowsJoinTheLocalListsAndAFailedManifestOnlyNotifiesFailure()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");
			// A first run completes start-up sync, so the device lists are saved before the server
			// gains the new accessory and unit.
			s.Run("wait");
			lock (s.Server.State)
			{
				s.Server.State.Accessories.jobAccs.Add(new JobAccessoryEntry(5, "NEW-5", "Pipe hanger", "Hardware", "Supports", "ea", 1.5, "ACC005"));
				s.Server.State.Units.accUnits.Add(new AccUnitEntry { unitID = 4, masterID = 2, unitName = "Box of 10", quantity = 10, barcode = "UNT004" });
			}

			// ACC005 (quantity 3) and UNT004 are missing from the device lists. UNT004 is a Box of
			// 10 of accessory 2, which gives the GASKET-12 | 10 line. NEW-5 is never given a pick
			// location.
			var screen = s.Run(new[] { "tap btnFieldManifest" }.Concat(Typed("PRJ200")).Concat(Typed("ACC005")).Concat(new[] { "answer 3" })
				.Concat(Typed("UNT004")).Concat(new[] { "answer Cancel", "pick lstItems GASKET", "answer Set Pick Location", "pick lstItems Warehouse", "pick lstItems Aisle B",
				"tap btnLocation", "pick lstItems Truck 1", "show", "tap btnSubmit", "answer Ok", "wait" }).ToArray());

			Assert.Contains("ACC005", File.ReadAllText(s.Device.DataFile("job_accs.dat")));
			Assert.Contains("UNT004", File.ReadAllText(s.Device.DataFile("acc_units.dat")));
			var page = screen.Substring(screen.LastIndexOf("Page: CreateManifest", StringComparison.Ordinal));
			Assert.Contains("NEW-5 | 3 | Pipe hanger (Choose a Pick Location)", page);
			Assert.Contains("GASKET-12 | 10 | Flange gasket 12 in (Choose a Pick Location)", page);
			// The manifest for project 2 fails on NEW-5's missing pick location, so only a failure
			// notification is posted and the server stores no manifest.
			Assert.Contains("[notification] Manifest Failed | Project: 2 Error: No pick location for NEW-5", screen);
			Assert.DoesNotContain("Manifest Generated", screen);
			Assert.Empty(s.Server.State.Items.manifests);

			// With CREATE MANIFEST answering an error text, createManifestThread returns ERROR.
			s.Server.Handlers["CREATE MANIFEST"] = c => c.SendMessage("Database locked");
			RemainingJobsTests.InApp(s.Device.DataHome, () => Assert.Equal("ERROR", Server.createManifestThread(false, 1, "", new List<CreateManifestItem>(), 6).Result));
		}

		[Fact]
		public void ABarcodeLookupWithARefusedLoginIsReportedUnknown()
		{
			using var s = new ServerRun();
			// The wrong password makes the server refuse the barcode lookup, which the app reports
			// the same way as an unknown code.
			s.SetUp("yard", "wrong");

			var screen = s.Run(new[] { "tap btnCreateManifest" }.Concat(Typed("BIN005")).ToArray());

			Assert.Contains("[alert] Unknown Barcode | BIN005 skipped [Ok]", screen);
		}
	}
}
