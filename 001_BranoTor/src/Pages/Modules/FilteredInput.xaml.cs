/*
 * Shows a text box above a list whose contents and filtering come from a FilteredListController
 * built from the given type. The controller receives this page in its constructor so it can use
 * List, Input and BtnSet. Typing asks the controller to refresh the visible list. Picking an item
 * copies its text into the box, and both that and the Set button go through NavigateBack.
 * NavigateBack passes the controller's selected object to the callback when the box isn't empty,
 * then pops the page.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BranoTor
{
    public partial class FilteredInput : ContentPage
    {
        /// <summary>
        /// Receives the controller's selected object when the user finishes with text in the box.
        /// </summary>
        internal Action<object> callback;
        internal bool canEnter;

        private FilteredListControllers.FilteredListController _controller;
        private string _initialValue;

        public FilteredInput(Action<object> CalledWhenFinished, string initialValue, bool canEnterNew, Type controller, object[] args = null)
        {
            try
            {
                InitializeComponent();
                callback = CalledWhenFinished;
                canEnter = canEnterNew;

                try
                {
                    // The controller type needs a constructor taking this page; creation or
                    // AddArgs failures go to the error handler.
                    _controller = (FilteredListControllers.FilteredListController)System.Activator.CreateInstance(controller, this);
                    _controller.AddArgs(args);
                }
                catch(Exception ex)
                {
                    Utilities.ValnebexErrorHandling.HandleErrorAsync(ex);
                }

                txtInput.TextChanged += TxtInput_TextChanged;
                txtInput.Text = "";
                //can't initialize the text until the receiver is attached
                _initialValue = initialValue;
                // The navigation group holding the Set button is shown only when new entries are
                // allowed.
                grpNavigation.IsVisible = canEnterNew;

                btnSet.Clicked += BtnSet_Clicked; 
                lstItems.ItemSelected += LstItems_ItemSelected;
                // Not awaited; Fill catches and reports its own errors.
                Fill();
            }
            catch(Exception ex)
            {
                Utilities.ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        internal ListView List
        {
            get { return lstItems; }
        }

        internal string Input
        {
            get { return txtInput.Text.Trim(); }
        }

        internal Button BtnSet
        {
            get { return btnSet; }
        }

        private async Task Fill()
        {
            try
            {
                await _controller.Fill();
            }
            catch(Exception ex)
            {
                await Utilities.ValnebexErrorHandling.HandleErrorAsync(ex);
            }
        }

        private async void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting the text raises TextChanged, so the controller refreshes the list before
            // navigating back.
            txtInput.Text = e.SelectedItem.ToString();
            await NavigateBack();
        }

        private async void BtnSet_Clicked(object sender, EventArgs e)
        {
            await NavigateBack();
        }

        private void TxtInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            _controller.UpdateVisibleList();
        }

        private async Task NavigateBack()
        {
            // Empty text skips the callback, but the page is still popped.
            if(!string.IsNullOrEmpty(txtInput.Text))
            {
                callback(await _controller.GetSelectedObject());
            }

            await Navigation.PopAsync();
        }

        internal string TitleLabel
        {
            get
            {
                return Title;
            }
            set
            {
                Title = value;
            }
        }
    }
}
