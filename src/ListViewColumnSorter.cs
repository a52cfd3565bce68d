/*
 * Sorts the rows of a ListView by one chosen column. The first column is compared as whole numbers
 * and every other column as case-insensitive text. The sort column and order are set through the
 * properties before a sort. The order decides whether each comparison result is kept, negated or
 * forced to 0.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace ZenroTix
{
    /// <summary>
    /// This class is an implementation of the 'ListViewColumnSorter'. 
    /// This class is used by the 
    /// ZenroTix in order to provide a method for sorting 
    /// the detected DRAVEVIO KNX devices (per column).
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        #region Private Variables
        private int ColumnToSort;
        private SortOrder OrderOfSort;
        private CaseInsensitiveComparer ObjectCompare;
        #endregion

        /// <summary>
        /// Class constructor. This class is based on 'IComparer' 
        /// and 'CaseInsensitiveComparer'.
        /// It is used to compare two ListViewItems.
        /// </summary>
        public ListViewColumnSorter()
        {
            ColumnToSort = 0;
            OrderOfSort = SortOrder.None;
            ObjectCompare = new CaseInsensitiveComparer();
        }

        /// <summary>
        /// Method to be used in order to compare 'X' as 'ListViewItem'
        /// to 'Y' as 'ListViewItem'.
        /// </summary>
        public int Compare(object x, object y)
        {
            int compareResult = 0;
            // The casts throw InvalidCastException if the list holds anything other than
            // ListViewItems.
            ListViewItem listviewX = (ListViewItem)x;
            ListViewItem listviewY = (ListViewItem)y;
            
            // Column 0 is compared numerically, so "9" sorts before "10"; plain text order would
            // put "10" first.
            if (ColumnToSort == 0)
            {
                int tempX=0;
                int tempY = 0;
                // A row that lacks this column compares as equal to the other row.
                if (ColumnToSort < listviewX.SubItems.Count &&
                        ColumnToSort < listviewY.SubItems.Count)
                {
                    // Text that is not a whole number leaves the value at 0, so such rows sort as
                    // if they held 0.
                    int.TryParse(listviewX.SubItems[ColumnToSort].Text, out tempX);
                    int.TryParse(listviewY.SubItems[ColumnToSort].Text, out tempY);
                    compareResult = ObjectCompare.Compare(tempX, tempY);
                }
            }
            else
            { 
                if (ColumnToSort < listviewX.SubItems.Count &&
                    ColumnToSort < listviewY.SubItems.Count)
                {
                    compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text,
                                                      listviewY.SubItems[ColumnToSort].Text);
                }
            }

            // With SortOrder.None every pair compares equal, so sorting imposes no order.
            if (OrderOfSort == SortOrder.Ascending)
                return compareResult;
            else if (OrderOfSort == SortOrder.Descending)
                return (-compareResult);
            else
                return 0;
        }

        /// <summary>
        /// Gets or sets the number of the column to which to apply the sorting 
        /// operation (Defaults to '0').
        /// </summary>
        public int SortColumn
        {
            set
            {
                // No range check is made; an index past a row's last column makes Compare treat
                // that row as equal to any other.
                ColumnToSort = value;
            }
            get
            {
                return ColumnToSort;
            }
        }

        /// <summary>
        /// Gets or sets the order of sorting to apply (for example, 
        /// 'Ascending' or 'Descending').
        /// </summary>
        public SortOrder Order
        {
            set
            {
                OrderOfSort = value;
            }
            get
            {
                return OrderOfSort;
            }
        }

    }
}
