/*
 * Lets the user pick an asset type and a quantity, then hands both to the caller's callback. The
 * asset button loads the asset list and shows its distinct descriptions in a TreeSelect page.
 * SetValue turns the chosen description back into a new AssetRequestEntry. Submit checks the
 * quantity, invokes the callback and pops the page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BranoTor.Extensions;
using BranoTor.Utilities;

namespace BranoTor;

public partial class AddAssetForm : Xamarin.Forms.ContentPage
{
    public AddAssetForm(Action<Objects.AssetRequestEntry, int> callAfter, Objects.AssetRequestEntry initialAsset = null)
    {
        InitializeComponent();
        btnSubmit.Clicked += BtnSubmit_Clicked;
        btnAsset.Clicked += BtnAsset_Clicked;

        if (initialAsset != null)
        {
            _asset = initialAsset;
            btnAsset.SetInputText(_asset.description, "Select...");
        }
        _callAfter = callAfter;
    }

    private Objects.AssetRequestEntry _asset = null;
    private Action<Objects.AssetRequestEntry, int> _callAfter;
    private List<Objects.AssetTypeEntry> _assetTypes = null;
    private List<string> _assetLabels = null;

    /// <summary>
    /// This is the TreeSelect callback, and an empty label leaves the current asset unchanged. Find
    /// returns the first type with a matching description, so types that share a description all
    /// resolve to the first one.
    /// </summary>
    private async Task SetValue(object newValue)
    {
        string labelText = (string)newValue;
        if (!string.IsNullOrEmpty(labelText))
        {
            Objects.AssetTypeEntry selectedType = _assetTypes.Find(x => x.description == labelText);
            _asset = new Objects.AssetRequestEntry(selectedType.id, 0, selectedType.description, 0, selectedType.barcode);
            btnAsset.SetInputText(_asset.description, "Select...");
        }
    }

    private async void BtnAsset_Clicked(object sender, EventArgs e)
    {
        Lists.AssetList list = await Globals.getAssetList();

        // If the list can't be loaded, the fields keep their previous values (null on the first
        // click), and the picker gets those labels.
        if (list != null)
        {
            _assetTypes = list.assetTypes;
            _assetLabels = new List<string>();
            foreach (Objects.AssetTypeEntry assetType in _assetTypes)
            {
                if (!_assetLabels.Contains(assetType.description))
                {
                    _assetLabels.Add(assetType.description);
                }
            }
        }

        TreeSelect treeSelect = new TreeSelect(SetValue, false, _assetLabels);
        await Navigation.PushAsync(treeSelect);
    }

    private async void BtnSubmit_Clicked(object sender, EventArgs e)
    {
        if (_asset == null)
        {
            await Navigation.PopAsync();
            return;
        }

        int qty = 0;
        if (!string.IsNullOrEmpty(txtQty.Text))
        {
            int.TryParse(txtQty.Text, out qty);
        }

        // A blank or non-numeric entry leaves qty at 0. So "abc" or "-2" shows the message and
        // keeps the page open, while "5" passes 5 to the callback.
        if (qty < 1)
        {
            await Popup.ShowMessage("Quantity Incorrect",
                                    "Please enter a number greater than 0 and try again",
                                    "Ok");
            return;
        }

        _callAfter?.Invoke(_asset, qty);
        await Navigation.PopAsync();
    }
}
