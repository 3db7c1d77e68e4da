/*
 * A list cell that shows three strings as labels stacked on a silver background, each with the
 * same color, font size and margins. Each label is bound by path to its binding context, which it
 * inherits from the cell. When the context changes to a non-null value, the cell also copies its
 * own One, Two and Three bindable properties into the labels.
 */
using Xamarin.Forms;

namespace BranoTor.UIObjects
{
    class TripleRowCell : ViewCell
    {
        public static readonly BindableProperty OneProperty =
          BindableProperty.Create("One", typeof(string), typeof(TripleRowCell), "", BindingMode.TwoWay);
        public static readonly BindableProperty TwoProperty =
          BindableProperty.Create("Two", typeof(string), typeof(TripleRowCell), "", BindingMode.TwoWay);
        public static readonly BindableProperty ThreeProperty =
          BindableProperty.Create("Three", typeof(string), typeof(TripleRowCell), "", BindingMode.TwoWay);

        Label one, two, three;

        public string One { get { return (string)GetValue(OneProperty); } set { SetValue(OneProperty, value); } }
        public string Two { get { return (string)GetValue(TwoProperty); } set { SetValue(TwoProperty, value); } }
        public string Three { get { return (string)GetValue(ThreeProperty); } set { SetValue(ThreeProperty, value); } }


        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // With a null context the labels keep whatever text they already have.
            if (this.BindingContext != null)
            {
                one.Text = One;
                two.Text = Two;
                three.Text = Three;
            }
        }

        public TripleRowCell()
        {
            var stack = new StackLayout();
            one = new Label();
            two = new Label();
            three = new Label();

            // The paths are lowercase "one", "two" and "three", and they are resolved against the
            // context object itself, not against the cell's One, Two and Three properties.
            one.SetBinding(Label.TextProperty, "one");
            two.SetBinding(Label.TextProperty, "two");
            three.SetBinding(Label.TextProperty, "three");

            stack.BackgroundColor = Color.Silver;

            one.TextColor = Hue.LightGreen;
            two.TextColor = Hue.LightGreen;
            three.TextColor = Hue.LightGreen;

            one.VerticalOptions = two.VerticalOptions = three.VerticalOptions = LayoutOptions.CenterAndExpand;

            two.FontSize = three.FontSize = one.FontSize = 16;

            one.Margin = two.Margin = three.Margin = new Thickness(2, 0, 2, 0);

            stack.Children.Add(one);
            stack.Children.Add(two);
            stack.Children.Add(three);
            stack.VerticalOptions = LayoutOptions.StartAndExpand;
            stack.HeightRequest = 90;

            View = stack;
        }
    }
}
