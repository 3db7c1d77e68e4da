/*
 * A list cell holding one word-wrapping label; the bindable Text property pushes each new value
 * straight into that label.
 */
using Xamarin.Forms;

namespace BranoTor.UIObjects
{
    class MultiLineText : ViewCell
    {
        /// <summary>
        /// The callback runs only when the value changes, so the label stays unset until a value
        /// other than the default "" arrives.
        /// </summary>
        public static readonly BindableProperty TextProperty =
          BindableProperty.Create("Text", typeof(string), typeof(MultiLineText), "",
              propertyChanged: (b, o, n) => ((MultiLineText)b).text.Text = (string)n);

        Label text;

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }

        public MultiLineText()
        {
            text = new Label();
            text.LineBreakMode = LineBreakMode.WordWrap;
            text.TextColor = Hue.LightGreen;
            text.FontSize = 16;
            text.Margin = new Thickness(2, 0, 2, 0);

            var stack = new StackLayout();
            stack.Padding = new Thickness(0, 5, 0, 5);
            stack.Children.Add(text);

            View = stack;
        }
    }
}
