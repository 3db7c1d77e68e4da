/*
 * Builds a name/value row whose value is a single-line Entry. Unlike MultiLineCell, the label and
 * a 240-wide entry sit side by side in a horizontal inner stack, and that stack is added to the
 * cell. Numeric switches the entry's keyboard, and focusing the entry reports the cell's Map key
 * through OnFocused.
 */
using System;

using Xamarin.Forms;

namespace BranoTor.UIObjects
{
    class SingleLineCell : NameValueCell
    {
        Label name;
        Entry entry;

        public override string Name { get { return name.Text; } set { name.Text = value; } }
        public override string Value { get { return entry.Text; } set { entry.Text = value; } }

        public bool Numeric
        {
            get {
                // Reads true only for the Numeric keyboard; any other keyboard assigned to the
                // entry reads as false.
                return entry.Keyboard == Keyboard.Numeric;
            }
            set { entry.Keyboard = value ? Keyboard.Numeric : Keyboard.Default; }
        }

        public SingleLineCell()
        {
            var stack = new StackLayout();
            name = new Label();
            entry = new Entry();

            // Object Arrangement
            stack.Orientation = StackOrientation.Horizontal;
            stack.VerticalOptions = LayoutOptions.CenterAndExpand;

            // Object colors
            name.TextColor = Hue.LightGreen;
            entry.TextColor = Hue.LightGreen;

            // Object proportions
            name.HorizontalTextAlignment = TextAlignment.Center;
            name.VerticalTextAlignment = TextAlignment.Center;
            name.WidthRequest = 130;
            entry.WidthRequest = 240;
            entry.HeightRequest = 50;

            stack.Children.Add(name);
            stack.Children.Add(entry);

            // Adds 4 units above and below the row and none at the sides, which separates stacked
            // rows.
            stack.Margin = new Thickness(0, 4);

            this.Children.Add(stack);

            entry.Focused += Entry_Focused;
        }

        private void Entry_Focused(object sender, FocusEventArgs e)
        {
            OnFocused?.Invoke(this.Map);
        }
    }

}
