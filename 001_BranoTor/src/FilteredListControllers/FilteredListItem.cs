/*
 * Pairs a label with its index in the labels list that UpdateVisibleList reads it from.
 */
namespace BranoTor.FilteredListControllers
{
    public class FilteredListItem
    {
        public int listIndex;
        public string DisplayName { get; }

        public FilteredListItem(int index, string name)
        {
            this.listIndex = index;
            this.DisplayName = name;
        }
    }
}
