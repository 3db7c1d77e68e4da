/*
 * Makes the button itself a picker. After Init, a click either lets the OnClick delegate handle it
 * or pushes a TreeSelect page built from List onto the current navigation stack. The choice comes
 * back through SetValue, which reports it via OnValueSelected and shows it as the button text. An
 * empty Value shows the "Select..." placeholder in silver, and any other value shows in black.
 */
using System;
using Xamarin.Forms;


using BranoTor.Extensions;
using System.Collections.Generic;
using System.Threading.Tasks;



namespace BranoTor.UIObjects
{
    public class Dropdown : Button
    {
        private Button dropdown;

        Color _color = Color.Black;
        Color _placeHolderColor = Color.Silver;

        public delegate Task<bool> Clicked();
        public Clicked OnClick;

        public delegate void ValueSelected(object value);
        public ValueSelected OnValueSelected;

        private List<string> _list = new List<string>();
        private string _title;

        public string Value
        {
            get { return dropdown.GetInputText("Select..."); }
            set { dropdown.SetInputText(value, "Select..."); dropdown.TextColor = string.IsNullOrEmpty(value) ? _placeHolderColor : _color; }
        }

        public List<string> List
        {
            get { return _list; }
            set { _list = value; }
        }

        public bool IsEnabled
        {
            get { return dropdown.IsEnabled; }
            set { dropdown.IsEnabled = value; }
        }

        /// <summary>
        /// Init must run before Value or IsEnabled is read or set, since both go through dropdown,
        /// which only this method assigns.
        /// </summary>
        public void Init(List<string> items, string pageTitle = "")
        {
            dropdown = this;
            Value = "";

            if (items != null)
                _list = items;

            _title = pageTitle;

            dropdown.Clicked += Dropdown_Clicked;
        }

        private async Task SetValue(object newValue)
        {
            string value = (string)newValue;

            // The handler runs before Value changes, so reading Value inside it gives the old
            // text. An empty selection is still reported but leaves Value as it was.
            if (OnValueSelected != null)
                OnValueSelected(value);
            
            if (!string.IsNullOrEmpty(value))
                Value = value;
        }

        public void FireClickEvent()
        {
            Dropdown_Clicked(null, null);
        }

        private async void Dropdown_Clicked(object sender, EventArgs e)
        {
            if (OnClick != null)
            {
                if (await OnClick())
                    return;
            }

			TreeSelect select = new TreeSelect(SetValue, false, _list);
            select.Title = _title;
            await this.GetCurrentNavigation().PushAsync(select);
        }
    }
}
