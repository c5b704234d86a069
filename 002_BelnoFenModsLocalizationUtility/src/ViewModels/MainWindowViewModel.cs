/*
 * Backs the main localization editor window by holding four lists of localization entries, one per
 * tab, and exposing them as WPF collection views. All entries are also joined into one array,
 * which is what is counted, saved and passed to CSV import and export. Text and untranslated
 * filters share one predicate, which is attached to each tab's view the first time that tab is
 * opened. A tab is refreshed only when it is current or becomes current. Save, reload, language
 * and folder commands show message boxes. Each of them ends by calling the reload callback
 * supplied by the owner, and only the owner knows what reloading rebuilds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Logging;
using BelnoFen.ModsLocalizationUtility.Annotations;
using BelnoFen.ModsLocalizationUtility.Controls;
using BelnoFen.ModsLocalizationUtility.DAL;
using BelnoFen.ModsLocalizationUtility.Helpers;
using BelnoFen.ModsLocalizationUtility.UI;

namespace BelnoFen.ModsLocalizationUtility.ViewModels
{
    /// <summary>
    /// Commands are built from private handlers or from callbacks passed in by the owner. Filtering
    /// and search state live here and in TextSearchHelper, and TextSearchHelper is static, so its
    /// search text is shared across instances.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These hold the caller's lists as given, not copies. The tab views and
        /// AllLocalizationEntries are built from them, so items edited in a tab are the same
        /// objects that get counted and saved.
        /// </summary>
        private readonly IList<TableLocalizationEntry>
            localizationEntriesDataXmls,
            localizationEntriesScripts,
            localizationEntriesTopics,
            localizationEntriesUI;

        /// <summary>
        /// Supplied by the owner and called after a successful save, a core folder change, a
        /// hidden-languages change or a confirmed reload.
        /// </summary>
        private readonly Action reloadDataAction;

        /// <summary>
        /// Cached result of RefreshIsFilterDisabled. It lets FilterMethod accept every item at once
        /// when there is no text filter and untranslated filtering is off.
        /// </summary>
        private bool isFilterDisabled = true;

        private bool isFilterUntranslated;

        private int selectedTabIndex;

        private ICollectionView tabDataXmls;

        private ICollectionView tabScripts;

        private ICollectionView tabTopics;

        private ICollectionView tabUI;

        private string textFilter;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Field assignment comes first, because the filter-disabled flag and the first tab view
        /// both read the entry lists and the filter values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MainWindowViewModel(
            Action reloadDataAction,
            string folderPathCoreData,
            IList<TableLocalizationEntry> localizationEntriesDataXmls,
            IList<TableLocalizationEntry> localizationEntriesUI,
            IList<TableLocalizationEntry> localizationEntriesScripts,
            IList<TableLocalizationEntry> localizationEntriesTopics,
            Action actionFocusFilter,
            int selectedTabIndex,
            string setTextFilter,
            bool setIsFilterUntranslated,
            Action actionFocusSearch,
            Action actionSearchNext,
            Action actionSearchPrevious,
            Action actionSearchNew)
        {
            this.reloadDataAction = reloadDataAction;
            this.FolderPathCoreData = folderPathCoreData;
            this.localizationEntriesDataXmls = localizationEntriesDataXmls;
            this.localizationEntriesUI = localizationEntriesUI;
            this.localizationEntriesScripts = localizationEntriesScripts;
            this.localizationEntriesTopics = localizationEntriesTopics;

            // The array is joined in the order Data XMLs, UI, Scripts, Topics. This differs from
            // the tab index order, where 2 is Topics and 3 is Scripts, so the two orders must not
            // be assumed to match.
            this.AllLocalizationEntries = this.localizationEntriesDataXmls
                                              .Concat(this.localizationEntriesUI
                                                          .Concat(localizationEntriesScripts
                                                                      .Concat(localizationEntriesTopics)))
                                              .ToArray();

            // commands
            this.CommandReload = new ActionCommand(this.CommandReloadAction);
            this.CommandChangeFolderCore = new ActionCommand(this.CommandChangeFolderCoreAction);
            // Wrapped in a lambda because CommandSaveAction has an optional parameter; the lambda
            // calls it with its default of true.
            this.CommandSave = new ActionCommand(() => this.CommandSaveAction());
            this.CommandSaveForce = new ActionCommand(this.CommandSaveForceAction);
            this.CommandAddLanguage = new ActionCommand(this.CommandAddLanguageAction);
            this.CommandCsvExport = new ActionCommand(this.CommandCsvExportAction);
            this.CommandCsvImport = new ActionCommand(this.CommandCsvImportAction);
            this.CommandExportLanguageMod = new ActionCommand(this.CommandExportLanguageModAction);
            this.CommandHideShowLanguages = new ActionCommand(this.CommandHideShowLanguagesAction);

            // The focus and search commands just forward to callbacks supplied by the owner
            // window, so their behaviour is defined there.
            this.CommandFocusFilter = new ActionCommand(actionFocusFilter);

            this.CommandFocusSearch = new ActionCommand(actionFocusSearch);
            this.CommandSearchPrevious = new ActionCommand(actionSearchPrevious);
            this.CommandSearchNext = new ActionCommand(actionSearchNext);
            this.CommandSearchNew = new ActionCommand(actionSearchNew);

            // These are set on the fields directly, skipping the property setters. This avoids
            // refreshing a view that does not exist yet, and it also leaves a null filter text
            // null rather than empty, which IsNullOrEmpty treats the same way.
            this.textFilter = setTextFilter;
            this.isFilterUntranslated = setIsFilterUntranslated;
            // This must run before UpdateSelectedTab, so the filter attached to the first view
            // already sees the correct disabled flag.
            this.RefreshIsFilterDisabled();

            // update selected tab
            this.selectedTabIndex = selectedTabIndex;
            // Creates the collection view for the starting tab and attaches the filter to it.
            this.UpdateSelectedTab();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TableLocalizationEntry[] AllLocalizationEntries { get; set; }

        public ICommand CommandAddLanguage { get; private set; }

        public ICommand CommandChangeFolderCore { get; private set; }

        public ICommand CommandCsvExport { get; private set; }

        public ICommand CommandCsvImport { get; private set; }

        public ICommand CommandExportLanguageMod { get; private set; }

        public ICommand CommandFocusFilter { get; private set; }

        public ICommand CommandFocusSearch { get; private set; }

        public ICommand CommandHideShowLanguages { get; private set; }

        public ICommand CommandReload { get; private set; }

        public ICommand CommandSave { get; private set; }

        public ICommand CommandSaveForce { get; private set; }

        public ActionCommand CommandSearchNew { get; private set; }

        public ICommand CommandSearchNext { get; private set; }

        public ICommand CommandSearchPrevious { get; private set; }

        /// <summary>
        /// Set back to null whenever the selected tab changes.
        /// </summary>
        public int? CurrentSearchIndex { get; set; }

        public ICollectionView CurrentTabCollectionView { get; private set; }

        public string FolderPathCoreData { get; private set; }

        public bool IsFilterUntranslated
        {
            get => this.isFilterUntranslated;
            set
            {
                // An unchanged value returns early, which avoids a needless refresh of the current
                // view.
                if (this.isFilterUntranslated == value)
                {
                    return;
                }

                this.isFilterUntranslated = value;
                this.RefreshFilter();
            }
        }

        /// <summary>
        /// Counted fresh on each read by scanning every entry. No change notification is raised for
        /// it.
        /// </summary>
        public int ModificationsCount
            => this.AllLocalizationEntries.Count(e => e.IsModified);

        public int SelectedTabIndex
        {
            // Index mapping used by UpdateSelectedTab: 0 is Data XMLs, 1 is UI, 2 is Topics and 3
            // is Scripts.
            get => this.selectedTabIndex;
            set
            {
                if (this.selectedTabIndex == value)
                {
                    return;
                }

                this.selectedTabIndex = value;
                this.UpdateSelectedTab();
            }
        }

        public ICollectionView TabDataXmls
        {
            get => this.tabDataXmls;
            private set
            {
                if (this.tabDataXmls == value)
                {
                    return;
                }

                this.tabDataXmls = value;
                this.OnPropertyChanged(nameof(this.TabDataXmls));
            }
        }

        public ICollectionView TabScripts
        {
            get => this.tabScripts;
            private set
            {
                if (this.tabScripts == value)
                {
                    return;
                }

                this.tabScripts = value;
                this.OnPropertyChanged(nameof(this.TabScripts));
            }
        }

        public ICollectionView TabTopics
        {
            get => this.tabTopics;
            set
            {
                if (this.tabTopics == value)
                {
                    return;
                }

                this.tabTopics = value;
                this.OnPropertyChanged(nameof(this.TabTopics));
            }
        }

        public ICollectionView TabUI
        {
            get => this.tabUI;
            private set
            {
                if (this.tabUI == value)
                {
                    return;
                }

                this.tabUI = value;
                this.OnPropertyChanged(nameof(this.TabUI));
            }
        }

        public string TextFilter
        {
            get => this.textFilter;
            set
            {
                // Null is turned into an empty string before comparing, so setting null after
                // empty is treated as no change.
                value = value ?? string.Empty;
                if (this.textFilter == value)
                {
                    return;
                }

                this.textFilter = value;
                this.RefreshFilter();
            }
        }

        public string TextSearch
        {
            // The search text is kept in the static TextSearchHelper rather than on this instance.
            get => TextSearchHelper.CurrentTextToSearch;
            set
            {
                value = value ?? string.Empty;
                if (value == TextSearchHelper.CurrentTextToSearch)
                {
                    return;
                }

                TextSearchHelper.CurrentTextToSearch = value;
                // Any real change to the search text starts a new search through the owner's
                // callback.
                this.CommandSearchNew.Execute(null);
            }
        }

        /// <summary>
        /// Returns true only when saving and the follow-up reload both complete without throwing.
        /// Any exception is reported to the user and gives false, and the reload is then skipped.
        /// </summary>
        public bool DoSave()
        {
            try
            {
                // Only entries flagged as modified take part. The utility groups them by file so
                // that each changed file is written once.
                var dirtyFiles = LocalizationSaveUtility.GetModifiedFilesGroups(this.AllLocalizationEntries);

                LocalizationSaveUtility.Save(dirtyFiles);
                MessageBox.Show(
                    "Saved successfully!",
                    "Saving completed",
                    MessageBoxButton.OK);
                // Called only after the success message is closed, so the data on screen is
                // rebuilt from what was just saved.
                this.reloadDataAction();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error during save. Something maybe saved wrong. Re-saving recommended!"
                    + Environment.NewLine
                    + LoggerHelper.GetExceptionString(ex),
                    "Saving failed",
                    MessageBoxButton.OK);
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandAddLanguageAction()
        {
            // Plain string joining with no separator added. The core folder path therefore has to
            // end with a separator, for example ".../Core/" giving ".../Core/languages".
            var path = this.FolderPathCoreData + "languages";

            var result = MessageBox.Show(
                $"To add a new language please create the language definition XML file for it at \"{path}\" folder. Do you want to go there?",
                "Adding new language",
                MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                // Opens the folder path through the shell, which normally shows it in the file
                // explorer.
                Process.Start(path);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandChangeFolderCoreAction()
        {
            // The true argument is passed through to the helper. The return value tells whether a
            // new core folder was chosen, and a reload happens only in that case.
            var isModFolderChanged = ModRootPathHelper.SelectCoreModRootPath(true);
            if (isModFolderChanged)
            {
                this.reloadDataAction();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandCsvExportAction()
        {
            try
            {
                LocalizationImportExportUtility.Export(this.AllLocalizationEntries);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error during export. Something maybe saved wrong."
                    + Environment.NewLine
                    + LoggerHelper.GetExceptionString(ex),
                    "Export failed",
                    MessageBoxButton.OK);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandCsvImportAction()
        {
            try
            {
                // Import changes the entries in place, so no reload is needed.
                LocalizationImportExportUtility.Import(this.AllLocalizationEntries);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error during import. Something maybe saved wrong."
                    + Environment.NewLine
                    + LoggerHelper.GetExceptionString(ex),
                    "Import failed",
                    MessageBoxButton.OK);
            }

            // The refresh runs even after a failed import, so the visible tab re-filters against
            // whatever values were changed before the error.
            this.CurrentTabCollectionView.Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandExportLanguageModAction()
        {
            try
            {
                // Asks to save first, without the nothing-to-save message. Because
                // CommandSaveAction returns true when the user declines, the export still runs
                // then, on the files as they are on disk.
                var result = this.CommandSaveAction(false);
                if (result)
                {
                    LocalizationModExportUtility.Export(this.FolderPathCoreData);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error during export of the language mod. Something maybe saved wrong."
                    + Environment.NewLine
                    + LoggerHelper.GetExceptionString(ex),
                    "Export failed",
                    MessageBoxButton.OK);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandHideShowLanguagesAction()
        {
            // Pending edits must be saved or declined first, because changing hidden languages
            // ends with a reload that discards unsaved edits. Export goes ahead unless the save
            // itself failed.
            var result = this.CommandSaveAction(false);
            if (!result)
            {
                return;
            }

            var languages = ModsLanguagesDefinitionsLoader.Load(this.FolderPathCoreData);
            var languagesHidden = HiddenLanguagesHelper.HiddenLanguages;

            // The dialog starts with the currently hidden languages selected and returns the new
            // selection.
            languagesHidden = LanguagesSelectionDialog.Show(
                "Languages filter",
                "Please select languages you want to hide",
                languages,
                languagesHidden);

            // A null result means the dialog was cancelled, so the stored setting and the loaded
            // data stay as they were.
            if (languagesHidden == null)
            {
                return;
            }

            HiddenLanguagesHelper.HiddenLanguages = languagesHidden;
            this.reloadDataAction();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandReloadAction()
        {
            var result = MessageBox.Show(
                "Are you sure want to reload the localization data?"
                + Environment.NewLine
                + "All changes in all Tabs will be discarded.",
                "Are you sure?",
                MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                this.reloadDataAction();
            }
        }

        /// <summary>
        /// Returns false only when DoSave fails. Having nothing to save, or the user choosing No,
        /// both return true so that callers can continue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CommandSaveAction(bool displayDialogIfNothingToSave = true)
        {
            var count = this.ModificationsCount;
            if (count == 0)
            {
                if (displayDialogIfNothingToSave)
                {
                    MessageBox.Show(
                        "You didn't done any modifications.",
                        "Nothing to save",
                        MessageBoxButton.OK);
                }

                // Nothing is modified, so this counts as success, and the message is shown only
                // when called from the Save command.
                return true;
            }

            var result = MessageBox.Show(
                $"Are you sure want to save changes? Total {count} entrie(s) changed.",
                "Are you sure?",
                MessageBoxButton.YesNo);

            if (result != MessageBoxResult.Yes)
            {
                return true;
            }

            return this.DoSave();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommandSaveForceAction()
        {
            var result = MessageBox.Show(
                $"Are you sure want to force save every entry?{Environment.NewLine}"
                + $"It will modify the source files and ensure that the text comments are match their localization entries.{Environment.NewLine}"
                + $"It must be used only by BelnoFen Studio members when editing the original files.{Environment.NewLine}{Environment.NewLine}"
                + $"Total {this.AllLocalizationEntries.Length} entries will be written.",
                "Are you sure?",
                MessageBoxButton.YesNo);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Every entry is flagged as modified so that the modified-files grouping in DoSave
            // takes every file and rewrites it in full.
            foreach (var entry in this.AllLocalizationEntries)
            {
                entry.IsModified = true;
            }

            this.DoSave();
        }

        /// <summary>
        /// Used as the Filter predicate of each tab's view and called once per item on each
        /// refresh. Untranslated filtering runs first and can only reject. After that, an empty
        /// text filter accepts the entry; otherwise the entry is accepted only if its file path,
        /// its value or any of its translations contains the text, ignoring case.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool FilterMethod(object sender)
        {
            if (this.isFilterDisabled)
            {
                return true;
            }

            var entry = (TableLocalizationEntry)sender;

            if (this.isFilterUntranslated)
            {
                var hiddenLanguages = HiddenLanguagesHelper.HiddenLanguages;
                // An entry is rejected when every language that is not hidden already has text.
                // For example, with en_us "Sword" and a visible de_de "", not all visible
                // languages have text, so the entry passes this check.
                if (entry.Translations
                         .Where(t => !hiddenLanguages.Contains(t.Key))
                         .All(p => p.Value.Length != 0))
                {
                    return false;
                }

                // Assumes every entry has an "en_us" key, and the indexer throws if it is missing.
                // Entries whose English text is empty, "(Unused)" or "(scripted)" are treated as
                // needing no translation.
                var value = entry.Translations["en_us"];
                if (value.Length == 0
                    || value.Equals("(Unused)")
                    || value.Equals("(scripted)"))
                {
                    return false;
                }
            }

            var textFilter = this.textFilter;
            if (string.IsNullOrEmpty(textFilter))
            {
                return true;
            }

            var comparer = StringComparison.InvariantCultureIgnoreCase;

            // The text is searched in the file path, the entry value and every translation, hidden
            // languages included.
            if (entry.FileLocalPath.IndexOf(textFilter, comparer) > -1
                || entry.Value.IndexOf(textFilter, comparer) > -1
                || entry.Translations.Any(t => t.Value.IndexOf(textFilter, comparer) > -1))
            {
                return true;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshFilter()
        {
            this.RefreshIsFilterDisabled();

            if (this.CurrentTabCollectionView != null)
            {
                this.CurrentTabCollectionView.Refresh();
            }
        }

        /// <summary>
        /// Filtering is off only when both filters are inactive. For example, a text of "" with
        /// untranslated off gives true, while a text of "" with untranslated on gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshIsFilterDisabled()
        {
            this.isFilterDisabled = string.IsNullOrEmpty(this.textFilter)
                                    && !this.isFilterUntranslated;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateSelectedTab()
        {
            // A previous search position refers to rows of the old tab, so it is cleared.
            this.CurrentSearchIndex = null;
            var init = false;
            // Each tab's view is created on first visit from the default view of its list and then
            // reused. An index outside 0 to 3 leaves CurrentTabCollectionView as it was.
            switch (this.SelectedTabIndex)
            {
                case 0:
                    if (this.TabDataXmls == null)
                    {
                        this.TabDataXmls = CollectionViewSource.GetDefaultView(this.localizationEntriesDataXmls);
                        init = true;
                    }

                    this.CurrentTabCollectionView = this.TabDataXmls;
                    break;

                case 1:
                    if (this.TabUI == null)
                    {
                        this.TabUI = CollectionViewSource.GetDefaultView(this.localizationEntriesUI);
                        init = true;
                    }

                    this.CurrentTabCollectionView = this.TabUI;
                    break;

                case 2:
                    if (this.TabTopics == null)
                    {
                        this.TabTopics = CollectionViewSource.GetDefaultView(this.localizationEntriesTopics);
                        init = true;
                    }

                    this.CurrentTabCollectionView = this.TabTopics;
                    break;

                case 3:
                    if (this.TabScripts == null)
                    {
                        this.TabScripts = CollectionViewSource.GetDefaultView(this.localizationEntriesScripts);
                        init = true;
                    }

                    this.CurrentTabCollectionView = this.TabScripts;
                    break;
            }

            // The filter is attached only when a view is first created, and attaching it applies
            // it straight away. A reused view is refreshed instead, because RefreshFilter
            // refreshes only the view that was current when the filter changed.
            if (init)
            {
                this.CurrentTabCollectionView.Filter += this.FilterMethod;
            }
            else
            {
                this.CurrentTabCollectionView.Refresh();
            }
        }
    }
}
