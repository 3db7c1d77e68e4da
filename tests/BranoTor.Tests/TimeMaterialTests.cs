using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BranoTor.Enums;
using BranoTor.Objects;
using BranoTor.ServerStandIn;
using Xunit;

namespace BranoTor.Tests
{
	public class TimeMaterialTests
	{
		// A package in timematerialpkgs.dat as the time clock leaves it: tasks (id, minutes ago), the crew.
		static void Seed(ServerRun run, string project, int job, int[] crew, params (int id, int ago)[] tasks)
		{
			// The "s" format is the sortable local time, for example ago 120 is two hours back as
			// yyyy-MM-ddTHH:mm:ss. startOfDay takes tasks[0], so at least one task must be given
			// or the indexer throws.
			string At(int ago) => DateTime.Now.AddMinutes(-ago).ToString("s");
			// The whole file is overwritten, so the queue holds exactly this one package. It is
			// called after SetUp and before the Run that should read it.
			File.WriteAllText(run.Device.DataFile("timematerialpkgs.dat"), $"<ArrayOfTimeMaterialPackage><TimeMaterialPackage JobID=\"{job}\" projectID=\"{project}\" startOfDay=\"{At(tasks[0].ago)}\">"
				+ string.Concat(tasks.Select(t => $"<task taskID=\"{t.id}\" taskStart=\"{At(t.ago)}\" />")) + string.Concat(crew.Select(p => $"<personnel>{p}</personnel>")) + "</TimeMaterialPackage></ArrayOfTimeMaterialPackage>");
		}

		static List<TimeMaterialPackage> Queue(ServerRun run)
		{
			using var file = File.OpenRead(run.Device.DataFile("timematerialpkgs.dat"));
			// ArrayOfTimeMaterialPackage is XmlSerializer's default root name for a
			// List<TimeMaterialPackage>, which is why Seed writes that root.
			return (List<TimeMaterialPackage>)new XmlSerializer(typeof(List<TimeMaterialPackage>)).Deserialize(file);
		}

		[Fact]
		public void ClockInSwitchTaskAndRecordCrewMaterialsAndNotes()
		{
			using var run = new ServerRun();
			run.SetUp("admin", "admin");
			// Notes and btnStart are first tapped with no current task or project to draw the two
			// warnings. The script then picks project, job and task, switches tasks, adds crew,
			// and adds, edits and deletes materials and notes.
			var screen = run.Run("tap Time & Material", "tap Notes", "tap btnAddItemNotes", "answer Ok",
				"tap Job", "tap btnStart", "answer Ok", "pick lstItems Riverside", "pick lstItems Clinic", "tap btnStart", "pick lstItems Install",
				"tap btnSwitchTask4", "pick lstItems Travel", "answer Ok", "tap People", "toggle Petr Pomocnik on",
				"tap Materials", "tap btnAddItemAcc", "answer Find Item", "tap btnPart", "pick lstItems BOLT-38", "type txtRequestedAmount 10", "tap btnSubmit",
				"tap btnAddItemAcc", "answer Find Item", "tap btnPart", "pick lstItems TAPE-FOIL", "type txtRequestedAmount 3", "tap btnSubmit",
				"pick lstItems TAPE", "answer Edit Item", "type txtRequestedAmount 4", "tap btnSubmit", "pick lstItems BOLT", "answer Delete Item",
				"tap Notes", "tap btnAddItemNotes", "answer Ducts hung", "pick lstNotes Ducts", "answer Edit Note", "answer Ducts hung on level 2",
				"tap btnAddItemNotes", "answer Scratch", "pick lstNotes Scratch", "answer Delete Note", "show", "back");

			Assert.Contains("Missing Task | You must have a current task before you can add notes.", screen);
			Assert.Contains("Missing Entry | You must have a project set.", screen);
			Assert.Contains("Change Task | Switch task from Install to Travel?", screen);
			var notes = screen.Substring(screen.LastIndexOf("Page: TimeClockAndMaterial \"Travel at ", StringComparison.Ordinal));
			Assert.Contains("lstNotes: 1 items\n  1. Travel: Ducts hung on level 2", notes);
			Assert.Contains("lblCurrentTask3: Travel: 00:00:", notes);
			// The server's clock-in holds only the first task. The switch, the crew, the materials
			// and the notes are only checked in the local queue.
			var clockIn = Assert.Single(run.Server.State.Time.clockIns).package;
			Assert.Equal(("P-100", 1, 1), (clockIn.projectID, clockIn.JobID, clockIn.tasks.Single().taskID));
			var pkg = Assert.Single(Queue(run));
			Assert.Equal(("P-100", 1), (pkg.projectID, pkg.JobID));
			var task = Assert.Single(pkg.tasks);
			// Only the current task, id 3, is kept, and it holds the edited text of the note, not
			// the first wording.
			Assert.Equal((3, "Ducts hung on level 2"), (task.taskID, task.notes.Single()));
			var acc = Assert.Single(pkg.accessories);
			// TAPE-FOIL has the edited quantity 4, and the deleted BOLT-38 is gone.
			Assert.Equal(("TAPE-FOIL", 4.0), (acc.partID, acc.quantity));
			// Sorted, so only the members are compared, not their order.
			Assert.Equal(new[] { 1, 5 }, pkg.personnel.OrderBy(p => p));
		}

		[Fact]
		public void ScannedManifestImportsItsAccessories()
		{
			using var run = new ServerRun();
			run.SetUp("admin", "admin");
			// The server runs on other threads, so its State is locked while a manifest is built
			// before the app starts.
			lock (run.Server.State)
				run.Server.State.MakeManifest("yard", false, new List<CreateManifestItem> { new CreateManifestItem { type = ItemType.AccessoryUnallocated, dbID = 3, quantity = 2, pickBinID = 3 } }, 1, 3);
			var screen = run.Run("tap Time & Material", "tap Materials", "tap btnAddItemAcc", "answer Find Item", "tap btnPart", "pick lstItems BOLT-38", "type txtRequestedAmount 2",
				"tap btnSubmit", "tap btnAddItemAcc", "answer Scan Barcode", "answer Start", "scan MAN1", "answer Ok", "back", "wait", "show",
				"pick lstItems TAPE", "answer Delete Item", "tap btnAddItemAcc", "answer Scan Barcode", "answer Start", "back", "wait", "show");

			// shows[0] is the text before the first show, so shows[1] and shows[2] hold the output
			// after the first and second show.
			var shows = screen.Split("> show");
			Assert.Contains("lstItems: 2 items\n  1. BOLT-38 | 2 | Hex bolt 3/8 in\n  2. TAPE-FOIL | 1 | Foil tape 2 in\n", shows[1]);
			// After TAPE-FOIL is deleted, a second scan session with no barcode scanned adds
			// nothing, and only the bolt remains.
			Assert.Contains("lstItems: 1 items\n  1. BOLT-38 | 2 | Hex bolt 3/8 in\n", shows[2]);
		}

		[Fact]
		public void TheSameNoteOnTwoRunsOfOneTaskIsKeptOnBoth()
		{
			using var run = new ServerRun();
			run.SetUp("admin", "admin");
			// Task 1 is seeded as started 120 minutes ago, with a crew of one.
			Seed(run, "P-100", 1, new[] { 1 }, (1, 120));
			var screen = run.Run("tap Time & Material", "tap Notes", "tap btnAddItemNotes", "answer Checked", "tap btnSwitchTask3", "pick lstItems Travel", "answer Ok",
				"tap btnSwitchTask4", "pick lstItems Install", "answer Ok", "tap Notes", "tap btnAddItemNotes", "answer Checked", "show", "back");

			Assert.DoesNotContain("! ", screen);
			Assert.Contains("lstNotes: 2 items\n  1. Install: Checked\n  2. Install: Checked\n", screen);
			// Each of the two runs of task 1 is kept as its own task entry with an identical note;
			// the repeat is neither merged nor rejected.
			Assert.Equal(new[] { (1, "Checked"), (1, "Checked") }, Queue(run).Single().tasks.Select(t => (t.taskID, t.notes.Single())));
		}

		[Fact]
		public void EndOfShiftSendsTheDayAndClosesThePage()
		{
			using var run = new ServerRun();
			run.SetUp("admin", "admin");
			Seed(run, "P-100", 1, new[] { 1, 5 }, (1, 120));
			var screen = run.Run("tap Time & Material", "tap btnStart", "show", "tap btnStart4", "answer Yes", "answer Ok", "show");

			Assert.Contains("Tabs: Job | People | Materials | Notes | [Review]", screen);
			Assert.Contains("Button btnStart4: Submit Job", screen);
			Assert.Contains("Submitted | Time and material has been sent to the server.", screen);
			Assert.Contains("Page: MainMenu", screen.Substring(screen.LastIndexOf("> show", StringComparison.Ordinal)));
			// The shift-ending submit marks lastOfShift and appends a closing task 0 after task 1,
			// and the queue file is emptied.
			var sent = Assert.Single(run.Server.State.Time.packages).package;
			Assert.True(sent.lastOfShift);
			Assert.Equal(new[] { 1, 0 }, sent.tasks.Select(t => t.taskID));
			Assert.Equal(new[] { 1, 5 }, sent.personnel);
			Assert.Empty(Queue(run));
		}

		[Fact]
		public void SubmissionChecksThenEndingThePackageMidShift()
		{
			using var run = new ServerRun();
			run.SetUp("admin", "admin");
			// An empty project and job 0 are seeded, with task 1 started two hours ago and task 0
			// one hour ago, so the first submit fails the project check.
			Seed(run, "", 0, new[] { 1, 5 }, (1, 120), (0, 60));
			var screen = run.Run("tap Time & Material", "tap btnStart4", "answer Ok", "tap Job", "tap btnProject", "pick lstItems Riverside", "back",
				"tap btnStart", "answer No", "tap People", "toggle Ana Admin off", "toggle Petr Pomocnik off", "tap btnStart1", "answer Yes", "answer No",
				"tap btnStart1", "answer Yes", "answer Yes", "answer Cancel", "show", "tap btnStart1", "answer Yes", "answer Yes", "answer No", "answer Ok", "show");

			Assert.Contains("Missing Entry | You must have a project set.", screen);
			Assert.Contains("Missing Entry | You didn't set a job, did you mean to leave it blank? [Yes] [No]", screen);
			Assert.Contains("Missing Personnel | You must have at least one person added. Would you like to add yourself?", screen);
			// Cancelling the personnel prompt leaves the page open, still off job, with nothing
			// sent.
			Assert.Contains("> answer Cancel\n> show\nPage: TimeClockAndMaterial \"Off Job at", screen);
			Assert.Contains("Submitted | Time and material has been sent to the server.", screen);
			Assert.Contains("Button btnStart: Start Job", screen.Substring(screen.LastIndexOf("> show", StringComparison.Ordinal)));
			var sent = Assert.Single(run.Server.State.Time.packages).package;
			// Mid-shift the package goes with lastOfShift false, and answering Yes to add yourself
			// leaves personnel id 1 only.
			Assert.Equal(("P-100", false, 1), (sent.projectID, sent.lastOfShift, sent.personnel.Single()));
			Assert.Equal("admin", Assert.Single(run.Server.State.Time.betweenJobs).user);
			var next = Assert.Single(Queue(run));
			// A new package stays queued with the same startOfShift, the same crew and no tasks,
			// so the shift carries on.
			Assert.Equal((sent.startOfShift, 1, 0), (next.startOfShift, next.personnel.Single(), next.tasks.Count));
		}

		[Fact]
		public void QueuedWhileTheServerIsDownAndSentWhenTheMenuFindsIt()
		{
			using var run = new ServerRun();
			// With validSetup false, tapping btnSave first logs in through Settings while the
			// server is still up.
			run.SetUp("tech", "tech", false);
			run.Run("tap btnSave", "answer Ok");
			// With the server stopped, the submit below cannot reach it and the package is queued
			// with ReadyToSend set.
			run.Server.Stop();
			Seed(run, "P-200", 0, new[] { 2 }, (2, 90));
			var offline = run.Run("answer Continue", "tap Time & Material", "show", "tap btnStart", "tap btnStart4", "answer Yes", "answer Yes", "answer Ok");

			Assert.Contains("Tabs: [Job] | Materials | Notes | Review", offline);
			Assert.Contains("Queued | Submission has been queued for later.", offline);
			Assert.True(Assert.Single(Queue(run)).ReadyToSend);
			// A new BackEnd on the same port and data folder matches the stored ServerIP and
			// SERVER_PORT, so the queued package reaches it.
			using var again = new BackEnd(run.Server.Port, run.Server.State.Folder);
			again.Start();
			// Returning to the menu lets it send the queue to the restarted server.
			var online = run.Run("tap About", "back", "wait");

			Assert.Contains("Sending 1 out of 1 time packages.", online);
			var sent = Assert.Single(again.State.Time.packages);
			Assert.Equal(("tech", "P-200", 2), (sent.user, sent.package.projectID, sent.package.personnel.Single()));
			Assert.Empty(Queue(run));
		}

		[Fact]
		public void UserNotSetUpAsPersonnelGetsASchedulingError()
		{
			using var run = new ServerRun();
			run.SetUp("tech", "tech", false);
			// The account's personnel id is changed before the app logs in, which brings up the
			// scheduling error below.
			run.Server.State.FindAccount("tech").personnelID = 99;

			Assert.Contains("Scheduling Error | You are not setup in CyleNia to be able to use this feature.", run.Run("tap btnSave", "answer Ok", "tap Time & Material"));
		}
	}
}
