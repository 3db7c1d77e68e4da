/*
 * Defines four keyed styles in code and stores them in the application resources, creating the
 * dictionary when it is missing. Make turns property and value pairs into a Style's setters for
 * one target type. Running it again replaces the entries under the same keys.
 */
using Xamarin.Forms;

namespace BranoTor.Utilities
{
    public static class Styles
    {
        // Registers the keyed styles the XAML and CheckStatusList use; App calls it before InitializeComponent.
        public static void ApplyStyles()
        {
            var app = Application.Current;
            // Without this the indexer assignments below would fail on a null dictionary.
            if (app.Resources == null) { app.Resources = new ResourceDictionary(); }

            app.Resources["FormFrame"] = Make(typeof(Frame),
                (Layout.PaddingProperty, new Thickness(5)),
                (View.MarginProperty, new Thickness(3)),
                (VisualElement.BackgroundColorProperty, Hue.LightTan));
            // ColumnSpacing is given as 3.0 because the property holds a double, and the value
            // travels as an object.
            app.Resources["navGrid"] = Make(typeof(Grid),
                (Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection { new ColumnDefinition(), new ColumnDefinition() }),
                (Grid.ColumnSpacingProperty, 3.0),
                (Layout.PaddingProperty, new Thickness(3)));
            app.Resources["navButton"] = Make(typeof(Button),
                (VisualElement.BackgroundColorProperty, Hue.LightGreen),
                (Button.TextColorProperty, Color.White));
            app.Resources["defaultButton"] = Make(typeof(Button),
                (VisualElement.BackgroundColorProperty, Hue.DarkTan),
                (Button.TextColorProperty, Hue.DarkGreen),
                (View.MarginProperty, new Thickness(3)));
        }

        /// <summary>
        /// The type must match the elements that use the style. Setters are added in the order
        /// given.
        /// </summary>
        static Style Make(System.Type type, params (BindableProperty property, object value)[] setters)
        {
            var style = new Style(type);
            foreach (var (property, value) in setters)
            {
                style.Setters.Add(new Setter { Property = property, Value = value });
            }
            return style;
        }
    }
}
