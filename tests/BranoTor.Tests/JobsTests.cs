/*
 * Tests job creation, projects, saved jobs, job properties, accessories, assets and transmission.
 * Most tests build their device with WithJob, which writes job 77 into the device's jobs folder
 * before setup and points the CurrentJobFile preference at it. Others use the server's own seeded
 * job. After the scripted run, Job77 reads back what the device saved, and the server's State
 * shows what arrived. Two tests then call the app's code directly through RemainingJobsTests.InApp
 * on the same data folder. This checks behaviour that the scripted screens do not show.
 */
using System;
using System.IO;
using System.Linq;
using BranoTor.Objects;
using Xunit;

namespace BranoTor.Tests
{
	public class JobsTests
	{
		// A device logged in as user whose current job is job 77 "Test run" on project P-100 (saved under id), not yet transmitted, holding the given fittings.
		internal static ServerRun WithJob(string user = "tech", string fittings = "", string id = "P-100")
		{
			var s = new ServerRun();
			Directory.CreateDirectory(s.Device.DataFile("jobs"));
			File.WriteAllText(s.Device.DataFile("jobs/77"), $"<job transmitted=\"false\"><dbID>0</dbID><Name>Test run</Name><ID>{id}</ID><ProjectID>1</ProjectID><PressureClass>Low</PressureClass>"
				+ $"<Creator>{user}</Creator><Customer /><StartDate>2024-05-01T00:00:00</StartDate><DeliveryDate>2024-05-20T00:00:00</DeliveryDate><Comments /><uid>77</uid>{fittings}</job>");
			s.SetUp(user, user, true, ("CurrentJobFile", "jobs/77"));
			return s;
		}

		/// <summary>
		/// Reads the file as the device last wrote it. It is used after Run to check what a screen
		/// saved.
		/// </summary>
		internal static string Job77(ServerRun s) => File.ReadAllText(s.Device.DataFile("jobs/77"));

		[Fact]
		public void NewJobChecksItsEntriesCopiesATemplateAndOpensTheSavedJob()
		{
			using var s = new ServerRun();
			s.SetUp("tech", "tech");
			// Clearing the preset default pressure leaves the new job with no pressure class, so
			// the third Save can raise its alert.
			s.Server.State.Presets.defaultPressure = "";
			Directory.CreateDirectory(s.Device.DataFile("jobs"));
			// A job already saved under 2002 on the device. It is later excluded when the test
			// looks for the newly created file.
			File.WriteAllText(s.Device.DataFile("jobs/2002"), "<job><Name>Clinic supply ducts</Name><ID>P-200</ID><PressureClass>Low</PressureClass><StartDate>2030-01-01T00:00:00</StartDate><Comments>Gym ducts</Comments><uid>2002</uid></job>");

			// Save is tapped after each entry is filled, so the project, job and pressure class
			// alerts come in that order. The template is then copied from the server's job before
			// pressure, customer and dates are set and the job is saved.
			var screen = s.Run("wait", "tap btnNewJob", "tap btnSave", "answer Ok", "tap btnProject", "type txtInput River", "pick lstItems Riverside", "tap btnSave", "answer Ok",
				"type txtJob Level 2 ducts", "tap btnSave", "answer Ok", "tap btnTemplates", "pick lstItems Riverside", "pick lstItems Clinic supply ducts", "answer Copy", "answer Ok",
				"tap btnPressureClass", "pick lstItems High", "tap btnCustomer", "pick lstItems Northside", "tap btnStartDate", "answer 2024-06-03", "tap btnRequestDate", "answer 2024-06-10",
				"tap btnSave", "wait");

			Assert.Contains("[alert] Missing Entry | Project must be set [Ok]", screen);
			Assert.Contains("[alert] Missing Entry | Job must be set [Ok]", screen);
			Assert.Contains("[alert] Missing Entry | Pressure class must be set [Ok]", screen);
			Assert.Contains("[alert] Copy Job? | Copy everything possible from job? [Copy] [Cancel]", screen);
			Assert.Contains("[alert] Finished Copying | This new job will not be created until you save it [Ok]", screen);
			Assert.Contains("[page] JobTabPage: Level 2 ducts [Fittings]", screen);
			// Excluding 1001 and 2002 must leave exactly one file, the new job. Single fails if
			// the save wrote none or several.
			var file = Directory.GetFiles(s.Device.DataFile("jobs")).Single(f => !f.EndsWith("1001") && !f.EndsWith("2002"));
			Assert.Contains($"<pref key=\"CurrentJobFile\" value=\"jobs/{Path.GetFileName(file)}\" />", File.ReadAllText(s.Device.DataFile("preferences.xml")));
			var job = File.ReadAllText(file);
			// Comments, fittings and an accessory come from the copied template, while name,
			// pressure, customer and dates come from the form. Customer is stored in its "[id]:
			// name" form.
			foreach (var part in new[] { "transmitted=\"false\"", "<Name>Level 2 ducts</Name>", "<ID>P-100</ID>", "<ProjectID>1</ProjectID>", "<PressureClass>High</PressureClass>",
				"<Customer>[2]: Northside Schools</Customer>", "<StartDate>2024-06-03T00:00:00</StartDate>", "<DeliveryDate>2024-06-10T00:00:00</DeliveryDate>",
				"<Comments>Second floor corridor</Comments>", "program=\"STRAIGHT\"", "partID=\"TAPE-FOIL\"" })
				Assert.Contains(part, job);
		}

		[Fact]
		public void ProjectPickerFiltersAsOneTypesAndCreatesANewProjectOnTheServer()
		{
			using var s = new ServerRun();
			s.SetUp("tech", "tech");

			// Typing "hall" must narrow the list to one project. Typing a name with no match
			// empties the list and turns btnSet into Create, which asks before creating the
			// project.
			var screen = s.Run("wait", "tap btnNewJob", "tap btnProject", "type txtInput hall", "show", "type txtInput Depot East", "show", "tap btnSet", "answer Yes", "show");

			var shows = screen.Split("> show");
			Assert.Contains("ListView lstItems: 1 items\n  1. P-300: City Hall Annex\n", shows[1]);
			Assert.Contains("ListView lstItems: 0 items", shows[2]);
			Assert.Contains("Button btnSet: Create", shows[2]);
			Assert.Contains("[actionsheet] Create a new project with the name: Depot East? [Yes] [No] [Cancel]", shows[2]);
			Assert.Contains("Button btnProject: Depot East", shows[3]);
			var project = s.Server.State.Projects.projects.Single(p => p.name == "Depot East");
			// The created project gets the next id, 4, with its project ID and barcode built from
			// it. The server's projects version is then expected to be 2.
			Assert.Equal((4, "P-400", "PRJ400"), (project.id, project.projectID, project.barcode));
			Assert.Equal(2, s.Server.State.Version(ServerStandIn.Versioned.Projects));
		}

		[Fact]
		public void SavedJobsOpensAJobFromTheServerAndJobInProcessReopensIt()
		{
			using var s = new ServerRun();
			s.SetUp("tech", "tech");

			// Job In Process is disabled until a job is opened. Opening the server's job from
			// Saved Jobs and going back must let Job In Process reopen it.
			var screen = s.Run("wait", "show", "tap btnSavedJobs", "show", "pick lstItems Riverside", "pick lstItems Clinic supply ducts", "wait", "show", "back", "wait", "tap btnJobInProcess");

			var shows = screen.Split("> show");
			Assert.Contains("Button btnJobInProcess: Job In Process (disabled)", shows[1]);
			Assert.Contains("Page: TreeSelect \"Select a Project\"\nListView lstItems: 1 items\n  1. [P-100] Riverside Clinic\n", shows[2]);
			Assert.Contains("Page: JobTabPage \"Clinic supply ducts\"", shows[3]);
			Assert.Contains("1 | SD-1\nStraight Duct | 4 | Gauge: 24\nEnd1: 12 x 8", shows[3]);
			Assert.Contains("Button btnTransmit1: ReTransmit", shows[3]);
			// The JobTabPage line appears once when the job is opened from Saved Jobs and once
			// when Job In Process reopens it.
			Assert.Equal(2, screen.Split("[page] JobTabPage: Clinic supply ducts [Fittings]").Length - 1);
			Assert.Contains("<pref key=\"CurrentJobFile\" value=\"jobs/1001\" />", File.ReadAllText(s.Device.DataFile("preferences.xml")));
		}

		[Fact]
		public void PropertiesAreSavedWhenLeavingTheJobSheet()
		{
			// The job's ID holds a project name here, and the Project button must show it but stay
			// disabled.
			using var s = WithJob(id: "Riverside Clinic");

			// Every property is edited first, and the back at the end must save them all to the
			// job file.
			var screen = s.Run("wait", "tap btnJobInProcess", "tap Properties", "show", "tap btnPressureClass", "pick lstItems Medium", "type txtCustomer Acme Mechanical",
				"tap btnStartDate", "answer 2024-07-01", "tap btnRequestDate", "answer 2024-07-15", "type txtComments Roof level", "back", "wait");

			Assert.Contains("Button btnProject: Riverside Clinic (disabled)", screen);
			var job = Job77(s);
			foreach (var part in new[] { "<PressureClass>Medium</PressureClass>", "<Customer>Acme Mechanical</Customer>", "<StartDate>2024-07-01T00:00:00</StartDate>",
				"<DeliveryDate>2024-07-15T00:00:00</DeliveryDate>", "<Comments>Roof level</Comments>" })
				Assert.Contains(part, job);
		}

		[Fact]
		public void AccessoriesAreFoundMergedByPartAndUnitEditedWithABinAndDeleted()
		{
			using var s = WithJob();
			// This bin is named "Aisle B" but lies under Truck 1, and it goes first in the list so
			// that a lookup by name alone would reach it before the warehouse's Aisle B. The saved
			// bin="3" shows the pick follows the chosen parent.
			s.Server.State.Locations.bins.Insert(0, new BinEntry(7, 6, "Aisle B", "Truck 1 / Aisle B", true, "BIN007", 0));

			// Adds BOLT-38 as 2 and then 1 of "Box of 50" and foil tape as 3. It edits the bolts
			// to 4 with a bin, adds BOLT-38 again as 5 with no unit chosen, and then deletes that
			// line and the tape.
			var screen = s.Run("wait", "tap btnJobInProcess", "tap Accessories", "tap btnAddAcc", "answer Find Item", "tap btnGroup", "pick lstItems Hardware", "tap btnCategory",
				"pick lstItems Fasteners", "tap btnPart", "pick lstItems BOLT-38", "tap btnUnit", "pick lstItems Box of 50", "type txtRequestedAmount 2", "tap btnSaveAndNext", "show",
				"tap btnPart", "pick lstItems BOLT-38", "tap btnUnit", "pick lstItems Box of 50", "type txtRequestedAmount 1", "tap btnSubmit",
				"tap btnAddAcc", "answer Find Item", "tap btnDescription", "pick lstItems Foil tape", "type txtRequestedAmount 3", "tap btnSubmit", "show",
				"pick lstAccs BOLT-38", "answer Edit Item", "tap btnLocation", "pick lstItems Warehouse", "pick lstItems Aisle B", "type txtRequestedAmount 4", "tap btnSubmit",
				"tap btnAddAcc", "answer Find Item", "tap btnPart", "pick lstItems BOLT-38", "type txtRequestedAmount 5", "tap btnSubmit", "pick lstAccs BOLT-38 | 5", "answer Delete Item",
				"pick lstAccs TAPE-FOIL", "answer Delete Item", "show");

			var shows = screen.Split("> show");
			Assert.Contains("Button btnGroup: Hardware\nLabel: Category\nButton btnCategory: Fasteners\nLabel lblPartId: Part ID *\nButton btnPart: Select...", shows[1]);
			// The same part and unit merge into one line: 2 × 50 + 1 × 50 = 150.
			Assert.Contains("ListView lstAccs: 2 items\n  1. BOLT-38 | 150 | Hex bolt 3/8 in\n  2. TAPE-FOIL | 3 | Foil tape 2 in\n", shows[2]);
			// Editing the merged line to 4 boxes gives 4 × 50 = 200. The BOLT-38 line added with 5
			// and no unit stayed separate, so deleting it leaves this line.
			Assert.Contains("ListView lstAccs: 1 items\n  1. BOLT-38 | 200 | Hex bolt 3/8 in\n", shows[3]);
			Assert.Contains("<acc dbID=\"1\" allocated=\"false\" partID=\"BOLT-38\" quantity=\"200\" unit=\"1\" description=\"Hex bolt 3/8 in\" group=\"Hardware\" category=\"Fasteners\" baseunit=\"ea\" bin=\"3\" Inventory=\"\" />", Job77(s));
		}

		[Fact]
		public void AssetsAreFoundOrTypedByBarcodeAdjustedAndDeleted()
		{
			using var s = WithJob();
			s.Server.State.Assets.assetTypes.InsertRange(0, new[] { new AssetTypeEntry(7, "Air Scrubber", "ATY007"), new AssetTypeEntry(8, "Air Scrubber", "ATY008") });

			// Adds a Generator by search, then the asset AST001 by typed barcode. It raises the
			// Generator to 3, deletes the typed asset, and types AST001 again but ends on the form
			// without submitting.
			var screen = s.Run("wait", "tap btnJobInProcess", "tap Assets", "tap btnAddAsset", "answer Find Item", "tap btnAsset", "pick lstItems Generator", "type txtQty 2", "tap btnSubmit",
				"tap btnAddAsset", "answer Type Barcode", "answer AST001", "show", "type txtQty 1", "tap btnSubmit", "pick lstAssets Generator", "answer Adjust Quantity", "answer 3", "show",
				"pick lstAssets Scissor", "answer Delete Item", "show",
				"tap btnAddAsset", "answer Type Barcode", "answer AST001", "show");

			var shows = screen.Split("> show");
			Assert.Contains("Button btnAsset: Scissor Lift 19 ft #1", shows[1]);
			// Each line reads id | quantity | name. The typed barcode shows the single asset,
			// while the searched Generator is an asset type.
			Assert.Contains("ListView lstAssets: 2 items\n  1. 2 | 3 | Generator\n  2. 1 | 1 | Scissor Lift 19 ft #1\n", shows[2]);
			Assert.Contains("ListView lstAssets: 1 items\n  1. 2 | 3 | Generator\n", shows[3]);
			// The second AST001 entry was never submitted, so the list still holds only the
			// Generator.
			Assert.Contains("ListView lstAssets: 1 items\n  1. 2 | 3 | Generator\nButton btnTransmit3: Transmit\nButton btnAddAsset: Add Asset\n", shows[4]);
			var job = Job77(s);
			Assert.Contains("<asset dbID=\"2\" dbAssetID=\"0\" name=\"Generator\" quantity=\"3\" barcode=\"ATY002\" />", job);
			Assert.DoesNotContain("AST001", job);
		}

		[Fact]
		public void TransmitStoresTheJobWithAStableDbIDAndListsItForItsProject()
		{
			using var s = WithJob("admin");

			// The first transmit sends the job. On the second, Cancel must leave it alone and
			// Overwrite must resend it. Check Status then lists the project's jobs.
			var screen = s.Run("wait", "tap btnJobInProcess", "tap Accessories", "tap btnTransmit2", "wait", "show", "tap btnTransmit2", "answer Cancel", "tap btnTransmit2", "answer Overwrite",
				"wait", "back", "wait", "tap btnCheckStatus", "tap btnProject", "pick lstItems Riverside", "tap btnJob", "show");

			Assert.Contains("[notification] Transmission Succeeded | Job: Test run Transmitted successfully.", screen);
			Assert.Contains("Button btnTransmit2: ReTransmit", screen.Split("> show")[1]);
			Assert.Contains("[alert] Overwrite Job | This will overwite the job on the server, are you sure you want to continue? [Overwrite] [Cancel]", screen);
			Assert.Contains("ListView lstItems: 2 items\n  1. [1]: Clinic supply ducts\n  2. [2]: Test run\n", screen.Split("> show")[2]);
			var saved = s.Server.State.Jobs.jobs.Single(j => j.job.uid == 77);
			// The server keeps the job's owner and its own barcode and dbID, and marks it
			// transmitted. The local file gets the same dbID.
			Assert.Equal(("admin", "JOB2", 2, true, "P-100"), (saved.owner, saved.barcode, saved.job.dbID, saved.job.transmitted, saved.job.id));
			Assert.Contains("transmitted=\"true\"", Job77(s));
			Assert.Contains("<dbID>2</dbID>", Job77(s));

			// In the app's own code on the same data folder, the retransmitted current job keeps
			// dbID 2, and another job sent for the same project gets the next one, 3.
			RemainingJobsTests.InApp(s.Device.DataHome, () =>
			{
				var current = Globals.getCurrentJob().Result;
				var other = new Job(false, true) { name = "Roof run", id = "P-100", ProjectID = 1 };
				Server.transmitNewJobThread(other, false).Wait();
				Assert.Equal((2, 3), (current.dbID, other.dbID));
			});
		}

		[Fact]
		public void ItemFormsCheckQuantityAndLocation()
		{
			using var s = WithJob();

			// Submitting an empty form and editing the one-time item draw the quantity and
			// location alerts. An asset quantity of 0 draws the third alert.
			var screen = s.Run("wait", "tap btnJobInProcess", "tap Accessories", "tap btnAddAcc", "answer Find Item", "tap btnSubmit", "answer Ok", "tap btnPart", "pick lstItems New One-Time Item",
				"tap btnDescription", "type txtInput Custom bracket", "tap btnSet", "type txtRequestedAmount 5", "tap btnSubmit", "pick lstAccs New One-Time Item", "answer Edit Item",
				"tap btnSubmit", "answer Ok", "back", "tap btnAddAcc", "answer Find Item", "tap btnPart", "pick lstItems New One-Time Item", "tap btnDescription", "type txtInput Wall sleeve",
				"tap btnSet", "type txtRequestedAmount 2", "tap btnSubmit", "pick lstAccs Wall sleeve", "answer Edit Item", "tap btnLocation", "pick lstItems Truck 1", "type txtRequestedAmount 7",
				"tap btnSubmit", "tap Assets", "tap btnAddAsset", "answer Find Item", "tap btnAsset", "pick lstItems Generator", "type txtQty 0", "tap btnSubmit");

			Assert.Contains("[alert] Invalid Entry | Quantity required [Ok]", screen);
			Assert.Contains("[alert] Invalid Entry | Location required [Ok]", screen);
			Assert.Contains("[alert] Quantity Incorrect | Please enter a number greater than 0 and try again [Ok]", screen);
			// One-time items are saved with unit 0 and the typed description. Wall sleeve keeps
			// the 7 entered when it was edited with a location.
			Assert.Contains("partID=\"New One-Time Item\" quantity=\"5\" unit=\"0\" description=\"Custom bracket\"", Job77(s));
			Assert.Contains("partID=\"New One-Time Item\" quantity=\"7\" unit=\"0\" description=\"Wall sleeve\"", Job77(s));
		}

		[Fact]
		public void TransmitAndNewProjectsNeedAConnection()
		{
			using var s = WithJob();
			// The server is stopped before the run, so both actions below must stop at a No
			// Connection alert.
			s.Server.Stop();

			var screen = s.Run("wait", "answer Continue", "tap btnJobInProcess", "tap btnTransmit1", "answer Ok", "back", "wait",
				"tap btnNewJob", "tap btnProject", "type txtInput Nowhere", "tap btnSet", "answer Yes");

			Assert.Contains("[alert] No Connection | Can't transmit a job without a connection. [Ok]", screen);
			Assert.Contains("[alert] No Connection | Can't create a new project without a connection. [Ok]", screen);
			// The failed transmit must leave the job marked untransmitted.
			Assert.Contains("transmitted=\"false\"", Job77(s));
		}
	}
}
