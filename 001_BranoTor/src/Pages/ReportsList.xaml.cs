/*
 * Offers three report buttons. Each one queries Server.findItems, builds a CheckStatusList from
 * the result and pushes it onto the navigation stack. Accessories and assets differ only in the
 * item type they pass. Open calls pass true as the ninth argument and also give the page a
 * de-duplicated list of project and job labels.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BranoTor.Enums;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportsList : ContentPage
    {
        public ReportsList()
        {
            InitializeComponent();

            btnOpenCalls.Clicked += BtnOpenCalls_Clicked;
            btnAssets.Clicked += BtnAssets_Clicked;
            btnAccessory.Clicked += BtnAccessory_Clicked;

            btnOpenCalls.IsVisible = true;
        }

        /// <summary>
        /// HideLoading runs in both the try and the finally. This closes the popup even when the
        /// search, Init or navigation throws, and errors are passed to HandleError with false.
        /// </summary>
        private async void BtnAccessory_Clicked(object sender, EventArgs e)
        {
            try
            {
                Popup.ShowLoading("Looking");
                var result = await Server.findItems(0, 0, ItemType.Accessory, 0, 0, 0, "", 0, false, false);
                var checkListView = new CheckStatusList();
                await checkListView.Init(result);
                await Navigation.PushAsync(checkListView);
                Popup.HideLoading();
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleError(ex, false);
            }
            finally
            {
                Popup.HideLoading();
            }
        }

        private async void BtnAssets_Clicked(object sender, EventArgs e)
        {
            try
            {
                Popup.ShowLoading("Looking");
                var result = await Server.findItems(0, 0, ItemType.Asset, 0, 0, 0, "", 0, false, false);
                var checkListView = new CheckStatusList();
                await checkListView.Init(result);
                await Navigation.PushAsync(checkListView);
                Popup.HideLoading();
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleError(ex, false);
            }
            finally
            {
                Popup.HideLoading();
            }
        }

        private async void BtnOpenCalls_Clicked(object sender, EventArgs e)
        {
            try
            {
                Popup.ShowLoading("Looking");

                var itemResult = await Server.findItems(0, 0, ItemType.Undefined, 0, 0, 0, "", 0, true, false);
                var jobItems = new List<string>();
                // Each item gives a label such as "[5]:Main, [9]:Pump". Items that share a project
                // and job collapse into one entry, kept in first-seen order, and this list goes to
                // the constructor while Init receives every item.
                foreach (var item in itemResult)
                {
                    var jobItemEntry = $"[{item.projectID}]:{item.project}, [{item.jobID}]:{item.job}";
                    if (!jobItems.Contains(jobItemEntry))
                        jobItems.Add(jobItemEntry);
                }
                var checkListView = new CheckStatusList(jobItems);
                await checkListView.Init(itemResult);
                await Navigation.PushAsync(checkListView);
                Popup.HideLoading();
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleError(ex, false);
            }
            finally
            {
                Popup.HideLoading();
            }

        }
    }
}
