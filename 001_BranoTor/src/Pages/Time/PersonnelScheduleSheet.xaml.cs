/*
 * Shows one employee's schedule as one row per day with that day's total time, and opens a
 * carousel of schedule forms for a chosen day or for adding time. Init groups the schedule items
 * by calendar date, sums the durations of the non-blank items, and appends a row for each day
 * whose total is not zero, in date order. The list is bound to the row collection in the
 * constructor, so rows appear as Init adds them. Init sets the employee that both carousel
 * handlers pass on, so it must run before they do.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Lists;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BranoTor.Pages.Time {
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class PersonnelScheduleSheet : ContentPage {
        ScheduleAndReview _parent;
        PersonnelEntry _emp;
        Dictionary<DateTime, List<ScheduleItem>> _scheduleSummary = new Dictionary<DateTime, List<ScheduleItem>> ();
        ObservableCollection<ScheduleSummaryObject> _summaryEntries = new ObservableCollection<ScheduleSummaryObject> ();

        public PersonnelScheduleSheet (ScheduleAndReview parent) {
            InitializeComponent ();
            _parent = parent;
            DataTemplate dt = new DataTemplate (typeof (DateTimeCell));
            dt.SetBinding (DateTimeCell.DateProperty, "Date");
            dt.SetBinding (DateTimeCell.TimeProperty, "Time");
            lstItems.ItemTemplate = dt;
            lstItems.ItemsSource = _summaryEntries;
            lstItems.SeparatorColor = Hue.ValnebexRed;
            lstItems.ItemSelected += LstItems_ItemSelected;
            lstItems.HasUnevenRows = true;
            btnRetrieve.Clicked += BtnRetrieve_Clicked;
            btnAdd.Clicked += BtnAdd_Clicked;
        }

        async void BtnAdd_Clicked (object sender, EventArgs e) {
            PermissionsList permissions = await Globals.getPermissionsList ();
            // Only users whose permissions list has Admin set may add time here; everyone else
            // gets a message and no page is opened.
            if (!permissions.Admin) {
                await Popup.ShowMessage ("Permissions To Low", "Only a foreman can add time this way. Check the settings in Vi-Serve if you are supposed to be a foreman.", "Ok");
                return;
            }
            ScheduleCarousel page = new ScheduleCarousel ();
            await page.Init (_parent.Employees, _parent.Sil, _emp, null, _parent);
            // When every form already holds time, Add is called with the last form's start and
            // personnel id before the page is shown.
            if (!page.Forms.Any (x => x.IsBlank)) {
                await page.Add (page.Forms.Last ().start, page.Forms.Last ().personnelID);
            }
            await Navigation.PushAsync (page);
        }

        async void LstItems_ItemSelected (object sender, SelectedItemChangedEventArgs e) {
            if (e.SelectedItem == null)
                return;
            ScheduleCarousel page = new ScheduleCarousel ();
            await page.Init (_parent.Employees, _parent.Sil, _emp, (e.SelectedItem as ScheduleSummaryObject).StartDate, _parent);
            await Navigation.PushAsync (page);
            // Clearing the selection lets the same row be tapped again; the null check above stops
            // this reset from opening another page.
            lstItems.SelectedItem = null;
        }

        async void BtnRetrieve_Clicked (object sender, EventArgs e) {
            await _parent.RetrieveEmployees ();
        }

        public async Task Init (PersonnelEntry emp, ScheduleItemListEntry schedule) {
            _emp = emp;
            Title = emp.name;
            // A null or empty schedule still sets the employee and title but adds no rows.
            if (schedule == null || schedule.items.Count < 1) {
                return;
            }
            foreach (var item in schedule.items) {
                if (!_scheduleSummary.ContainsKey (item.start.Date)) {
                    _scheduleSummary.Add (item.start.Date, new List<ScheduleItem> { item });
                } else {
                    _scheduleSummary[item.start.Date].Add (item);
                }
            }
            foreach (var day in _scheduleSummary.OrderBy (x => x.Key).ToArray ()) {
                TimeSpan time = new TimeSpan ();
                foreach (var entry in day.Value) {
                    // Blank entries add nothing, so a day made only of blank entries totals zero
                    // and gets no row.
                    if (!entry.IsBlank)
                        time = time.Add (entry.end - entry.start);
                }
                if (time.TotalSeconds != 0) {
                    // Items of 08:00–12:00 and 13:00–17:30 on one day total 8:30, shown with the
                    // date and short weekday as the row's label.
                    _summaryEntries.Add (new ScheduleSummaryObject (day.Key.ToString ("dd MMMM, ddd"), time.ToString (@"h\:mm"), day.Key));
                }
            }
        }
    }
}
