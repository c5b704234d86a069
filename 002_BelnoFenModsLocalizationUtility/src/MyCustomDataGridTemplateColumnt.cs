/*
 * A DataGrid template column that gives each cell a WrapperLocalizableValue built from the
 * column's getter, setter and validation rule. This lets one template show and edit different
 * fields of a TableLocalizationEntry. Both the display and editing elements pass through Process,
 * which expands the template, takes its root and makes the wrapper its DataContext. When editing,
 * the TextBox gets focus with the caret at the end, and a commit is refused while the binding
 * reports a validation error.
 */
namespace BelnoFen.ModsLocalizationUtility
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;

    using BelnoFen.ModsLocalizationUtility.DAL;

    public class MyCustomDataGridTemplateColumnt : DataGridTemplateColumn
    {
        public MyCustomDataGridTemplateColumnt(
            Func<TableLocalizationEntry, string> getFunc,
            Action<TableLocalizationEntry, string> setFunc,
            ValidationRule validationRule)
        {
            this.SetFunc = setFunc;
            this.ValidationRule = validationRule;
            this.GetFunc = getFunc;
        }

        public Func<TableLocalizationEntry, string> GetFunc { get; set; }

        public Action<TableLocalizationEntry, string> SetFunc { get; set; }

        public ValidationRule ValidationRule { get; set; }

        protected override bool CommitCellEdit(FrameworkElement editingElement)
        {
            // Assumes the editing template's root is an AdornerDecorator wrapping a TextBox.
            // UpdateSource pushes the typed text into the wrapper's Text setter.
            var expr = ((TextBox)((AdornerDecorator)editingElement).Child).GetBindingExpression(
                TextBox.TextProperty);
            expr.UpdateSource();
            // Returning false keeps the cell in edit mode, so invalid text is never committed.
            if (expr.HasValidationError)
            {
                return false;
            }

            return base.CommitCellEdit(editingElement);
        }

        protected override FrameworkElement GenerateEditingElement(
            DataGridCell cell,
            object dataItem)
        {
            // The base returns a ContentPresenter holding the template; Process hands back the
            // template's root element instead.
            var editorWrapper = base.GenerateEditingElement(cell, dataItem);
            
            var adorerContainer =
                (AdornerDecorator)
                this.Process(cell, (ContentPresenter)editorWrapper);

            var tb = (TextBox)adorerContainer.Child;
            // Waits for Loaded so focus and caret work once the box is in the tree. For example,
            // with text "Hello" the caret goes to index 5, after the last character.
            tb.Loaded += (s, e) =>
            {
                tb.Focus();
                tb.CaretIndex = ((string)tb.GetValue(TextBox.TextProperty)).Length;
            };
            
            return adorerContainer;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var contentPresenter = (ContentPresenter)base.GenerateElement(cell, dataItem);
            return this.Process(cell, contentPresenter);
        }

        private FrameworkElement Process(DataGridCell cell, ContentPresenter contentPresenter)
        {
            // Forces the template's visuals to be built so that child 0 can be read right away.
            contentPresenter.ApplyTemplate();
            var topLeveladorerContainerControl =
                (FrameworkElement)VisualTreeHelper.GetChild(contentPresenter, 0);

            // The presenter's content is cleared and the root's DataContext becomes the wrapper.
            // Template bindings such as Text then resolve against the wrapper, not the row item.
            contentPresenter.Content = null;

            topLeveladorerContainerControl.DataContext =
                new WrapperLocalizableValue(
                    cell,
                    this.GetFunc,
                    this.SetFunc,
                    this.ValidationRule);

            return topLeveladorerContainerControl;
        }
    }
}
