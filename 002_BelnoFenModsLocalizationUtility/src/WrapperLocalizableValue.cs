/*
 * Adapts one DataGrid cell to a bindable Text property. Reads and writes go through the supplied
 * getter and setter on the row's TableLocalizationEntry, and each write is checked by the
 * validation rule first. The entry is taken from the cell's DataContext at construction and again
 * whenever that DataContext changes. A Text change notification then follows so the bound control
 * rereads the value.
 */
namespace BelnoFen.ModsLocalizationUtility
{
    using System;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;

    using BelnoFen.ModsLocalizationUtility.Annotations;
    using BelnoFen.ModsLocalizationUtility.DAL;

    /// <summary>
    /// https://stackoverflow.com/questions/1668775/different-validation-rule-for-each-column-in-a-wpf-datagrid
    /// </summary>
    public class WrapperLocalizableValue : INotifyPropertyChanged
    {
        private readonly Func<TableLocalizationEntry, string> getFunc;

        private readonly Action<TableLocalizationEntry, string> setFunc;

        private readonly ValidationRule validationRule;

        private DataGridCell cell;

        private string error;

        private TableLocalizationEntry tableLocalizationEntry;

        public WrapperLocalizableValue(
            DataGridCell cell,
            Func<TableLocalizationEntry, string> getFunc,
            Action<TableLocalizationEntry, string> setFunc,
            ValidationRule validationRule)
        {
            this.validationRule = validationRule;
            this.cell = cell;
            // Lets the wrapper follow the cell when its row changes; the subscription also ties
            // the wrapper's lifetime to the cell.
            cell.DataContextChanged += this.CellDataContextChangedHandler;
            this.getFunc = getFunc;
            this.setFunc = setFunc;
            this.Update();
            
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Text
        {
            get
            {
                // The getter receives the entry as is, including null when the cell has no row.
                return this.getFunc(this.tableLocalizationEntry);
            }

            set
            {
                // Checked with the invariant culture. An invalid value throws before the setter
                // runs, so the entry keeps its old text.
                var validationResult =
                    this.validationRule.Validate(value, CultureInfo.InvariantCulture);
                if (!validationResult.IsValid)
                {
                    throw new ValidationException(validationResult.ErrorContent.ToString());
                }

                this.setFunc(this.tableLocalizationEntry, value);
            }
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CanBeNull] string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void CellDataContextChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.Update();
            // Raised after the entry is swapped so that bindings fetch the new row's value.
            this.OnPropertyChanged(nameof(this.Text));
        }

        private void Update()
        {
            // A direct cast: a DataContext of any other type throws, and null gives a null entry.
            this.tableLocalizationEntry = (TableLocalizationEntry)this.cell.DataContext;
        }

    }
}
