/*
 * Holds a list of objects and a selected index, and returns the selected item or any item by
 * position. The list starts empty, and no member here adds to it.
 */
using System.Collections.Generic;

using BranoTor.Extensions;
using BranoTor.Objects;

namespace BranoTor.UIObjects
{
    public class FilteredComboBox
    {
        public FilteredComboBox()
        {

        }

        public object getSelectedItem()
        {

            return _objects[_selectedIndex];
        }
        public void setSelectedIndex(int i)
        {

            // The index is not range-checked, so a bad index throws only when getSelectedItem
            // reads it.
            _selectedIndex = i;
        }

        int _selectedIndex = 0;
        List<object> _objects = new List<object>();

        public int getItemCount()
        {

            return _objects.Count;
        }
        public object getItem(int index)
        {

            return _objects[index];
        }
    }
}
