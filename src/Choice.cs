using System.Collections.Generic;

namespace Circuit
{
    /// <summary>
    /// The items of an edit value that is picked from a list, and the picked one. The selection
    /// is kept as the item itself, so it stays on the same item when the list is sorted.
    /// </summary>
    public class Choice : List<string>
    {
        string _selectedItem;

        public Choice()
        {
        }

        public Choice(IEnumerable<string> items)
            : base(items)
        {
        }

        /// <summary>
        /// Whether an item that is not in the list may be chosen; choosing it adds it.
        /// </summary>
        public bool CanAdd { get; set; }

        /// <summary>
        /// Null when nothing is selected. Setting an item that is not in the list adds it when
        /// CanAdd is true, and clears the selection otherwise.
        /// </summary>
        public string SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (value != null && !Contains(value))
                {
                    if (CanAdd)
                        Add(value);
                    else
                        value = null;
                }
                _selectedItem = value;
            }
        }

        /// <summary>
        /// -1 when nothing is selected.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedItem == null ? -1 : IndexOf(_selectedItem); }
            set { _selectedItem = (value >= 0 && value < Count) ? this[value] : null; }
        }
    }
}
