/*
 * Lists the fittings of one library and opens the chosen fitting in a linear entry page. Init
 * fills fittings and fittingNames in the same order, so a row's index in the names finds its
 * fitting. Selecting a row loads the fitting through Fitting.FittingAsync, retrying once after 500
 * ms. It then removes ParentPage from the navigation stack and pushes the picture or plain entry
 * page, depending on a preference.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BranoTor.Objects;
using BranoTor.Lists;
using BranoTor.Utilities;

namespace BranoTor
{
    public partial class FittingListPage : ContentPage
    {
        /// <summary>
        /// Shown names, index-aligned with fittings; a repeated name resolves to the first fitting
        /// with that name because IndexOf finds the first match.
        /// </summary>
        ObservableCollection<string> fittingNames = new ObservableCollection<string>();
        List<FittingSetup> fittings;
        Job _job;
        /// <summary>
        /// Set by the caller; it is removed before the entry page is pushed, so going back from the
        /// entry skips it.
        /// </summary>
        public Page ParentPage;

        public FittingListPage(Job job)
        {
            InitializeComponent();
            lstItems.ItemsSource = fittingNames;
            lstItems.ItemSelected += LstItems_ItemSelected;
            _job = job;
        }

        private async void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                //Get and set selected fitting

                if (e.SelectedItem == null) { return; }

                var index = fittingNames.IndexOf((string)e.SelectedItem);
                var fit = new Fitting();
                // A failed load is retried once after 500 ms; if it fails again, the selection is
                // cleared and no page opens.
                var result = await fit.FittingAsync(fittings[index]);
                if (!result)
                {
                    await Task.Delay(500);
                    result = await fit.FittingAsync(fittings[index]);
                    if (!result)
                    {
                        lstItems.SelectedItem = null;
                        return;
                    }
                }
                // The preference picks the picture entry page or the plain one; both get the same
                // fitting, job and loaded Fitting.
                if (Globals.GetPreferences().useFittingWizardEntry)
                {
                    try
                    {
                        var page = new LinearFittingEntryWithPicture();
                        page.Init(fittings[index], _job, fit, true);
                        Navigation.RemovePage(ParentPage);
                        await Navigation.PushAsync(page);
                    }
                    catch (Exception ex)
                    {
                        ex.HandleError(false);
                    }
                }
                else
                {
                    try
                    {
                        var page = new LinearFittingEntry();
                        page.Init(fittings[index], _job, fit, true);
                        Navigation.RemovePage(ParentPage);
                        await Navigation.PushAsync(page);
                    }
                    catch (Exception ex)
                    {
                        ex.HandleError(false);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.HandleError(false);
            }
            finally
            {
                // Clearing the selection lets the same row be tapped again after returning or
                // after an error.
                lstItems.SelectedItem = null;
            }
            
            
        }

        public void Init(LibrarySetup lib, FittingsSetup setup)
        {
            Title = lib.name;
            // Only fittings whose library matches the given library's id are kept, in setup order.
            fittings = setup.fittings.Where(x => x.library == lib.id).ToList();
            foreach(var f in fittings)
            {
                fittingNames.Add(f.name);
            }
        }
    }
}
