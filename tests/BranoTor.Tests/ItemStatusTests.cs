/*
 * Tests the item status, check status, find items and reports screens against a freshly set-up
 * server logged in as "yard". Each test gives one Run call a script of taps, picks, scans and
 * answers, then searches the returned screen text. The After helper cuts that text down to the
 * last printing of a page. Some tests also read the server's stored items through
 * ScanningTests.Item, or replace a server handler before the run so a request fails.
 */
using System;
using System.Linq;
using BranoTor.Enums;
using Xunit;

namespace BranoTor.Tests
{
	// Issue 7: item status and search (update status, check status, find accessory / asset), reports.
	public class ItemStatusTests
	{
		/// <summary>
		/// Returns the text from the last occurrence of marker to the end, so the last printing of
		/// a page is checked. If the marker is absent, LastIndexOf gives -1 and Substring throws.
		/// </summary>
		static string After(string screen, string marker) => screen.Substring(screen.LastIndexOf(marker, StringComparison.Ordinal));

		[Fact]
		public void UpdateStatusSetsAScannedJobFileAndAssetToTheScannedStatusAndBin()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");

			// Each of the five codes is scanned, confirmed with Ok and followed by a wait. After
			// leaving the scanner, JOB1/4 is deleted and JOB1/3 is set to quantity 2 before Update
			// sends the request.
			var screen = s.Run(new[] { "tap btnUpdateStatus", "tap btnAddItem", "answer Scan Barcode", "answer Start" }
				.Concat(new[] { "JOB1", "AST003", "REQ1", "STA00AAA", "BIN006" }.SelectMany(c => new[] { "scan " + c, "answer Ok", "wait" }))
				.Concat(new[] { "back", "wait", "answer Ok", "wait", "pick lstItems JOB1/4", "answer Delete Item", "pick lstItems JOB1/3", "answer Set Quantity", "answer 2",
				"show", "tap btnUpdate", "answer Ok", "wait" }).ToArray());

			// One of the scanned codes is an accessory, which this path must refuse with an alert
			// instead of adding it.
			Assert.Contains("[alert] Accessories Skipped | Accessories can only be added using a manifest or via Find Items. [Ok]", screen);
			var page = After(screen, "Page: UpdateStatus");
			Assert.Contains("Button btnStatus: At Job Site", page);
			Assert.Contains("Button btnLocation: Truck 1", page);
			Assert.Contains("JOB1/3 | 2 | Straight Duct", page);
			// The asset line still shows its old status and location. The new values apply only on
			// the server after the update.
			Assert.Contains("Generator | 1 | Generator 5 kW \nStatus: In Inventory \nLoc: Aisle B", page);
			Assert.DoesNotContain("JOB1/4", page);
			Assert.Contains("[alert] Update Status | An update request has been sent to the server. [Ok]", screen);
			Assert.Contains("[notification] Riverside Clinic | Update status succeeded", screen);
			// The fabricated item 1001 and asset 3 must both end with the status and bin set by
			// the scans. Item 1004 is expected to stay Called-In.
			foreach (var item in new[] { ScanningTests.Item(s, ItemType.Fabricated, 1001), ScanningTests.Item(s, ItemType.Asset, 3) })
				Assert.Equal(("At Job Site", 6), (item.status, item.binID));
			Assert.Equal("Called-In", ScanningTests.Item(s, ItemType.Fabricated, 1004).status);
		}

		[Fact]
		public void CheckStatusFindsASeededAssetByTypeWithItsStatusAndBin()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");

			// Opens the status list twice, first with no type chosen and then after choosing type
			// Asset. Then it picks a Generator asset and runs the search.
			var screen = s.Run("tap btnCheckStatus", "tap btnStatus", "show", "back", "tap btnType", "pick lstItems Asset", "tap btnStatus", "show", "back",
				"tap btnAsset", "tap btnType", "pick lstItems Generator", "tap btnAsset", "pick lstItems Generator 5 kW", "tap btnSubmit", "show",
				"tap btnFind", "wait", "tap Generator", "show");

			// The first status list runs from its page header up to the first "> back", before any
			// type was chosen.
			var any = screen.Substring(screen.IndexOf("Page: TreeSelect \"Select Status\"", StringComparison.Ordinal));
			Assert.Contains("Called-In", any.Substring(0, any.IndexOf("> back", StringComparison.Ordinal)));
			// Cutting the text before the first "> tap btnAsset" and taking the last status list
			// there isolates the list shown after type Asset was picked. That list offers Reserved
			// but not Called-In.
			var assets = After(screen.Substring(0, screen.IndexOf("> tap btnAsset", StringComparison.Ordinal)), "Page: TreeSelect \"Select Status\"");
			Assert.Contains("Reserved", assets);
			Assert.DoesNotContain("Called-In", assets);
			Assert.Contains("Button btnAsset: Generator : Generator 5 kW", screen);
			var results = After(screen, "Page: CheckStatusList");
			Assert.Contains("ListView: 1 items", results);
			Assert.Contains("Generator 5 kW (AST003) | Status: In Inventory, Location: Aisle B | [0]:  ()", results);
		}

		[Fact]
		public void FindItemsFromUpdateStatusByAChosenAccessoryReturnsItsItems()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");

			// Picks group, category and part in turn on the accessory form, then submits and
			// searches from Update Status.
			var screen = s.Run("tap btnUpdateStatus", "tap btnAddItem", "answer Find Items", "tap btnType", "pick lstItems Accessory", "tap btnAcc",
				"tap btnGroup", "pick lstItems Consumables", "tap btnCategory", "pick lstItems Tape", "tap btnPart", "pick lstItems TAPE-FOIL", "show", "tap btnSubmit", "show",
				"tap btnFind", "wait", "show");

			// The form as printed just before the last submit, where choosing the part must have
			// filled in its description.
			var form = After(screen.Substring(0, screen.LastIndexOf("> tap btnSubmit", StringComparison.Ordinal)), "Page: FindAccessoryForm");
			Assert.Contains("Button btnDescription: Foil tape 2 in", form);
			Assert.Contains("Button btnAcc: Foil tape 2 in", screen);
			var page = After(screen, "Page: UpdateStatus");
			Assert.Contains("ListView lstItems: 1 items", page);
			Assert.Contains("TAPE-FOIL | 2 | Foil tape 2 in \nStatus: Requested", page);
		}

		[Fact]
		public void ReportsListAccessoriesAssetsAndOpenCalls()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");

			var screen = s.Run("tap btnReports", "tap btnAccessory", "wait", "show", "back", "tap btnAssets", "wait", "show", "back", "tap btnOpenCalls", "wait",
				"tap Straight Duct", "show");

			// Splitting on the results page gives the text before the first report plus one piece
			// each for accessories, assets and open calls, hence 4.
			var parts = screen.Split("Page: CheckStatusList");
			Assert.Equal(4, parts.Length);
			Assert.Contains("Button: Foil tape 2 in", parts[1]);
			Assert.Contains("Button: Scissor Lift", parts[2]);
			Assert.Contains("Button: Generator", parts[2]);
			Assert.Contains("1. [1]:Riverside Clinic, [1]:Clinic supply ducts", parts[3]);
			Assert.Contains("ListView: 4 items", parts[3]);
			Assert.Contains("Straight Duct (JOB1/1) | Status: Called-In, Location: No Location | [1]: Riverside Clinic (Clinic supply ducts)", parts[3]);
		}

		[Fact]
		public void InputChecksAndOnlyTheManifestLeavesOutPiecesBeforeAssembled()
		{
			using var s = new ServerRun();
			s.SetUp("yard", "yard");
			// Holds the state's lock while moving item 1001 to Staged in bin 5, because the
			// running server may read the state at the same time.
			lock (s.Server.State)
				s.Server.State.SetItem(ScanningTests.Item(s, ItemType.Fabricated, 1001), "Staged", 5);
			// Every UPDATE ITEMS request is answered with an error message, so the final update
			// must end in the Failed alert.
			s.Server.Handlers["UPDATE ITEMS"] = c => c.SendMessage("Database locked");

			// Each tap of Find or Update is made with one more field filled than the last. This
			// draws, in turn, the criteria alert and then the missing status, location and items
			// alerts before the failing send. The script ends on the manifest's search.
			var screen = s.Run("tap btnCheckStatus", "tap btnFind", "answer Ok", "tap btnType", "pick lstItems Fabricated", "tap btnFind", "wait", "tap Straight Duct", "show",
				"back", "tap btnUpdateStatus", "tap btnUpdate", "answer Ok", "tap btnAddItem", "answer Manual Barcode", "answer STA00AAA", "wait", "tap btnUpdate", "answer Ok",
				"tap btnLocation", "pick lstItems Truck 1", "tap btnUpdate", "answer Ok", "tap btnAddItem", "answer Manual Barcode", "answer AST003", "wait", "tap btnStatus", "pick lstItems At Job Site", "tap btnUpdate", "wait", "answer Back",
				"back", "tap btnCreateManifest", "tap btnAdd", "answer Find Items", "tap btnType", "pick lstItems Fabricated", "tap btnFind", "wait", "show");

			Assert.Contains("[alert] Insufficient Criteria | You must fill in at least one field. [Ok]", screen);
			Assert.Contains("[alert] Missing Entry | Status must be set [Ok]", screen);
			Assert.Contains("[alert] Missing Entry | Location must be set [Ok]", screen);
			Assert.Contains("[alert] Missing Entry | Items must be added [Ok]", screen);
			Assert.Contains("[alert] Failed | Failed to updated status on the server. [Back] [Menu]", screen);
			var found = After(screen, "Page: CheckStatusList");
			// Check Status lists all four fabricated pieces, the Staged one included.
			Assert.Contains("ListView: 4 items", found);
			Assert.Contains("Straight Duct (JOB1/2) | Status: Called-In", found);
			var manifest = After(screen, "Page: CreateManifest");
			// The manifest's search keeps only one of those pieces.
			Assert.Contains("ListView lstItems: 1 items", manifest);
			Assert.Contains("SD | 1 | Straight Duct", manifest);
		}
	}
}
