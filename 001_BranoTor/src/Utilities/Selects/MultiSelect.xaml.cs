/*
 * Shows all personnel, or only the passed IDs, as switch cells with the passed IDs switched on.
 * When Set is pressed, it closes the page and gives the callback the people whose switches are on.
 * The cell text is also the key into _personnelMap, so each label has to map back to exactly one
 * person.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using BranoTor.Extensions;
using BranoTor.Objects;
using BranoTor.Utilities;

namespace BranoTor
{
    public partial class MultiSelect : ContentPage
    {
        internal TableView List => lstItems;

        internal string TitleLabel
        {
            get { return Title; }
            set { Title = value; }
        }

        internal Func<List<PersonnelEntry>, Task> callback;

        internal List<string> labels = new List<string>();

        private Dictionary<string, PersonnelEntry> _personnelMap = new Dictionary<string, PersonnelEntry>();
        private List<SwitchCell> _personnel = new List<SwitchCell>();
        private List<PersonnelEntry> _selectedPersonnel = new List<PersonnelEntry>();

        internal bool canEnter;
        ObservableCollection<String> visible = new ObservableCollection<String>();

        private bool _hasLoaded;

        /// <summary>
        /// Fill is started without being awaited, so the cells appear after the personnel list
        /// loads. currentSelections must not be null, because Fill checks it for every person.
        /// </summary>
        public MultiSelect(Func<List<PersonnelEntry>, Task> CalledWhenFinished, bool canEnterNew, List<int> currentSelections, bool showOnlyPassedSelections = false)
        {
            try
            {
                InitializeComponent();
                callback = CalledWhenFinished;
                canEnter = canEnterNew;
                btnSet.Clicked += BtnSet_Clicked;
                Fill(currentSelections, showOnlyPassedSelections);
            }
            catch (Exception ex)
            {
                ValnebexErrorHandling.HandleErrorAsync(ex, false);
            }
        }

        private async Task Fill(List<int> currentSelections, bool fillOnlyCurrent)
        {
            try
            {
                // Stops a second fill from adding a duplicate section and duplicate cells.
                if (_personnelMap.Count > 0)
                {
                    return;
                }
                var persons = (await Globals.getPersonnelList()).personnel;
                var section = new TableSection();
                lstItems.Root.Add(section);
                foreach (var person in persons)
                {
                    if (fillOnlyCurrent && !currentSelections.Contains(person.id))
                    {
                        continue;
                    }

                    // If two people are both named A, the first is labelled "A" and the second,
                    // with id 9, is labelled "[9]: A", so the labels stay distinct map keys.
                    var text = !_personnelMap.ContainsKey(person.name) ? person.name : $"[{person.id}]: {person.name}";

                    var personnelCell = new SwitchCell { Text = text };
                    personnelCell.Tapped += PersonnelTapped;
                    personnelCell.On = currentSelections.Contains(person.id);
                    _personnel.Add(personnelCell);
                    section.Add(personnelCell);
                    _personnelMap.TryAdd(text, person);
                }

                _hasLoaded = true;
            }
            catch (Exception ex)
            {
                await ValnebexErrorHandling.HandleErrorAsync(ex, false);
            }
        }

        /// <summary>
        /// Tapping the row flips the switch as well, not just the switch control.
        /// </summary>
        private void PersonnelTapped(object sender, EventArgs e)
        {
            ((SwitchCell) sender).On = !((SwitchCell) sender).On;
        }


        private async void BtnSet_Clicked(object sender, EventArgs e)
        {
            await NavigateBack();
        }

        /// <summary>
        /// The page is popped first and the selection is then read from the cells, in list order.
        /// The loading popup is hidden even if the callback throws.
        /// </summary>
        public async Task NavigateBack()
        {
            await Navigation.PopAsync();
            try
            {
                Popup.ShowLoading();
                _selectedPersonnel.Clear();
                foreach (SwitchCell cell in _personnel)
                {
                    if (cell.On)
                    {
                        _selectedPersonnel.Add(_personnelMap[cell.Text]);
                    }
                }

                await callback(_selectedPersonnel);
            }
            finally
            {
                Popup.HideLoading();
            }
        }

        internal void SetSubmitText(string v)
        {
            btnSet.Text = v;
        }
    }
}
