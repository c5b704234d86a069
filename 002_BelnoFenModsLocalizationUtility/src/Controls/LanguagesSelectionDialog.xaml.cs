/*
 * Shows a modal checkbox list of languages and returns the ones the user leaves checked. The
 * constructor makes the window its own DataContext so the markup can bind to Title, Text and
 * CommandNext. It then adds one CheckBox per language to DockPanel, keeping the language in Tag.
 * Show waits for the window to close and, only if CommandNextAction confirmed it, reads the
 * checked Tags back through SelectedLanguages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelnoFen.ModsLocalizationUtility.UI;

namespace BelnoFen.ModsLocalizationUtility.Controls
{
    /// <summary>
    ///     Interaction logic for LanguagesSelectionDialog.xaml
    /// </summary>
    public partial class LanguagesSelectionDialog : Window
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(LanguagesSelectionDialog), new PropertyMetadata(null));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(LanguagesSelectionDialog), new PropertyMetadata(null));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public LanguagesSelectionDialog(
            string   title,
            string   text,
            string[] languages,
            string[] selectedLanguages)
        {
            this.CommandNext = new ActionCommand(CommandNextAction);
            this.Title       = title;
            this.Text        = text;
            this.DataContext = this;

            // Boxes are added only after InitializeComponent, because DockPanel is created by the
            // markup loaded here.
            this.InitializeComponent();

            var items = this.DockPanel.Children;
            foreach (var language in languages)
            {
                // Tag carries the plain language string that SelectedLanguages returns, and a
                // language listed twice gives two boxes. selectedLanguages must not be null, since
                // Contains is called on it.
                items.Add(
                    new CheckBox
                        {
                            Content = new TextBlock { Text = language },
                            Tag = language,
                            IsChecked = selectedLanguages.Contains(language),
                            Margin = new Thickness(10d)
                        });
            }
        }

        public ICommand CommandNext { [MethodImpl(MethodImplOptions.NoInlining)]
        get; [MethodImpl(MethodImplOptions.NoInlining)]
        private set; }

        public string[] SelectedLanguages
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var results = new List<string>();
                // The foreach casts every child to CheckBox, so DockPanel may hold nothing else;
                // results follow the order of the languages array.
                foreach (CheckBox item in this.DockPanel.Children)
                {
                    // IsChecked is a nullable bool, so only a checked box counts and an
                    // indeterminate one is left out.
                    if (item.IsChecked == true)
                    {
                        results.Add((string)item.Tag);
                    }
                }

                return results.ToArray();
            }
        }

        public string Text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (string)this.GetValue(TextProperty); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetValue(TextProperty, value); }
        }

        public string Title
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (string)this.GetValue(TitleProperty); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set { this.SetValue(TitleProperty, value); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] Show(
            string   title,
            string   text,
            string[] languages,
            string[] selectedLanguages)
        {
            var dialog = new LanguagesSelectionDialog(
                    title,
                    text,
                    languages,
                    selectedLanguages);
            // ShowDialog returns true only after DialogResult was set to true. Closing the window
            // any other way gives null, which callers must tell apart from an empty selection.
            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            return dialog.SelectedLanguages;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandNextAction()
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
