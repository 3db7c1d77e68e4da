/*
 * Builds a labelled picker row: a name label beside a dropdown button. A click on the button
 * raises the inherited OnFocused with Map and gives OnClick the chance to handle it. Otherwise it
 * pushes a TreeSelect page that lists List and is titled with Name. SetValue then writes a
 * non-empty choice into Value and raises OnValueSelected and the inherited OnValueChanged. Value
 * shows the "Select..." placeholder in silver when empty and in the green of _color otherwise.
 */
using System;
using Xamarin.Forms;


using BranoTor.Extensions;
using System.Collections.Generic;
using System.Threading.Tasks;



namespace BranoTor.UIObjects
{
    class DropdownCell : NameValueCell
    {
        private Label name;
        private Button dropdown;
        Color _color;
        Color _placeHolderColor = Color.Silver;

     


		private List<string> _list = new List<string>();

        public delegate Task<bool> Clicked();
        public Clicked OnClick;

        public delegate void ValueSelected(object value);
        public ValueSelected OnValueSelected;

		public override string Name
	    {
	        get { return name.Text; }
	        set { name.Text = value; }
	    }

	    public override string Value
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

        public DropdownCell(List<string> items)
        {
            StackLayout layout = new StackLayout();

            name = new Label();
            dropdown = new Button();


            layout.Orientation = StackOrientation.Horizontal;
            layout.VerticalOptions = LayoutOptions.CenterAndExpand;


            name.TextColor = Hue.LightGreen;


            // _color keeps the button's starting text color so the Value setter can restore it
            // after the placeholder has been shown.
            _color = dropdown.TextColor = Hue.LightGreen;

            dropdown.BackgroundColor = Hue.LightTan;
			dropdown.ContentLayout = new Button.ButtonContentLayout (Button.ButtonContentLayout.ImagePosition.Left, 0);
			dropdown.Image = "dropdown.png";

            name.HorizontalTextAlignment = TextAlignment.Center;
            name.VerticalTextAlignment = TextAlignment.Center;

            name.WidthRequest = 130;

			dropdown.WidthRequest = 240;
			dropdown.HeightRequest = 50;

          
            layout.Children.Add(name);
            layout.Children.Add(dropdown);
            layout.Margin = new Thickness(0, 4);

			

            this.Children.Add(layout);

			// This must run after dropdown exists, since the Value setter writes to it, and it
			// starts the row on the silver placeholder.
			Value = "";

			if (items != null)
				_list = items;

            dropdown.Clicked += Dropdown_Clicked;
        }

      

        private async Task SetValue(object newValue)
		{
			string value = (string)newValue;

			// Value is updated before the callbacks run, so handlers read the new text. A null or
			// empty choice still raises both callbacks with Value unchanged.
			if (!string.IsNullOrEmpty(value))
				Value = value;

            if (OnValueSelected != null)
                OnValueSelected(value);

			if (OnValueChanged != null)
				OnValueChanged();
		}

        private async void Dropdown_Clicked(object sender, EventArgs e)
        {
            if (OnFocused != null)
                OnFocused(Map);

            // If OnClick returns true, the method stops here, so no picker page opens.
            if (OnClick != null)
            {
                if (await OnClick())
                    return;
            }


            TreeSelect select = new TreeSelect(SetValue, false, _list);
            select.Title = this.Name;

            await this.GetCurrentNavigation().PushAsync(select);
        }
    }
}
