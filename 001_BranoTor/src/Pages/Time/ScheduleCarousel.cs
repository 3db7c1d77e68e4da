/*
 * Shows one employee's time cards for a single day as carousel pages, each a ScheduleEntryForm
 * over a ScheduleItem that lives in the shared LoadedSchedule. Init must run first: it stores the
 * employees, schedule and parent and fixes the day, then LoadPages fills the pages. Add puts a new
 * card into both the schedule and the carousel, and AddPage renumbers every page. Transmit checks
 * the changed cards, looks for overlaps among the person's cards, sends and stores the schedule,
 * and on a conflict asks the user and retries with the checks turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.ScheduleConflictExceptions;
using BranoTor.Utilities;

namespace BranoTor
{
    // The time cards of one employee on one day, a ScheduleEntryForm page each ("n of m").
    public class ScheduleCarousel : CarouselPage
    {
        DateTime _day;

        public string SelectedName { get; private set; }
        public IList<PersonnelEntry> Employees { get; private set; }
        public IEnumerable<int> empIDs => Employees.Select(x => x.id);
        public ScheduleItemList LoadedSchedule { get; private set; }
        public Pages.ScheduleAndReview ScheduleAndReviewParent { get; private set; }
        /// <summary>
        /// Built from the pages, so it covers only the cards shown for the current employee and
        /// day, not the whole schedule.
        /// </summary>
        public List<ScheduleItem> Forms => Children.Cast<ScheduleEntryForm>().Select(x => x.Si).ToList();

        // start: the day to show (null: today).
        public async Task Init(List<PersonnelEntry> employees, ScheduleItemList sil, PersonnelEntry emp, DateTime? start, Pages.ScheduleAndReview parent)
        {
            Employees = employees;
            LoadedSchedule = sil;
            ScheduleAndReviewParent = parent;
            // Dropping the time part lets the day comparisons below match whole days.
            _day = (start ?? DateTime.Today).Date;
            await LoadPages(emp);
        }

        // Shows emp's cards of the day; with none, a new blank card (admins) or a read-only template.
        public async Task LoadPages(PersonnelEntry emp)
        {
            SelectedName = Title = emp.name;
            Children.Clear();
            foreach (var si in Entry(emp.id).items.Where(x => x.start.Date == _day).OrderBy(x => x.start).ToList())
                await AddPage(si);
            if (Children.Count > 0)
                return;
            // An admin gets a blank card starting at the employee's startTime time of day on the
            // shown day, for example 07:30 of that day.
            if ((await Globals.getPermissionsList()).Admin)
                await Add(_day + emp.startTime.TimeOfDay, emp.id);
            else
            {
                // The template item goes to a page only and is never added to the schedule's
                // entries.
                var page = await AddPage(new ScheduleItem { personnelID = emp.id, start = _day, end = _day });
                page.SetAsTemplate();
                page.isBlank = true;
            }
        }

        // Adds a blank card after the person's last card of start's day (or from start), by the person's shift times.
        public async Task Add(DateTime start, int personnelID)
        {
            var entry = Entry(personnelID);
            // Picks the card of that day with the latest end that is not before start. With cards
            // 08:00-12:00 and 13:00-16:00, a start of 07:00 picks the 13:00-16:00 card. A start of
            // 17:00 finds none, so a placeholder ending at 17:00 is used.
            var after = entry.items.Where(x => x.start.Date == start.Date && x.end >= start).OrderBy(x => x.end).LastOrDefault() ?? new ScheduleItem { end = start };
            // dirty marks the card for Transmit.
            var si = new ScheduleItem { dirty = true, transmitted = false };
            await si.ScheduleItemAsync(personnelID, after);
            entry.items.Add(si);
            var page = await AddPage(si);
            page.SetEditMode(true, true);
            CurrentPage = page;
        }

        // Two live cards whose times overlap.
        public bool CheckConflict(ScheduleItem a, ScheduleItem b) => a != b && !a.deleted && !b.deleted && !a.IsBlank && !b.IsBlank && a.start < b.end && b.start < a.end;

        // Sends the schedule's changed cards (SAVE SCHEDULE); asks first when a card of the day overlaps another, unless ignoreConflicts.
        public async Task<bool> Transmit(bool ignoreConflicts)
        {
            // Only changed, live, non-blank cards on the visible pages are sent through the
            // checks.
            var cards = Forms.Where(x => x.dirty && !x.deleted && !x.IsBlank).ToList();
            // A single card without a job or task stops the whole transmission before any conflict
            // check.
            if (cards.Any(x => x.jobID == 0 || x.taskID == 0))
            {
                await Popup.ShowMessage("Incomplete Time Card", "Select a project and a task on every card before transmitting.", "Ok");
                return false;
            }
            try
            {
                foreach (var si in cards)
                {
                    // The check covers every card of that person in the loaded schedule, not only
                    // the visible ones. Times overlap only when each starts before the other ends,
                    // so 08:00-12:00 and 12:00-13:00 do not conflict.
                    var other = ignoreConflicts ? null : Entry(si.personnelID).items.FirstOrDefault(x => CheckConflict(x, si));
                    if (other != null)
                        throw other.dirty ? new ConflictException(other, si) : (Exception)new OriginalConflictException(other, si);
                }
                Popup.ShowLoading("Transmitting");
                await Server.sendSchedule();
                await Globals.setSchedule(LoadedSchedule);
                Popup.HideLoading();
                // Success is read from the schedule: any card of any employee still dirty and
                // holding a job and task counts as failure.
                if (!LoadedSchedule.items.Any(e => e.items.Any(x => x.dirty && x.jobID != 0 && x.taskID != 0)))
                    return true;
                await Popup.ShowMessage("Transmission Failed", "The schedule could not be sent. Try again later.", "Ok");
                return false;
            }
            catch (ConflictException ex)
            {
                // Both catches use AskConflict and differ only in the wording.
                return await AskConflict(ex.newItem, ex.oldItem, "another new card");
            }
            catch (OriginalConflictException ex)
            {
                return await AskConflict(ex.newItem, ex.oldItem, "a transmitted card");
            }
        }

        /// <summary>
        /// A false answer ends with false. A true answer reruns Transmit with every overlap check
        /// skipped, but job and task are still required.
        /// </summary>
        async Task<bool> AskConflict(ScheduleItem card, ScheduleItem other, string what) =>
            await Popup.ShowMessage("Schedule Conflict", $"The card {card.start:g} - {card.end:t} overlaps {what} ({other.start:g} - {other.end:t}). Transmit anyway?", "Yes", "No") && await Transmit(true);

        /// <summary>
        /// Creates and adds an empty entry when the person has none, so callers never get null and
        /// the schedule can gain an entry from a lookup alone.
        /// </summary>
        ScheduleItemListEntry Entry(int personnelID)
        {
            var entry = LoadedSchedule.items.FirstOrDefault(x => x.personnelID == personnelID);
            if (entry == null)
                LoadedSchedule.items.Add(entry = new ScheduleItemListEntry { personnelID = personnelID });
            return entry;
        }

        async Task<ScheduleEntryForm> AddPage(ScheduleItem si)
        {
            var page = new ScheduleEntryForm(this);
            await page.Init(si);
            Children.Add(page);
            // Every page is renumbered after each addition so the "n of m" counts stay right.
            for (int i = 0; i < Children.Count; i++)
                ((ScheduleEntryForm)Children[i]).SetCount(i + 1, Children.Count);
            return page;
        }
    }
}
