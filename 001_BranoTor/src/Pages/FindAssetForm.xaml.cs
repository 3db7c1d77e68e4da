/*
 * Lets the user pick an asset type and then an asset from the global asset list, and returns them
 * through a callback. The two pickers refill label-to-ID maps and push TreeSelect pages, and their
 * callbacks write the chosen label into the buttons. Choosing a new type clears the asset. Submit
 * turns the labels back into IDs, builds an AssetEntry from them and pops the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BranoTor.Objects;
using BranoTor.Extensions;
using BranoTor.Lists;

namespace BranoTor
{
    public partial class FindAssetForm : ContentPage
    {
        /// <summary>
        /// Type description to type ID, refilled when the type picker opens; the asset filter and
        /// submit both use it.
        /// </summary>
        Dictionary<string, int> _typeMap = new Dictionary<string, int>();
        /// <summary>
        /// Asset description to asset ID for assets that passed the type filter, refilled when the
        /// asset picker opens.
        /// </summary>
        Dictionary<string, int> _assetMap = new Dictionary<string, int>();
        Action<AssetEntry> _callAfter;
        List<string> _assetTypeLabels; 
        List<string> _assetLabels;

        public FindAssetForm( Action<AssetEntry> callAfter)
        {
            InitializeComponent();

            //Button events
            btnSubmit.Clicked += BtnSubmit_Clicked;
            btnType.Clicked += BtnType_Clicked;
            btnAsset.Clicked += BtnAsset_Clicked;

            _callAfter = callAfter;
        }

        /// <summary>
        /// If the asset list comes back null, the labels from the previous opening are shown again.
        /// </summary>
        async void BtnAsset_Clicked(object sender, EventArgs e)
        {
            var list = await Globals.getAssetList();
            if(list != null)
            {
                _assetLabels = new List<string>();
                _assetLabels.Add("-All-");
                _assetMap.Clear();
                foreach (var asset in list.assets)
                {
                    if (!_assetLabels.Contains(asset.description))
                    {
                        // An empty type text lets every asset through; otherwise only assets whose
                        // typeID equals the ID mapped to the type text. Only the first asset with
                        // each description is kept.
                        if (string.IsNullOrEmpty(btnType.GetInputText("-All-")) || asset.typeID == _typeMap[btnType.GetInputText("Select...")])
                        {
                            _assetMap.Add(asset.description, asset.id);
                            _assetLabels.Add(asset.description);
                        }
                    }
                }
            }
            var page = new TreeSelect(SetAsset, false, _assetLabels);
            page.Title = "Asset";
            await this.Navigation.PushAsync(page);
        }

        /// <summary>
        /// Empty or null choices are ignored, so the asset button keeps its value.
        /// </summary>
        async Task SetAsset(object newValue)
        {
            var str = (string)newValue;
            if (!string.IsNullOrEmpty(str))
            {
                btnAsset.SetInputText(str, "-All-");
            }
        }

        /// <summary>
        /// A new type differing from the current text clears the asset, since the asset list
        /// depends on the type.
        /// </summary>
        async Task SetType(object newValue)
        {
            var str = (string)newValue;
            if (!string.IsNullOrEmpty(str) && !str.Equals(btnType.GetInputText("Select...")))
            {
                btnType.SetInputText(str, "-All-");
                btnAsset.SetInputText("", "-All-");
            }
        }

        async void BtnType_Clicked(object sender, EventArgs e)
        {
            var list = await Globals.getAssetList();
            if(list != null)
            {
                _assetTypeLabels = new List<string>();
                _assetTypeLabels.Add("-All-");
                _typeMap.Clear();
                foreach (var type in list.assetTypes)
                {
                    if (!_assetTypeLabels.Contains(type.description))
                    {
                        _typeMap.Add(type.description, type.id);
                        _assetTypeLabels.Add(type.description);
                    }
                }
            }
            var page = new TreeSelect(SetType, false, _assetTypeLabels);
            page.Title = "Asset Type";
            await this.Navigation.PushAsync(page);
        }

        /// <summary>
        /// Labels missing from a map, such as "-All-", leave typeID or id at 0; the description
        /// joins both labels as "type : asset". The page pops even when there is no callback.
        /// </summary>
        private async void BtnSubmit_Clicked(object sender, EventArgs e)
        {
            if(_callAfter != null)
            {
                var a = new AssetEntry();
                a.typeID = 0;
                a.id = 0;
                if (_typeMap.ContainsKey(btnType.GetInputText("Select...")))
                {
                    a.typeID = _typeMap[btnType.GetInputText("Select...")];
                }
                if (_assetMap.ContainsKey(btnAsset.GetInputText("Select...")))
                {
                    a.id = _assetMap[btnAsset.GetInputText("Select...")];
                }
                a.description = $"{btnType.GetInputText("Select...")} : {btnAsset.GetInputText("Select...")}";
                _callAfter.Invoke(a);
            }
            await Navigation.PopAsync();
        }
    }
}
