/*
 * A ViewCell holding only a transparent BoxView 200 units high, which adds empty vertical space
 * wherever a list places it.
 */
using Xamarin.Forms;

namespace BranoTor.UIObjects
{
    class PaddingCell : ViewCell
    {
        public PaddingCell()
        {
            var stack = new StackLayout();
            var vw = new BoxView()
            {
                HeightRequest = 200,
                BackgroundColor = Color.Transparent
            };

            stack.Children.Add(vw);

            View = stack;
        }
    }
}
