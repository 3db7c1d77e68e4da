/*
 * Base StackLayout for labelled input rows; subclasses back Name and Value with their own controls
 * and raise OnFocused with Map.
 */
using Xamarin.Forms;

namespace BranoTor.UIObjects
{
    class NameValueCell : StackLayout
    {
        public ValueChanged OnValueChanged;
        public NVC_Focused OnFocused;

        public virtual string Name { get; set; }
        public virtual string Value { get; set; }

        public virtual string Map { get; set; }

        public delegate void NVC_Focused(string key);
        public delegate void ValueChanged();
    }
}
