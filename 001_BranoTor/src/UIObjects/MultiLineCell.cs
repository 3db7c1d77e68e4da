/*
 * Builds a name/value row whose value is a multi-line Editor. A centered label sits above a
 * 400-wide, 100-high editor in the cell's own vertical stack. Focusing the editor reports the
 * cell's Map key through OnFocused.
 */
using System;

using Xamarin.Forms;

namespace BranoTor.UIObjects
{
    class MultiLineCell : NameValueCell
    {
        Label name;
        Editor entry;
        
        public override string Name { get => name.Text; set => name.Text = value; }
        public override string Value { get => entry.Text; set => entry.Text = value; }

        public MultiLineCell()
        {
            name = new Label();
            entry = new Editor();

            // Object colors
            name.TextColor = Hue.LightGreen;
            entry.TextColor = Hue.LightGreen;

            // Object proportions
            name.HorizontalTextAlignment = TextAlignment.Center;
            name.VerticalTextAlignment = TextAlignment.Center;
            name.WidthRequest = 130;
            entry.WidthRequest = 400;
            entry.HeightRequest = 100;
            entry.HorizontalOptions = LayoutOptions.CenterAndExpand;
            entry.VerticalOptions = LayoutOptions.CenterAndExpand;

            this.Children.Add(name);
            this.Children.Add(entry);

            this.HeightRequest = 150;
            this.VerticalOptions = LayoutOptions.StartAndExpand;

            entry.Focused += Entry_Focused;
        }

        private void Entry_Focused(object sender, FocusEventArgs e)
        {
            // Listeners get Map rather than the sender, so they identify the cell by its key. The
            // null check skips the call when nothing is subscribed.
            OnFocused?.Invoke(this.Map);
        }
    }
}
