/*
 * Defines a list cell that shows one entry as a single tan row: a number, a thumbnail, item text,
 * a quantity in red and a word-wrapped description. Five bindable properties hold the values, and
 * OnBindingContextChanged copies them into the labels and image each time a non-null binding
 * context is set. The constructor also binds each control to a lowercase path on that context. The
 * controls and layout are built once, and each row is then refilled per item through these two
 * routes.
 */
using Xamarin.Forms;



namespace BranoTor.UIObjects
{
    class FittingCell : ViewCell
    {
		Label number, item, qty, description;
		Image img;

		public static readonly BindableProperty NumberProperty =
									BindableProperty.Create(propertyName: "Number",
									                        returnType: typeof(int),
									                        declaringType: typeof(FittingCell),
									                        defaultValue: 0);

		public static readonly BindableProperty ItemProperty =
								BindableProperty.Create(propertyName: "Item",
								                        returnType: typeof(string),
								                        declaringType: typeof(FittingCell),
								                        defaultValue: "");

		public static readonly BindableProperty QtyProperty =
								BindableProperty.Create(propertyName: "Qty",
								                        returnType: typeof(int),
								                        declaringType: typeof(FittingCell),
								                        defaultValue: 0);

		public static readonly BindableProperty DescriptionProperty =
									BindableProperty.Create(propertyName: "Description",
									                        returnType: typeof(string),
									                        declaringType: typeof(FittingCell),
									                        defaultValue: "");

		/// <summary>
		/// The property is registered under the name "Thumb", matching the Thumb property below
		/// even though the field is called ImageProperty. Its default of null leaves the image
		/// empty.
		/// </summary>
		public static readonly BindableProperty ImageProperty =
									BindableProperty.Create(propertyName: "Thumb",
									                        returnType: typeof(ImageSource),
									                        declaringType: typeof(FittingCell),
									                        defaultValue: null);

		public ImageSource Thumb
		{
			get{ return (ImageSource)GetValue (ImageProperty); }
			set{ SetValue (ImageProperty, value); }
		}

		public int Number {
			get { return (int)GetValue (NumberProperty); }
			set { SetValue (NumberProperty, value); }
		}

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
				// Number and Qty are ints, so an unset row shows "0" rather than a blank.
				number.Text = Number.ToString ();
				item.Text = Item;
				qty.Text = Qty.ToString ();
				description.Text = Description;
				img.Source = Thumb;
			}
		}
		
		
		public FittingCell()
		{
			StackLayout layout = new StackLayout();
			StackLayout horizontalLayout = new StackLayout();


			number = new Label();
			img = new Image();

			item = new Label();
			qty = new Label();
			description = new Label();


			// These paths are lowercase and bind to the context object, not to the Number, Item,
			// Qty and Description properties of this cell.
			number.SetBinding(Label.TextProperty, "number");
			item.SetBinding(Label.TextProperty, "item");
			qty.SetBinding(Label.TextProperty, "qty");
			description.SetBinding(Label.TextProperty, "description");

			img.SetBinding (Image.SourceProperty, "thumb");

			layout.BackgroundColor = Hue.LightTan;

			horizontalLayout.Orientation = StackOrientation.Horizontal;
			horizontalLayout.VerticalOptions = LayoutOptions.CenterAndExpand;

			number.TextColor = Hue.LightGreen;

			item.TextColor = Hue.LightGreen;

			qty.TextColor = Color.Red;

			description.TextColor = Hue.LightGreen;

			number.VerticalOptions = item.VerticalOptions = qty.VerticalOptions = description.VerticalOptions =
				LayoutOptions.CenterAndExpand;

			number.FontSize = item.FontSize = qty.FontSize = description.FontSize = 14;

			number.Margin = img.Margin = qty.Margin = description.Margin = item.Margin = new Thickness(2, 0, 1, 0);

			// Fixed widths keep the columns aligned across rows. The widths add up to 18 + 40 + 90
			// + 26 + 210 = 384 units, and each of the five controls adds 3 units of horizontal
			// margin, so a row needs about 399 units.
			number.WidthRequest = number.MinimumWidthRequest = 18;
			img.WidthRequest = img.MinimumWidthRequest = 40;
			img.HeightRequest = 40;
			item.WidthRequest = item.MinimumWidthRequest = 90;
			qty.WidthRequest = qty.MinimumWidthRequest = 26;
			description.WidthRequest = description.MinimumWidthRequest = 210;


			img.VerticalOptions = LayoutOptions.Center;
			number.VerticalTextAlignment = TextAlignment.Center;
			item.VerticalTextAlignment = TextAlignment.Center;
			qty.VerticalTextAlignment = TextAlignment.Center;

			// The numbers are right-aligned so their digits line up in the narrow columns.
			number.HorizontalTextAlignment = qty.HorizontalTextAlignment = TextAlignment.End;

			description.LineBreakMode = LineBreakMode.WordWrap;
			
			horizontalLayout.Children.Add(number);
			horizontalLayout.Children.Add(img);
			horizontalLayout.Children.Add(item);
			horizontalLayout.Children.Add(qty);
			horizontalLayout.Children.Add(description);

			layout.Children.Add(horizontalLayout);

			layout.VerticalOptions = LayoutOptions.StartAndExpand;
			// Rows are at least 60 units tall, which is enough for the 40-unit thumbnail. Longer
			// descriptions wrap onto more lines within their 210-unit column.
			layout.MinimumHeightRequest = 60;

		    View = layout;
            
		}


    }
}
