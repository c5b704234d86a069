/*
 * Captures a snapshot of a WPF DataGrid's view state: the scroll offset of a ScrollViewer found
 * through FindChildOfType, each column's width and sort direction, and the item view's sort
 * descriptions. Building a DataGridState reads all three at once and keeps them in read-only
 * fields.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace BelnoFen.ModsLocalizationUtility.Helpers.DataGridState
{
    public struct DataGridColumnState
    {
        public readonly ListSortDirection? SortDirection;

        public readonly DataGridLength Width;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataGridColumnState(DataGridColumn column)
            : this()
        {
            this.Width = column.Width;
            this.SortDirection = column.SortDirection;
        }
    }

    public struct DataGridState
    {
        public readonly DataGridColumnState[] Columns;

        public readonly Point Offset;

        public readonly SortDescription[] SortDescriptions;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Point GetScrollPosition(DataGrid dataGrid)
        {
            var scrollViewer = dataGrid.FindChildOfType<ScrollViewer>();
            if (scrollViewer == null)
            {
                // When no ScrollViewer is found, the offset is (0, 0) rather than an exception, so
                // the constructor still succeeds.
                return new Point(0, 0);
            }

            return new Point(scrollViewer.HorizontalOffset,
                             scrollViewer.VerticalOffset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataGridState(DataGrid dataGrid)
            : this()
        {
            this.Offset = GetScrollPosition(dataGrid);
            // ToArray copies the column values now, in Columns collection order, so later changes
            // to the grid do not alter the snapshot.
            this.Columns = dataGrid.Columns.Select(c => new DataGridColumnState(c)).ToArray();
            this.SortDescriptions = dataGrid.Items.SortDescriptions.ToArray();
        }
    }
}
