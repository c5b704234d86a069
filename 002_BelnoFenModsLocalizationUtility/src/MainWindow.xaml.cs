/*
 * Runs the tool's main window. Once loaded, it asks for the Core root folder and exits if none is
 * chosen; otherwise ReloadData loads the four tabs' rows, rebuilds every grid's columns and sets a
 * new MainWindowViewModel as the DataContext. The view model gets callbacks into this window for
 * reloading, focusing the filter and search boxes, and searching. Each reload captures the grids'
 * column widths, sorting and scroll offsets, then puts them back once the new rows are laid out.
 * Search keeps its position in the view model's CurrentSearchIndex, so the next and previous
 * searches continue from the last match.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using BelnoFen.ModsLocalizationUtility.Config;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.DAL.Validation;
using BelnoFen.ModsLocalizationUtility.Helpers;
using BelnoFen.ModsLocalizationUtility.Helpers.DataGridState;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading;
using BelnoFen.ModsLocalizationUtility.ViewModels;

namespace BelnoFen.ModsLocalizationUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null until the first ReloadData; each reload replaces it, and the old one only seeds the
        /// new one's tab, filter and untranslated flag.
        /// </summary>
        private MainWindowViewModel viewModel;

        public MainWindow()
        {
            this.InitializeComponent();
            this.Loaded += this.MainWindowLoaded;
        }

        /// <summary>
        /// The grids in tab order: 0 data XMLs, 1 UI, 2 topics, 3 scripts.
        /// </summary>
        private DataGrid[] Grids => new[] { this.GridXmls, this.GridUI, this.GridTopics, this.GridScripts };

        /// <summary>
        /// Puts a grid back to a layout captured by DataGridState. This is needed because
        /// SetupColumns rebuilds the columns and the new rows replace the old ones.
        /// </summary>
        private static void RestoreState(DataGrid grid, DataGridState state)
        {
            // The column count can differ from the saved one when hidden languages change, so only
            // the columns present in both are restored.
            for (var i = 0; i < Math.Min(grid.Columns.Count, state.Columns.Length); i++)
            {
                grid.Columns[i].Width = state.Columns[i].Width;
                // A column's SortDirection only shows the arrow in its header; the rows are sorted
                // by the SortDescriptions restored below.
                grid.Columns[i].SortDirection = state.Columns[i].SortDirection;
            }

            grid.Items.SortDescriptions.Clear();
            foreach (var sortDescription in state.SortDescriptions)
            {
                grid.Items.SortDescriptions.Add(sortDescription);
            }

            // The scroll viewer is in the grid's visual tree and may not be found, hence the null
            // checks.
            var scrollViewer = grid.FindChildOfType<ScrollViewer>();
            scrollViewer?.ScrollToHorizontalOffset(state.Offset.X);
            scrollViewer?.ScrollToVerticalOffset(state.Offset.Y);
        }

        /// <summary>
        /// Read-only file and key columns, then one editable column per language that is not hidden.
        /// </summary>
        private void SetupColumns(DataGrid grid, string[] languages)
        {
            grid.Columns.Clear();
            grid.Columns.Add(
                new DataGridTextColumn
                    {
                        Header = "File",
                        Binding = new Binding(nameof(TableLocalizationEntry.FileLocalPathWithLine)) { Mode = BindingMode.OneWay },
                        SortMemberPath = nameof(TableLocalizationEntry.FileLocalPathWithLineForSort),
                        IsReadOnly = true
                    });
            grid.Columns.Add(
                new DataGridTextColumn
                    {
                        Header = "Key",
                        Binding = new Binding(nameof(TableLocalizationEntry.Key)) { Mode = BindingMode.OneWay },
                        IsReadOnly = true
                    });

            // The loop variable is fresh in each pass, so each column's getter and setter read and
            // write its own language's entry in Translations.
            foreach (var language in languages.Where(l => !HiddenLanguagesHelper.IsLanguageHidden(l)))
            {
                grid.Columns.Add(
                    new MyCustomDataGridTemplateColumnt(
                        e => e.Translations[language],
                        (e, value) => e.Translations[language] = value,
                        LocalizationEntryValidationRule.Instance)
                        {
                            Header = language,
                            Width = 300,
                            CellTemplate = (DataTemplate)this.FindResource("TranslationCellTemplate"),
                            CellEditingTemplate = (DataTemplate)this.FindResource("TranslationCellEditingTemplate")
                        });
            }
        }

        private void MainWindowLoaded(object sender, RoutedEventArgs e)
        {
            // False means no Core root was chosen, and the tool shuts down without loading
            // anything.
            if (!ModRootPathHelper.SelectCoreModRootPath())
            {
                Application.Current.Shutdown();
                return;
            }

            this.ReloadData();
        }

        /// <summary>
        /// Loads the Core folder into a new view model, keeping the tab, the filter and the grids'
        /// layout of the previous one.
        /// </summary>
        private void ReloadData()
        {
            var oldViewModel = this.viewModel;
            // Captured before SetupColumns clears the columns, which would otherwise lose their
            // widths and sort state.
            var savedState = new SavedDatagridState
                                 {
                                     Xmls = new DataGridState(this.GridXmls),
                                     UI = new DataGridState(this.GridUI),
                                     Topics = new DataGridState(this.GridTopics),
                                     Scripts = new DataGridState(this.GridScripts)
                                 };

            // The trailing separator is needed because the loader cuts this many characters from
            // each source path to get its path relative to the data folder.
            var folderPathCoreData = Path.Combine(GlobalUtility.Config[ConfigKeys.CoreRootPath], "data")
                                     + Path.DirectorySeparatorChar;
            var tabs = ModsLocalizationDataLoader.Load(folderPathCoreData, out var languages);
            foreach (var grid in this.Grids)
            {
                this.SetupColumns(grid, languages);
            }

            // The lists are passed in the order data XMLs, UI, scripts, topics. On the first load
            // there is no old view model, so it opens on tab 0 with an empty filter and
            // untranslated-only off.
            this.viewModel = new MainWindowViewModel(
                this.ReloadData,
                folderPathCoreData,
                tabs[0],
                tabs[1],
                tabs[3],
                tabs[2],
                () => this.TextBoxFilter.Focus(),
                oldViewModel?.SelectedTabIndex ?? 0,
                oldViewModel?.TextFilter ?? string.Empty,
                oldViewModel?.IsFilterUntranslated ?? false,
                () => this.TextBoxSearch.Focus(),
                () => this.Search(1),
                () => this.Search(-1),
                this.SearchNew);
            // Setting the DataContext rebinds the window to the new view model and its rows.
            this.DataContext = this.viewModel;

            // The grids get their rows and scroll viewers in the layout pass that follows.
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                new Action(
                    () =>
                        {
                            RestoreState(this.GridXmls, savedState.Xmls);
                            RestoreState(this.GridUI, savedState.UI);
                            RestoreState(this.GridTopics, savedState.Topics);
                            RestoreState(this.GridScripts, savedState.Scripts);
                        }));
        }

        /// <summary>
        /// Walks the current tab's rows from the last match in the given direction, wrapping round,
        /// to the next row whose key or translation holds the searched text, then selects it.
        /// </summary>
        private void Search(int direction)
        {
            // Only rows left by the current filter and sort are searched, in the order shown.
            var rows = this.viewModel.CurrentTabCollectionView.Cast<TableLocalizationEntry>().ToList();
            if (rows.Count == 0 || TextSearchHelper.IsSearchDisabled)
            {
                return;
            }

            var text = TextSearchHelper.CurrentTextToSearch;
            var comparison = StringComparison.InvariantCultureIgnoreCase;
            // With no previous match, a forward search starts just before the first row and a
            // backward search just after the last, so the first step lands on row 0 or on the last
            // row.
            var start = this.viewModel.CurrentSearchIndex ?? (direction > 0 ? -1 : rows.Count);
            for (var step = 1; step <= rows.Count; step++)
            {
                // C# keeps the sign of the dividend in %, so the count is added before taking the
                // remainder again. For example, with 5 rows, start 0 and direction -1, (-1 % 5 +
                // 5) % 5 gives 4. The last step comes back to the start row, so a lone match is
                // found again.
                var index = ((start + direction * step) % rows.Count + rows.Count) % rows.Count;
                var row = rows[index];
                if (row.Key.IndexOf(text, comparison) < 0
                    && !row.Translations.Any(t => t.Value.IndexOf(text, comparison) >= 0))
                {
                    continue;
                }

                // Stored so the next call continues from this row.
                this.viewModel.CurrentSearchIndex = index;
                var grid = this.Grids[this.viewModel.SelectedTabIndex];
                grid.SelectedItem = row;
                grid.ScrollIntoView(row);
                return;
            }
        }

        private void SearchNew()
        {
            // Clearing the index makes a new search begin from the first row, not from the last
            // match.
            this.viewModel.CurrentSearchIndex = null;
            this.Search(1);
        }
    }
}
