/*
 * Shows search results in collapsible groups. Init groups items by a label and adds one header
 * button per group to stkItems. A header's first click builds that group's ListView just below it,
 * and later clicks toggle it. Bin names come from the location list loaded in Init. Lines given to
 * the constructor appear in a separate list at the top.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BranoTor.Objects;
using BranoTor.UIObjects;
using BranoTor.Extensions;
using BranoTor.Lists;
using BranoTor.Enums;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BranoTor
{
	public partial class CheckStatusList : ContentPage
    {
        /// <summary>
        /// Group label to items, with each group keeping the input order of its items.
        /// </summary>
        Dictionary<string, List<UpdateItem>> _items = new Dictionary<string, List<UpdateItem>>();
        /// <summary>
        /// Built lists cached by header text, so reopening a group toggles it instead of rebuilding
        /// it.
        /// </summary>
        Dictionary<string, ListView> _visibleLists = new Dictionary<string, ListView>();
        ObservableCollection<string> _topLevelInfo = new ObservableCollection<string>();
        List<BinEntry> _bins = new List<BinEntry>();

        public CheckStatusList(List<string> topLevelInfo = null)
		{
			InitializeComponent();
            lstTopLevel.ItemsSource = _topLevelInfo;
            lstTopLevel.SeparatorColor = Hue.ValnebexRed;
            if (topLevelInfo != null)
            {
                foreach (var info in topLevelInfo)
                {
                    _topLevelInfo.Add(info);
                }
            }
            // Each info line gets 45 units of height: three lines give 135.
            lstTopLevel.HeightRequest = _topLevelInfo.Count * 45;
        }

        public async Task Init(List<UpdateItem> newItems)
        {
            foreach (var newItem in newItems)
            {
                // Asset items group by shortDescription and others by full description, so assets
                // sharing a short description fall under one header.
                var key = newItem.type == ItemType.Asset ? newItem.shortDescription : newItem.description;
                if (_items.ContainsKey(key))
                {
                    _items[key].Add(newItem);
                }
                else
                {
                    _items.TryAdd(key, new List<UpdateItem>() { newItem });
                }
            }

            // Loaded before the headers exist because GetBinName reads _bins when rows are built.
            _bins = (await Globals.getLocationList()).bins;
            await LoadHeaders();
        }

        private async Task LoadHeaders()
        {
            foreach (var item in _items)
            {
                var tempbtn = new Button();
                tempbtn.Style = (Style)Application.Current.Resources["defaultButton"];
                tempbtn.HorizontalOptions = LayoutOptions.FillAndExpand;
                tempbtn.Text = item.Key;
                tempbtn.Clicked += Header_Clicked;
                stkItems.Children.Add(tempbtn);
            }
        }

        /// <summary>
        /// A bin id with no matching bin shows as "No Location".
        /// </summary>
        private string GetBinName(int binId)
        {
            var b = _bins.FirstOrDefault(x => x.id == binId);
            if (b == null)
                return "No Location";
            return b.description;
        }

        private async void Header_Clicked(object sender, EventArgs e)
        {
            var btn = (Button)sender;

            // Header text is the group key, and it is unique because dictionary keys are unique.
            if (_visibleLists.ContainsKey(btn.Text))
            {
                _visibleLists[btn.Text].IsVisible = !(_visibleLists[btn.Text].IsVisible);
            }
            else
            {

                var listview = new ListView();
                var rows = new ObservableCollection<TripleObject>();

                TripleObject row;

                var cell = new DataTemplate(typeof(TripleRowCell));
                cell.SetBinding(TripleRowCell.OneProperty, "One");
                cell.SetBinding(TripleRowCell.TwoProperty, "Two");
                cell.SetBinding(TripleRowCell.ThreeProperty, "Three");
                listview.ItemTemplate = cell;
                listview.ItemsSource = rows;
                
                foreach (UpdateItem upItem in _items[btn.Text])
                {
                    row = new TripleObject();
                    row.One = string.Format("{0} ({1})", upItem.description, upItem.barcode);
                    row.Two = string.Format("Status: {0}, Location: {1}", upItem.status, GetBinName(upItem.binID));
                    // For example, project id 12, project "Depot" and job "Framing" give "[12]:
                    // Depot (Framing)".
                    row.Three = string.Format("[{0}]: {1} ({2})", upItem.projectID, upItem.project, upItem.job);
                    rows.Add(row);
                }

                listview.HasUnevenRows = true;
                listview.SeparatorColor = Hue.ValnebexRed;
                listview.VerticalOptions = LayoutOptions.StartAndExpand;
                // 90 units per item: four items give 360.
                listview.HeightRequest = _items[btn.Text].Count * 90;

                _visibleLists.TryAdd(btn.Text, listview);
                // Inserted right after its header so the rows appear beneath the button that
                // opened them.
                stkItems.Children.Insert(stkItems.Children.IndexOf(btn) + 1, listview);
            }
        }
    }
}
