/*
 * Tests the schedule screens against cards placed in the server's State: reviewing chosen
 * employees' days with their hours, opening a day's cards for edit, adding a card and copying it
 * to other employees before transmitting, and the limits for non-admin users and approved cards.
 * Card adds a card for today to the server, and Day matches the format of day rows in the list.
 */
using System;
using System.IO;
using System.Linq;
using BranoTor.Lists;
using BranoTor.Objects;
using Xunit;

namespace BranoTor.Tests
{
	public class ScheduleTests
	{
		/// <summary>
		/// Today's date in the day-row format used by the schedule list, so its value changes with
		/// the run date.
		/// </summary>
		static readonly string Day = DateTime.Today.ToString("dd MMMM, ddd");

		// A transmitted card of today (project 1, job 1, task 1) held by the server.
		static void Card(ServerRun run, int id, int person, int from, int to, bool approved = false)
		{
			// Each call adds a new list entry holding only this card, even when the person already
			// has one.
			run.Server.State.Schedule.items.Add(new ScheduleItemListEntry { personnelID = person, items = { new ScheduleItem { id = id, personnelID = person,
				jobID = 1, SubJobID = 1, taskID = 1, start = DateTime.Today.AddHours(from), end = DateTime.Today.AddHours(to), Approved = approved } } });
		}

		[Fact]
		public void ReviewRetrievesTheChosenEmployeesAndShowsTheirDaysWithHours()
		{
			using var run = new ServerRun();
			run.SetUp("admin", "admin");
			// A 6:00 to 14:00 card for employee 2 shows as 8:00 hours on that day's row.
			Card(run, 7, 2, 6, 14);

			var screen = run.Run("tap btnSchedule", "wait", "tap btnRetrieve", "toggle Tomas Technik on", "tap btnSet", "wait", "tap Tomas Technik", "show");

			Assert.Contains("Tabs: Ana Admin | [Tomas Technik]", screen);
			Assert.Contains($"1. {Day} | 8:00", screen);
			// The chosen employees are remembered as IDs joined by |.
			Assert.Contains("key=\"LASTPERSONNELSEARCH\" value=\"1|2\"", File.ReadAllText(run.Device.DataFile("preferences.xml")));
			Assert.Contains("id=\"7\" personnelID=\"2\"", File.ReadAllText(run.Device.DataFile("schedule.dat")));
		}

		[Fact]
		public void TappingADayOpensItsCardsForEditWithTheLongShiftWarningAndAddsAnother()
		{
			using var run = new ServerRun();
			run.SetUp("admin", "admin");
			Card(run, 3, 1, 7, 11);

			// Moving the 7:00 card's end to 20:00 makes a 13-hour shift, which brings the Long
			// Shift Warning. Cancel Edit then restores 11:00 and disables the field.
			var screen = run.Run("tap btnSchedule", "wait", "pick lstItems " + Day, "wait", "show", "tap btnMenu", "answer Edit", "answer Yes",
				"tap btnEndTime", "answer 20:00", "answer Ok", "show", "tap btnMenu", "answer Cancel Edit", "wait", "show", "tap btnMenu", "answer Add", "wait", "show");

			Assert.Contains("txtCount: 1 of 1", screen);
			Assert.Contains("btnProject: [P-100]: Riverside Clinic (disabled)", screen);
			Assert.Contains("btnTask: Install (disabled)", screen);
			Assert.Contains("[alert] Confirm Edit", screen);
			Assert.Contains("[alert] Long Shift Warning", screen);
			Assert.Contains("btnEndTime: 20:00", screen);
			// Splitting on "> show" puts the text after the third show at index 3, which is the
			// page after Cancel Edit.
			Assert.Contains("btnEndTime: 11:00 (disabled)", screen.Split("> show")[3]);
			Assert.Contains("txtCount: 2 of 2", screen);
		}

		[Fact]
		public void AddedCardCopiedToTheFreeEmployeeOnlyIsTransmittedAndReviewed()
		{
			using var run = new ServerRun();
			// The saved search adds employee 5, who already has an 8:00 to 10:00 card.
			run.SetUp("admin", "admin", true, ("LASTPERSONNELSEARCH", "1|2|5"));
			Card(run, 4, 5, 8, 10);

			var screen = run.Run("tap btnSchedule", "wait", "tap btnAdd", "wait", "tap btnProject", "pick lstItems Riverside", "wait", "tap btnJob", "wait",
				"pick lstItems Clinic", "wait", "tap btnTask", "pick lstItems Install", "wait", "tap btnMenu", "answer Copy To", "wait", "tap btnSet", "wait",
				"tap btnTransmit", "wait", "show");

			var cards = run.Server.State.Schedule.items.SelectMany(e => e.items).ToList();
			// Copy To gave the card only to employees 1 and 2, so employee 5 keeps just card 4,
			// and the server numbered the new cards 5 and 6.
			Assert.Equal(new[] { 1, 2, 5 }, cards.Select(x => x.personnelID).OrderBy(x => x));
			Assert.Equal(new[] { 4, 5, 6 }, cards.Select(x => x.id).OrderBy(x => x));
			// The new cards share job, subjob, task and a 7:00 start, and are no longer dirty
			// after transmission.
			Assert.All(cards.Where(x => x.personnelID < 5), x => Assert.True(x.jobID == 1 && x.SubJobID == 1 && x.taskID == 1 && x.start == DateTime.Today.AddHours(7) && !x.dirty));
			Assert.Contains("Tabs: [Ana Admin] | Tomas Technik | Petr Pomocnik", screen);
			Assert.Contains($"1. {Day} | 8:30", screen);
			Assert.Contains("dirty=\"false\"", File.ReadAllText(run.Device.DataFile("schedule.dat")));
		}

		[Fact]
		public void NonAdminCannotAddAndAnApprovedCardCannotBeEdited()
		{
			using var run = new ServerRun();
			run.SetUp("tech", "tech", false);
			Card(run, 9, 2, 6, 14, true);

			// The settings login is saved first as a non-admin; Add is then refused, and the
			// approved card cannot be edited.
			var screen = run.Run("tap btnSave", "answer Ok", "wait", "tap btnSchedule", "wait", "tap btnAdd", "answer Ok", "pick lstItems " + Day, "wait", "show", "tap btnMenu", "answer Edit", "answer Ok");

			Assert.Contains("[alert] Permissions To Low", screen);
			Assert.Contains("tglApproved: on", screen);
			Assert.Contains("[alert] Unable to Edit", screen);
			Assert.DoesNotContain("Confirm Edit", screen);
		}
	}
}
