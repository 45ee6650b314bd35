/*
 * Orders ListView rows by a sort-mode string fixed at construction. Compare picks a rule from that
 * string, and three helpers take the key from the item's Tag or from subitem columns 6 and 7. Name
 * sorts use case-insensitive ordinal text comparison. Rating and play count pass their arguments
 * swapped, so larger values sort first.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace callevo.UX
{
    public class ListViewItemComparer : IComparer
    {
        private readonly string _sortOrder;

        public ListViewItemComparer(string sortOrder)
        {
            _sortOrder = sortOrder;
        }

        public int Compare(object x, object y)
        {
            if (x is not ListViewItem itemX || y is not ListViewItem itemY) return 0;

            // An unknown mode string falls back to ascending name order. A pair where either item
            // is not a ListViewItem compares as equal (0).
            return _sortOrder switch
            {
                "Name A-Z" => string.Compare(itemX.Text, itemY.Text, StringComparison.OrdinalIgnoreCase),
                "Name Z-A" => string.Compare(itemY.Text, itemX.Text, StringComparison.OrdinalIgnoreCase),
                "Date Added" => CompareByDate(itemX, itemY),
                "Rating" => CompareByRating(itemY, itemX),
                "Play Count" => CompareByPlayCount(itemY, itemX),
                _ => string.Compare(itemX.Text, itemY.Text, StringComparison.OrdinalIgnoreCase)
            };
        }

        private int CompareByDate(ListViewItem x, ListViewItem y)
        {
            // Tag is read through dynamic, so DateAdded is bound at run time. A null Tag yields
            // DateTime.MinValue, which sorts first in this ascending order.
            var dateX = ((dynamic)x.Tag)?.DateAdded ?? DateTime.MinValue;
            var dateY = ((dynamic)y.Tag)?.DateAdded ?? DateTime.MinValue;
            return DateTime.Compare(dateX, dateY);
        }

        private int CompareByRating(ListViewItem x, ListViewItem y)
        {
            // Extract rating from subitem
            double ratingX = 0, ratingY = 0;

            // Column 6 text such as "4.5 ★" becomes 4.5 once the star is removed and the text is
            // trimmed. A missing column or unparsable text leaves the rating at 0.
            if (x.SubItems.Count > 6)
                double.TryParse(x.SubItems[6].Text.Replace("★", "").Trim(), out ratingX);

            if (y.SubItems.Count > 6)
                double.TryParse(y.SubItems[6].Text.Replace("★", "").Trim(), out ratingY);

            return ratingX.CompareTo(ratingY);
        }

        private int CompareByPlayCount(ListViewItem x, ListViewItem y)
        {
            // Extract play count from subitem
            int countX = 0, countY = 0;

            if (x.SubItems.Count > 7)
                int.TryParse(x.SubItems[7].Text, out countX);

            if (y.SubItems.Count > 7)
                int.TryParse(y.SubItems[7].Text, out countY);

            return countX.CompareTo(countY);
        }
    }
}
