/*
 * Shows a date and a time side by side as one list row on a tan background. The two labels bind to
 * the binding context's "date" and "time" members, and whenever the context changes to a non-null
 * value the cell also copies its own Date and Time properties into them.
 */
using BranoTor;
using Xamarin.Forms;
using Color = Xamarin.Forms.Color;

namespace BranoTor.UIObjects
{
	class DateTimeCell : ViewCell
	{
		/// <summary>
		/// Date and Time are one-way bindable strings that start empty; they are only read in
		/// OnBindingContextChanged.
		/// </summary>
		public static readonly BindableProperty DateProperty =
		BindableProperty.Create("Date", typeof(string), typeof(ItemCell), "", BindingMode.OneWay);

		public static readonly BindableProperty TimeProperty =
		BindableProperty.Create("Time", typeof(string), typeof(ItemCell), "", BindingMode.OneWay);

		public string Date {
			get { return (string)GetValue(DateProperty); }
			set { SetValue(DateProperty, value); }
		}

		public string Time {
			get { return (string)GetValue(TimeProperty); }
			set { SetValue(TimeProperty, value); }
		}

		Label date;
		Label time;

		public DateTimeCell ()
		{
			StackLayout cellWrapper=new StackLayout();
			StackLayout horizontalLayout=new StackLayout();

			date=new Label();time=new Label();
			date.SetBinding(Label.TextProperty,"date");
			time.SetBinding(Label.TextProperty,"time");

			cellWrapper.BackgroundColor=Hue.LightTan;

			horizontalLayout.Orientation = StackOrientation.Horizontal;
			horizontalLayout.VerticalOptions=LayoutOptions.CenterAndExpand;

			date.TextColor=Hue.LightGreen;
			time.TextColor=Xamarin.Forms.Color.Red;
			date.VerticalOptions=time.VerticalOptions=LayoutOptions.CenterAndExpand;
			date.FontSize=time.FontSize=16;
			date.Margin=time.Margin=new Thickness(2,0,2,0);
			// Fixed widths of 150 and 250 give every row of this cell the same column split.
			date.WidthRequest=150;
			time.WidthRequest=250;time.HeightRequest=50;
			date.VerticalTextAlignment=time.VerticalTextAlignment=TextAlignment.Center;

			horizontalLayout.Children.Add(date);horizontalLayout.Children.Add(time);
			cellWrapper.Children.Add (horizontalLayout);
			cellWrapper.VerticalOptions=LayoutOptions.StartAndExpand;
			cellWrapper.MinimumHeightRequest = 60;

			View=cellWrapper;
		}

		/// <summary>
		/// A null context leaves the labels with whatever text they already had.
		/// </summary>
		protected override void OnBindingContextChanged ()
		{
			base.OnBindingContextChanged ();
			if (BindingContext != null) {
				date.Text=Date;
				time.Text=Time;
			}
		}
	}
}
