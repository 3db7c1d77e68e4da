/*
 * Defines a list cell that shows an item name, its quantity in red and a word-wrapped description
 * in one tan row. The values live in three bindable properties, which OnBindingContextChanged
 * copies into the labels whenever a non-null binding context is set. Each label is also bound to a
 * lowercase path on that context.
 */
using Xamarin.Forms;



namespace BranoTor.UIObjects
{
    class ItemCell : ViewCell
	{
		
		Label item, qty, description;

		public static readonly BindableProperty ItemProperty =
									BindableProperty.Create(propertyName: "Item",
									                        returnType: typeof(string),
									                        declaringType: typeof(ItemCell),
									                        defaultValue: "");

		public static readonly BindableProperty QtyProperty =
								BindableProperty.Create(propertyName: "Qty",
								                        returnType: typeof(int),
								                        declaringType: typeof(ItemCell),
								                        defaultValue: 0);

		public static readonly BindableProperty DescriptionProperty =
									BindableProperty.Create(propertyName: "Description",
									                        returnType: typeof(string),
									                        declaringType: typeof(ItemCell),
									                        defaultValue: "");


		public string Item {
			get { return (string)GetValue (ItemProperty); }
			set { SetValue (ItemProperty, value); }
		}

		public int Qty
		{
			get { return (int)GetValue (QtyProperty); }
			set { SetValue (QtyProperty, value); }
		}

		public string Description
		{
			get { return (string)GetValue (DescriptionProperty); }
			set { SetValue (DescriptionProperty, value); }
		}

	    protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();

			if (this.BindingContext != null) {
				item.Text = Item;
				// Qty is an int, so a row without a quantity shows "0".
				qty.Text = Qty.ToString ();
				description.Text = Description;
			}
		}
		
		
		public ItemCell()
		{
			StackLayout layout = new StackLayout();
			StackLayout horizontalLayout = new StackLayout();


			item = new Label();
			qty = new Label();
			description = new Label();


			// These lowercase paths read from the context object, independently of the Item, Qty
			// and Description properties.
			item.SetBinding(Label.TextProperty, "item");
			qty.SetBinding(Label.TextProperty, "qty");
			description.SetBinding(Label.TextProperty, "description");

			layout.BackgroundColor = Hue.LightTan;

			horizontalLayout.Orientation = StackOrientation.Horizontal;
			horizontalLayout.VerticalOptions = LayoutOptions.CenterAndExpand;

			item.TextColor = Hue.LightGreen;

			qty.TextColor = Color.Red;

			description.TextColor = Hue.LightGreen;

			item.VerticalOptions = qty.VerticalOptions = description.VerticalOptions =
				LayoutOptions.CenterAndExpand;

			item.FontSize = qty.FontSize = description.FontSize = 16;

			item.Margin = qty.Margin = description.Margin = new Thickness(2, 0, 2, 0);

			// The columns are 100 + 50 + 250 = 400 units wide, and each label adds 4 units of
			// horizontal margin, so a row asks for about 412 units.
			item.WidthRequest = 100;
			qty.WidthRequest = 50;
			// The 60-unit height on qty, together with the layout's 60-unit minimum, keeps rows at
			// least that tall even when the text fits on one line.
			qty.HeightRequest = 60;
			description.WidthRequest = 250;

			
			item.VerticalTextAlignment = TextAlignment.Center;
			qty.VerticalTextAlignment = TextAlignment.Center;

			description.LineBreakMode = LineBreakMode.WordWrap;
			
			horizontalLayout.Children.Add(item);
			horizontalLayout.Children.Add(qty);
			horizontalLayout.Children.Add(description);

			layout.Children.Add(horizontalLayout);

			layout.VerticalOptions = LayoutOptions.StartAndExpand;
			layout.MinimumHeightRequest = 60;

		    View = layout;

		}
	}
}
