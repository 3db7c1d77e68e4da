/*
 * Tests the Add Note and Note Browser pages against a server whose notes list can be seeded or
 * whose handlers can be replaced. CurrentJob makes the server's seeded job the device's current
 * job, so the note pages start from its project, job and customer. Lists pulls the printed note
 * list out of each show, so whole lists can be compared. Two tests also replace server handlers:
 * one records every note request and one reports an older build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BranoTor.Objects;
using BranoTor.ServerStandIn;
using Xunit;

namespace BranoTor.Tests
{
	public class NotesTests
	{
		// Makes the server's seeded job 1 (project P-100) the device's current job, its customer [1] typed by name on the job sheet.
		static void CurrentJob(ServerRun s)
		{
			Directory.CreateDirectory(s.Device.DataFile("jobs"));
			File.WriteAllText(s.Device.DataFile("jobs/1001"), Xml.Write(s.Server.State.Jobs.jobs[0].job).Replace("[1]: Riverside Health", "Riverside Health"));
			s.SetUp("admin", "admin", true, ("CurrentJobFile", "jobs/1001"));
		}

		/// <summary>
		/// Each tuple gives text, project, job, customer, category group and category. Personnel is
		/// always -1, and the entry time is fixed so the printed list lines do not change between
		/// runs.
		/// </summary>
		static void Seed(ServerRun s, params (string text, int project, int job, int customer, int group, int category)[] notes)
		{
			s.Server.State.Notes.Notes.AddRange(notes.Select(n => new Note { Content = n.text, ProjectID = n.project, JobID = n.job, PersonnelID = -1,
				CustomerID = n.customer, CategoryGroupID = n.group, CategoryID = n.category, EnteredBy = "BranoTor/tech", DateEntered = new DateTime(2024, 3, 4, 9, 30, 0) }));
		}

		// The note list each "show" printed, as its item lines.
		static string[] Lists(string screen)
		{
			// Takes each show's text from "ListView LstNotes" up to the next "\n> " prompt and
			// trims it. A show without that list makes IndexOf return -1 and Substring throw.
			return screen.Split("> show").Skip(1).Select(p => p.Substring(p.IndexOf("ListView LstNotes", StringComparison.Ordinal)).Split("\n> ")[0].Trim()).ToArray();
		}

		[Fact]
		public void AddNoteStartsFromTheCurrentJobAndTransmitsThePickedValues()
		{
			using var s = new ServerRun();
			CurrentJob(s);

			// The page starts filled from the current job. Clearing the project empties it and
			// disables Job. The test then picks every field, types the comments and saves.
			var screen = s.Run("tap Add Note", "wait", "show", "tap BtnClearProject", "show", "tap btnProject", "pick lstItems Riverside Clinic",
				"tap btnJob", "pick lstItems Clinic supply ducts", "tap btnEmployee", "pick lstItems Tomas", "tap btnCategoryGroup", "pick lstItems Office",
				"tap btnCategory", "pick lstItems Billing", "type txtComments Invoice the extra dampers", "tap btnSave", "wait", "show");

			var shows = screen.Split("> show");
			Assert.Contains("Button btnProject: Riverside Clinic", shows[1]);
			Assert.Contains("Dropdown btnJob: Clinic supply ducts", shows[1]);
			Assert.Contains("Dropdown btnCustomer: Riverside Health", shows[1]);
			Assert.Contains("Button btnProject: Select...", shows[2]);
			Assert.Contains("Dropdown btnJob: Select... (disabled)", shows[2]);
			Assert.Contains("[loading] Transmitting", shows[2]);
			Assert.Contains("Page: MainMenu", shows[3]);
			var note = Assert.Single(s.Server.State.Notes.Notes);
			// The saved note gets ID 1 and the picked ids, with EnteredBy taken from the logged-in
			// admin. It is also written to notes.xml in the server's folder.
			Assert.Equal((1, "Invoice the extra dampers", 1, 1, 1, 2, 2, 3, "BranoTor/admin"), (note.ID, note.Content, note.ProjectID, note.JobID, note.CustomerID,
				note.PersonnelID, note.CategoryGroupID, note.CategoryID, note.EnteredBy));
			Assert.Contains("<Content>Invoice the extra dampers</Content>", File.ReadAllText(Path.Combine(s.Server.State.Folder, "notes.xml")));

			RemainingJobsTests.InApp(s.Device.DataHome, () =>
			{
				// A note sent straight through the app's own code must leave no open connection
				// and reach the server as a second note.
				Server.TransmitNote(new Note { Content = "Second visit", ProjectID = 1, JobID = -1, CustomerID = -1, PersonnelID = -1, CategoryGroupID = -1, CategoryID = -1 }).Wait();
				Assert.Empty(Server.OpenConnections);
			});
			Assert.Equal(2, s.Server.State.Notes.Notes.Count);
		}

		[Fact]
		public void NoteBrowserStartsOnTheCurrentJobAndTheFilterPanelChangesTheProject()
		{
			using var s = new ServerRun();
			CurrentJob(s);
			// Only the first note matches project 1, job 1 and customer 1. The second matches
			// project 2 with customer 2, and the third has project 1 but customer 2.
			Seed(s, ("Duct hangers short", 1, 1, 1, 1, 1), ("Gym floor protected", 2, -1, 2, 2, 3), ("Dampers for the school", 1, 1, 2, 2, 3));

			var screen = s.Run("tap Note Browser", "wait", "show", "tap BtnFilter", "show", "tap btnProject", "pick lstItems Northside", "tap btnCustomer", "pick lstItems Northside", "show");

			var shows = screen.Split("> show");
			// The filter panel is hidden until BtnFilter is tapped.
			Assert.DoesNotContain("PnlFilter", shows[1]);
			Assert.Contains("Dropdown btnProject: [P-100]: Riverside Clinic", shows[2]);
			Assert.Contains("Dropdown btnJob: Clinic supply ducts", shows[2]);
			Assert.Contains("Dropdown btnCustomer: Riverside Health", shows[2]);
			// The list before and after opening the filter panel shows the current job's note.
			// After picking the second project and its customer it shows only the second note.
			Assert.Equal(new[] { "ListView LstNotes: 1 items\n  1. Duct hangers short | BranoTor/tech | 03/04/2024 09:30:00",
				"ListView LstNotes: 1 items\n  1. Duct hangers short | BranoTor/tech | 03/04/2024 09:30:00",
				"ListView LstNotes: 1 items\n  1. Gym floor protected | BranoTor/tech | 03/04/2024 09:30:00" }, Lists(screen));
		}

		[Fact]
		public void NoteBrowserSendsTheChosenCustomerCategoryGroupCategoryProjectAndJob()
		{
			using var s = new ServerRun();
			s.SetUp("admin", "admin");
			var sent = new List<string>();
			// Records each request's project, job, personnel, customer, category group and
			// category after the handler's gate. The list is locked because requests may be
			// handled on different threads. Every request gets an empty result.
			s.Server.Handlers["NOTE LIST"] = c =>
			{
				c.Gate("SEND NOTE REQUEST");
				var r = c.ReadObject<NoteListRequest>();
				lock (sent) sent.Add($"{r.ProjectID} {r.JobID} {r.PersonnelID} {r.CustomerID} {r.CategoryGroupID} {r.CategoryID}");
				c.SendObject(new NoteListResult { Notes = new List<Note>() });
			};

			s.Run("tap Note Browser", "wait", "tap btnCustomer", "pick lstItems City of Brano", "tap btnCategoryGroup", "pick lstItems Field", "tap btnCategory",
				"pick lstItems Progress", "tap btnCategoryGroup", "pick lstItems Office", "tap btnProject", "pick lstItems Riverside Clinic", "tap btnJob", "pick lstItems Clinic supply ducts");

			// -1 marks an unset filter, and each pick sends one request. Customer sets 3, group
			// Field sets 1 and category Progress sets 2. Changing the group to Office sets 2 and
			// clears the category back to -1, and then project and job each become 1.
			Assert.Equal(new[] { "-1 -1 -1 -1 -1 -1", "-1 -1 -1 3 -1 -1", "-1 -1 -1 3 1 -1", "-1 -1 -1 3 1 2", "-1 -1 -1 3 2 -1", "1 -1 -1 3 2 -1", "1 1 -1 3 2 -1" }, sent);
		}

		[Fact]
		public void AddNoteWithEmptyCommentsJustCloses()
		{
			using var s = new ServerRun();
			s.SetUp("admin", "admin");
			// An empty package file is put in the device's data folder before the run. The run
			// must then print no "! " lines.
			File.WriteAllText(s.Device.DataFile("timematerialpkgs.dat"), "");

			var screen = s.Run("tap Add Note", "tap btnSave", "wait", "show");

			Assert.Contains("Page: MainMenu", screen.Split("> show")[1]);
			Assert.DoesNotContain("Transmitting", screen);
			Assert.DoesNotContain("! ", screen);
			Assert.Empty(s.Server.State.Notes.Notes);
		}

		[Fact]
		public void AnOlderServerBlocksBothNoteButtons()
		{
			using var s = new ServerRun();
			s.SetUp("admin", "admin");
			// Every build query is answered with a fixed build number. Both note buttons must
			// treat it as too old.
			s.Server.Handlers["ANDROID BUILD"] = c => { c.SendObject(5056); c.Finish(); };

			var screen = s.Run("tap Add Note", "answer Ok", "tap Note Browser", "show");

			// Each button must show the update alert once and open no note page.
			Assert.Equal(2, screen.Split("[alert] Server Update Required | Your server needs updated to enable this feature. [Ok]").Length - 1);
			Assert.DoesNotContain("[page] AddNote", screen);
			Assert.DoesNotContain("[page] NoteBrowser", screen);
		}
	}
}
