/*
 * Builds a tabbed schedule review for a set of personnel. Init picks that set from the admin
 * permission and saved preferences, asks the server for their schedule a week ahead, stores any
 * reply locally, reads the stored copy back and then rebuilds one sheet tab per employee.
 * RetrieveEmployees lets admins change the set through a MultiSelect page whose submit callback
 * saves the choice and reruns Init, while non-admins go straight to Init. Employees and Sil are
 * public, and each sheet is given this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.Pages.Time;
using BranoTor.Utilities;

namespace BranoTor.Pages {
    // Schedule review: one PersonnelScheduleSheet tab per chosen employee (the logged user; admins pick them through MultiSelect).
    public class ScheduleAndReview : TabbedPage {
        public List<PersonnelEntry> Employees { get; private set; } = new List<PersonnelEntry> ();
        public ScheduleItemList Sil { get; private set; }

        public ScheduleAndReview () {
            Title = "Schedule";
        }

        // Retrieves the schedule of the chosen employees (schedule.dat keeps it when offline) and shows their sheets.
        public async Task Init () {
            var prefs = Globals.GetPreferences ();
            var admin = (await Globals.getPermissionsList ()).Admin;
            // Only admins with a saved selection see those ids, for example [3, 7]. Non-admins,
            // and admins with nothing saved, see only their own user id.
            var ids = admin && prefs.lastSearchPersonnel.Count > 0 ? prefs.lastSearchPersonnel : new List<int> { await Globals.GetMyUserID () };
            var personnel = (await Globals.getPersonnelList ()).personnel;
            Employees = personnel.Where (x => ids.Contains (x.id)).ToList ();
            // When no personnel id matches, admins fall back to every employee. Non-admins keep an
            // empty list, which brings up the message at the end.
            if (Employees.Count == 0 && admin)
                Employees = personnel.ToList ();
            Popup.ShowLoading ("Retrieving Schedule");
            // A null reply leaves the stored schedule as it was, so Sil below is then the last
            // saved copy.
            var sil = await Server.retrieveSchedule (Employees.Select (x => x.id).ToList (), DateTime.Today.AddDays (7), true);
            if (sil != null)
                await Globals.setSchedule (sil);
            Sil = await Globals.getSchedule ();
            Popup.HideLoading ();
            // The index of the selected tab is taken before the tabs are cleared, so the same
            // position is selected again after the rebuild if it still exists.
            var current = Children.IndexOf (CurrentPage);
            Children.Clear ();
            foreach (var emp in Employees) {
                var sheet = new PersonnelScheduleSheet (this);
                // The sheet gets null when the schedule holds no entry for this employee.
                await sheet.Init (emp, Sil.items.FirstOrDefault (x => x.personnelID == emp.id));
                Children.Add (sheet);
            }
            if (current >= 0 && current < Children.Count)
                CurrentPage = Children[current];
            if (Employees.Count == 0)
                await Popup.ShowMessage ("Scheduling Error", "You are not setup in CyleNia to be able to use this feature. Make sure that your username is assigned to a schedule personnel.", "Ok");
        }

        // Retrieve: admins first choose the employees (remembered in lastSearchPersonnel).
        public async Task RetrieveEmployees () {
            if (!(await Globals.getPermissionsList ()).Admin) {
                await Init ();
                return;
            }
            // The callback overwrites the saved selection before calling Init, so Init reads the
            // new ids. The current employees come preselected.
            var ms = new MultiSelect (async list => {
                var prefs = Globals.GetPreferences ();
                prefs.lastSearchPersonnel = list.Select (x => x.id).ToList ();
                prefs.Save ();
                await Init ();
            }, false, Employees.Select (x => x.id).ToList ());
            ms.Title = "Employees";
            ms.SetSubmitText ("Retrieve");
            await Navigation.PushAsync (ms);
        }
    }
}
