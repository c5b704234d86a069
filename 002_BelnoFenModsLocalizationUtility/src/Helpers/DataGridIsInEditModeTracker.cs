/*
 * Tracks whether a DataGrid is editing a cell, as a read-only attached flag that XAML can bind to.
 * Setting the ProcessIsInEditMode attached property to true hooks two static handlers onto the
 * grid's BeginningEdit and CellEditEnding events, and setting it back to false unhooks them. The
 * handlers write IsInEditMode through the private key, so nothing outside this class can change
 * it. The flag stored on each grid is the only state, and the handlers keep no per-grid data.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BelnoFen.ModsLocalizationUtility.Helpers
{
    public static class DataGridIsInEditModeTracker
    {
        /// <summary>
        /// Public identifier for reading or binding the flag; it cannot be set without
        /// IsInEditModePropertyKey.
        /// </summary>
        public static readonly DependencyProperty IsInEditModeProperty;

        public static readonly DependencyProperty ProcessIsInEditModeProperty;

        private static readonly DependencyPropertyKey IsInEditModePropertyKey;

        static DataGridIsInEditModeTracker()
        {
            ProcessIsInEditModeProperty =
                DependencyProperty.RegisterAttached(
                    "ProcessIsInEditMode",
                    typeof(bool),
                    typeof(DataGridIsInEditModeTracker),
                    new FrameworkPropertyMetadata(false, (d, e) =>
                    {
                        // The callback throws when the property is attached to anything other than
                        // a DataGrid. WPF runs it only when the value actually changes, so setting
                        // true twice does not subscribe the handlers twice.
                        var dataGrid = d as DataGrid;
                        if (dataGrid == null)
                        {
                            throw new InvalidOperationException(
                                "ProcessIsInEditMode can only be used with instances of the DataGrid-class");
                        }

                        if ((bool)e.NewValue)
                        {
                            dataGrid.BeginningEdit += DataGridBeginningEdit;
                            dataGrid.CellEditEnding += DataGridCellEditEnding;
                        }
                        else
                        {
                            dataGrid.BeginningEdit -= DataGridBeginningEdit;
                            dataGrid.CellEditEnding -= DataGridCellEditEnding;
                        }
                    }));

            IsInEditModePropertyKey =
                DependencyProperty.RegisterAttachedReadOnly("IsInEditMode", typeof(bool), typeof(DataGridIsInEditModeTracker), new UIPropertyMetadata(false));

            // The public identifier has to come from the key so that reads and the handlers'
            // writes refer to the same registered property.
            IsInEditModeProperty = IsInEditModePropertyKey.DependencyProperty;
        }

        /// <summary>
        ///     Gets a value indicating if the given DataGrid's part is in edit mode.
        /// </summary>
        public static bool GetIsInEditMode(DataGrid dataGrid)
        {
            return (bool)dataGrid.GetValue(IsInEditModeProperty);
        }

        public static bool GetProcessIsInEditMode(DataGrid dataGrid)
        {
            return (bool)dataGrid.GetValue(ProcessIsInEditModeProperty);
        }

        public static void SetProcessIsInEditMode(DataGrid dataGrid, bool value)
        {
            dataGrid.SetValue(ProcessIsInEditModeProperty, value);
        }

        private static void DataGridBeginningEdit(
            object sender,
            DataGridBeginningEditEventArgs e)
        {
            SetIsInEditMode((DataGrid)sender, true);
        }

        private static void DataGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding is raised whether the edit is committed or cancelled, so both paths
            // clear the flag.
            SetIsInEditMode((DataGrid)sender, false);
        }

        private static void SetIsInEditMode(DataGrid dataGrid, bool value)
        {
            dataGrid.SetValue(IsInEditModePropertyKey, value);
        }
    }
}
