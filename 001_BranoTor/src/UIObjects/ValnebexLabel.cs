using Xamarin.Forms;

using BranoTor.Extensions;

namespace BranoTor.UIObjects
{
    /// <summary>
    /// Represents a label that can be set as required or not
    /// </summary>
    public class ValnebexLabel : Label
    {
        bool _isRequired = false;

        /// <summary>
        /// Sets the object to show as required
        /// </summary>
        public void SetIsRequired()
        {
            // Repeat calls do nothing, so SetRequired runs at most once per label; nothing here
            // clears the flag.
            if (!_isRequired)
            {
                _isRequired = true;
                this.SetRequired();
            }
        }
    }
}
