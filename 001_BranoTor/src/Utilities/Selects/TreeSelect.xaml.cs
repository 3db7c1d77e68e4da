/*
 * Lets the user pick an item in one of two modes. In controller mode, a TreeListController type is
 * created with this page as its argument; it fills the list, handles taps and provides the object
 * passed to the callback. In options mode, a sorted list of strings is filtered by the text box,
 * and the tapped string is returned. Either way NavigateBack closes the page and calls the
 * callback once. If nothing is selected, typed text can be used instead when new entries are
 * allowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using BranoTor.Extensions;
using BranoTor.FilteredListControllers;
using BranoTor.Utilities;

namespace BranoTor
{
    public partial class TreeSelect : ContentPage
    {
        internal ListView List => lstItems;
        internal string TitleLabel { get { return Title; } set { Title = value; } }

        internal Func<Object, Task> callback;
        internal List<string> labels = new List<string>();
        ObservableCollection<String> visible = new ObservableCollection<String>();
        internal bool canEnter;
        /// <summary>
        /// Holds the text of the last tapped item. NavigateBack uses it and, in options mode,
        /// passes it to the callback.
        /// </summary>
        internal string selectedString;
        private TreeListController _controller = null;

        public TreeSelect(Func<Object, Task> CalledWhenFinished, bool canEnterNew, Type controller, object[] args = null)
        {
            try
            {
                InitializeComponent();
                btnSet.Clicked += BtnSet_Clicked;
                callback = CalledWhenFinished;
                canEnter = canEnterNew;
                try
                {
                    // The type must have a constructor that takes this page. If creating it fails,
                    // the error is handled and _controller stays null, so taps then go through the
                    // plain string path.
                    _controller = (TreeListController) Activator.CreateInstance(controller, this);
                    _controller.AddArgs(args);
                }
                catch (Exception ex)
                {
                    ValnebexErrorHandling.HandleErrorAsync(ex, false);
                }

                // The filter box is used only in options mode.
                frmInput.IsVisible = false;
                lstItems.ItemSelected += LstItems_ItemSelected;
                Fill();
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleErrorAsync(ex, false);
            }

            // This is outside the try blocks, so it runs even if setup fails.
            grpSet.IsVisible = canEnterNew;
        }

        /// <summary>
        /// A non-empty text keeps only the labels that match it, and an empty text shows every
        /// label again.
        /// </summary>
        private void TxtInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            visible.Clear();
            if (txtInput.Text.Length > 0)
            {
                foreach (string option in labels)
                {
                    if (option.Contains(txtInput.Text, true))
                    {
                        visible.Add(option);
                    }
                }
            }
            else
            {
                FillAll();
            }
        }

        private void FillAll()
        {
            foreach (string option in labels)
            {
                visible.Add(option);
            }
        }


        public TreeSelect(Func<Object, Task> CalledWhenFinished, bool canEnterNew, List<string> options)
        {
            try
            {
                InitializeComponent();
                btnSet.Clicked += BtnSet_Clicked;
                callback = CalledWhenFinished;
                canEnter = canEnterNew;
                // The options are sorted once here, and the filter keeps that order.
                labels = options.OrderBy(x => x).ToList();
                FillAll();

                txtInput.TextChanged += TxtInput_TextChanged;
                txtInput.Text = "";

                lstItems.ItemsSource = visible;
                lstItems.ItemSelected += LstItems_ItemSelected;
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleErrorAsync(ex, false);
            }

            grpSet.IsVisible = canEnterNew;
        }

        private void Fill()
        {
            // The controller fill is queued on the main thread and is not awaited by the
            // constructor; its errors are handled inside.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _controller.Fill();
                }
                catch (Exception ex)
                {
                    await ValnebexErrorHandling.HandleErrorAsync(ex, false);
                }
            });
        }

        /// <summary>
        /// In controller mode, the controller decides what a tap does. In options mode, a tap
        /// closes the page right away with that string.
        /// </summary>
        private async void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            selectedString = e.SelectedItem.ToString();
            if (_controller != null)
            {
                await _controller.OnItemSelected();
            }
            else
            {
                await NavigateBack();
            }
        }

        private async void BtnSet_Clicked(object sender, EventArgs e)
        {
            await NavigateBack();
        }

        /// <summary>
        /// With canEnter true and nothing tapped, typing "X" passes "X" to the callback. With
        /// nothing selected and nothing typed, the page closes and the callback is not called.
        /// </summary>
        public async Task NavigateBack()
        {
            await Navigation.PopAsync();
            if (string.IsNullOrEmpty(selectedString) && canEnter)
            {
                selectedString = txtInput.Text;
            }

            if (string.IsNullOrEmpty(selectedString)) return;
            try
            {
                Popup.ShowLoading();
                if (_controller != null)
                {
                    await callback(_controller.GetSelectedObject());
                }
                else
                {
                    await callback(selectedString);
                }
            }
            finally
            {
                Popup.HideLoading();
            }
        }
    }
}
