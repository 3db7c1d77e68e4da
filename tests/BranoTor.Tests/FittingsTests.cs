/*
 * Drives the device through the fitting screens of a job set up by JobsTests.WithJob, then checks
 * the printed screens, the saved job file and the server's stored jobs. Each test passes a script
 * of user actions to one Run call and reads the result in the text it returns. Splitting that text
 * on "> show" gives one piece per show, where index n is everything printed after the nth show and
 * index 0 is what came before the first. The Duct helper builds fitting XML that WithJob embeds in
 * job 77, so tests can start with fittings already in place.
 */
using System.Linq;
using Xunit;
using static BranoTor.Tests.JobsTests;

namespace BranoTor.Tests
{
	public class FittingsTests
	{
		// A "Straight Duct" of the seeded presets (setup 0) with the given width.
		static string Duct(string width) => "<fitting program=\"STRAIGHT\" name=\"Straight Duct\" library=\"Rectangular\" fittingImage=\"straight.png\" fittingImageFolder=\"Rect\" setup=\"0\" Code=\"SD\">"
			+ $"<entries><sdEntry key=\"[Quantity]\" value=\"2\" /><sdEntry key=\"E1D1\" value=\"{width}\" /><sdEntry key=\"E1D2\" value=\"8\" /><sdEntry key=\"Length\" value=\"60\" /></entries></fitting>";

		[Fact]
		public void AddFittingsFromTwoLibrariesThroughTheWizard()
		{
			using var s = WithJob();

			// Adds a Round Reducer with Save and Next, then a Rectangular Elbow whose angle is
			// changed from 90 to 45 before Save. Each show captures the tab page, the empty entry
			// form and the job's final list.
			var screen = s.Run("wait", "tap btnJobInProcess", "tap btnAddFitting", "show", "tap Round", "pick lstItems Reducer", "show", "type Large 14", "type Small 10", "tap btnSaveAndNext",
				"pick lstItems Elbow", "type Width 12", "type Depth 8", "tap 90", "pick lstItems 45", "tap btnSave", "show");

			var shows = screen.Split("> show");
			Assert.Contains("Page: SelectFittingTabPage \"Add Fitting\"\nTabs: [Rectangular] | Round\nListView lstItems: 2 items\n  1. Straight Duct\n  2. Elbow\n", shows[1]);
			Assert.Contains("Page: LinearFittingEntryWithPicture \"Reducer\"", shows[2]);
			Assert.Contains("Label txtFittingCount: 1 of 1", shows[2]);
			// A new Reducer starts with quantity 1 and "?" in both diameters, so the entry page
			// shows them as unset until typed.
			Assert.Contains("Image: round_reducer.png\nLabel: Quantity\nEntry: \"1\"\nLabel: Large Diameter\n(E1D1)\nEntry: \"?\"\nLabel: Small Diameter\n(E2D1)\nEntry: \"?\"\nLabel: Notes\nEditor: \"\"", shows[2]);
			Assert.Contains("[page] SelectFittingTabPage: Add Fitting [Rectangular]", shows[2]);
			// Each list line reads number | name | quantity | details. The Elbow's ends print as
			// width x depth, and the picked angle prints as its Span.
			Assert.Contains("ListView lstFittings: 2 items\n  1. 1 | Reducer | 1 | End1: 14\nEnd2: 10\n  2. 2 | Elbow | 1 | End1: 12 x 8\nSpan (Angle): 45\n", shows[3]);
			var job = Job77(s);
			Assert.Contains("<sdEntry key=\"E2D1\" value=\"10\" />", job);
			Assert.Contains("<sdEntry key=\"Span\" value=\"45\" />", job);
		}

		[Fact]
		public void EditCopyAndDeleteFromTheListAndFromTheEntryMenu()
		{
			using var s = WithJob(fittings: Duct("12"));

			// The width goes from 12 to 20 through Edit. Copy from the list adds a second duct,
			// which is then deleted after its Yes confirmation. The remaining duct is copied and
			// deleted again, this time through btnMenu on its entry page.
			var screen = s.Run("wait", "tap btnJobInProcess", "pick lstFittings Straight Duct", "answer Edit Fitting", "type Width 20", "tap btnSave",
				"pick lstFittings Straight Duct", "answer Copy Fitting", "show", "pick lstFittings 2 | Straight Duct", "answer Delete", "answer Yes", "show",
				"pick lstFittings Straight Duct", "answer Edit Fitting", "tap btnMenu", "answer Copy Fitting", "show", "tap btnMenu", "answer Delete", "answer Yes", "show");

			var shows = screen.Split("> show");
			Assert.Contains("ListView lstFittings: 2 items\n  1. 1 | Straight Duct | 2 | Gauge: 24\nEnd1: 20 x 8\nLength: 60\nLiner: None\n  2. 2 | Straight Duct | 2 | Gauge: 24\nEnd1: 20 x 8\n", shows[1]);
			Assert.Contains("[alert] Delete Fitting | Are you sure? [Yes] [No]", shows[1]);
			Assert.Contains("ListView lstFittings: 1 items", shows[2]);
			Assert.Contains("Page: LinearFittingEntryWithPicture \"Straight Duct\"", shows[3]);
			Assert.Contains("[page] JobTabPage: Test run [Fittings]", shows[3]);
			Assert.Contains("ListView lstFittings: 1 items\n  1. 1 | Straight Duct | 2 | Gauge: 24\nEnd1: 20 x 8", shows[4]);
			// Both copy paths, from the list and from the entry menu, must each raise one
			// "Copied!" toast.
			Assert.Equal(2, screen.Split("[toast] Copied!").Length - 1);
			// Both copies were deleted, so the saved file keeps exactly one fitting element.
			Assert.Single(Job77(s).Split("<fitting ").Skip(1));
		}

		[Fact]
		public void View3DShowsTheFourPicturesFromTheServer()
		{
			using var s = WithJob(fittings: Duct("12"));

			var screen = s.Run("wait", "tap btnJobInProcess", "pick lstFittings Straight Duct", "answer 3D View", "wait", "show");

			Assert.Contains("Page: View3D \"Straight Duct\"\nImage imgTop: stream\nImage imgSide: stream\nImage imgEnd: stream\nImage imgIso: stream\n", screen);
		}

		[Fact]
		public void AFittingWithAMandatoryEntryStillUnsetIsNotSent()
		{
			using var s = WithJob(fittings: Duct("?"));

			// Width "?" stays unset, so the transmit must leave the server without job 77 and keep
			// the local file untransmitted.
			s.Run("wait", "tap btnJobInProcess", "tap btnTransmit1", "wait");

			Assert.DoesNotContain(s.Server.State.Jobs.jobs, j => j.job.uid == 77);
			Assert.Contains("transmitted=\"false\"", Job77(s));
		}

		[Fact]
		public void AFittingTheServerCannotCalculateAsksToContinue()
		{
			using var s = WithJob(fittings: Duct("12") + Duct("0"));

			// The second duct has width 0. The first transmit is declined with No, which should
			// end in Transmission Failed. The second is confirmed with Yes and should send both
			// fittings.
			var screen = s.Run("wait", "tap btnJobInProcess", "tap btnTransmit1", "answer No", "wait", "tap btnTransmit1", "answer Yes", "wait");

			// The "Continue?" alert names the fitting by its position (#2) and quotes the rejected
			// value. It must appear once for each of the two transmits.
			Assert.Equal(2, screen.Split("[alert] Fitting Error | Fittings won't calculate. Fitting #2 (Straight Duct): Width must be a number above 0, not \"0\".\nContinue? [Yes] [No]").Length - 1);
			Assert.Contains("[notification] Transmission Failed", screen);
			Assert.Contains("[notification] Transmission Succeeded", screen);
			var job = s.Server.State.Jobs.jobs.Single(j => j.job.uid == 77).job;
			Assert.Equal(new[] { "12", "0" }, job.fittings.Select(f => f.entry["E1D1"]));
			// The server stores the quantity 2 from the XML together with metal gauge 24, which
			// the given XML does not carry.
			Assert.All(job.fittings, f => Assert.Equal(("STRAIGHT", "2", "24"), (f.program, f.entry["[Quantity]"], f.entry["[Metal]"])));
		}
	}
}
