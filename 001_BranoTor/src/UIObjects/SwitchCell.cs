namespace BranoTor.UIObjects
{
    /// <summary>
    /// Represents an object to display on the SwitchCellView
    /// </summary>
    public class SwitchCellItem
    {
        /// <summary>
        /// Item Name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Represents a boolean field inside the item
        /// </summary>
        public bool Selected { get; set; }
        /// <summary>
        /// Associated Data
        /// </summary>
        public object Data { get; set; }
    }
}
