/*
 * Shows a tan header row over a ListView of TripleRowCell rows, and IsExpanded toggles whether
 * that list is visible. The constructor copies the given cells into an ObservableCollection that
 * serves as the list's ItemsSource. The item template builds a fresh TripleRowCell for each item
 * and binds One, Two and Three to the same-named properties of that item. The header text is taken
 * from the Header bindable property whenever a non-null binding context arrives.
 */
using Xamarin.Forms;


using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace BranoTor.UIObjects
{
    class ExpandableCell : ViewCell
    {
		Label header;
		ListView _subView;

		public static readonly BindableProperty HeaderProperty =
										BindableProperty.Create (propertyName: "Header",
										                         returnType: typeof(string),
										                         declaringType: typeof(ExpandableCell),
										                         defaultValue: "");

		public string Header {
			get { return (string)GetValue (HeaderProperty); }
			set { SetValue (HeaderProperty, value); }
		}

		/// <summary>
		/// Collapsing hides the whole child list, while the header stays visible.
		/// </summary>
		public bool IsExpanded
		{
			get { return _subView.IsVisible; }
			set { _subView.IsVisible = value; }
		}

		ObservableCollection<TripleRowCell> _lstChildren = new ObservableCollection<TripleRowCell>();

	    protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();

			if (this.BindingContext != null) {
				header.Text = this.Header;
			}


		
		}
		
		

		public ExpandableCell(List<TripleRowCell> children)
		{
			StackLayout layout = new StackLayout();
			StackLayout headerLayout = new StackLayout();
			StackLayout horizontalLayout = new StackLayout();
			_subView = new ListView();
			this.header = new Label();


			// This binds to a "header" path on the binding context, which is separate from the
			// Header property copied in OnBindingContextChanged.
			this.header.SetBinding(Label.TextProperty, "header");

			headerLayout.BackgroundColor = Hue.LightTan;

			horizontalLayout.Orientation = StackOrientation.Horizontal;
			horizontalLayout.VerticalOptions = LayoutOptions.CenterAndExpand;

			this.header.TextColor = Hue.LightGreen;
			this.header.VerticalOptions = LayoutOptions.CenterAndExpand;
			this.header.FontSize = 16;
			this.header.Margin = new Thickness(2, 0, 2, 0);
			this.header.HorizontalOptions = LayoutOptions.FillAndExpand;

			horizontalLayout.Children.Add(this.header);

			headerLayout.Children.Add(horizontalLayout);

			headerLayout.VerticalOptions = LayoutOptions.StartAndExpand;
			headerLayout.HeightRequest = 40;

			// A null children list throws here. Later changes to the caller's list are not seen,
			// because only this copy feeds the ListView.
			foreach(TripleRowCell child in children)
			{
				_lstChildren.Add (child);
			}




			DataTemplate template = new DataTemplate(typeof(TripleRowCell));
			template.SetBinding(TripleRowCell.OneProperty, "One");
			template.SetBinding(TripleRowCell.TwoProperty, "Two");
			template.SetBinding(TripleRowCell.ThreeProperty, "Three");

			_subView.ItemTemplate = template;

			_subView.ItemsSource = _lstChildren;

			_subView.HasUnevenRows = true;

			layout.VerticalOptions = LayoutOptions.StartAndExpand;
			layout.Children.Add(headerLayout);
			layout.Children.Add(_subView);

		    View = layout;
            
		}


    }
}
