/*
 * Makes sure the configured Core mod root path points to an existing directory, asking the user in
 * a loop until one is chosen or they cancel. Each chosen path is made absolute, stored and saved
 * to the config at once. The method returns true only when the loop ends with an existing
 * directory.
 */
using System;
using System.IO;
using System.Windows;
using BelnoFen.ModsLocalizationUtility.Config;
using BelnoFen.ModsLocalizationUtility.Helpers.FolderSelect;

namespace BelnoFen.ModsLocalizationUtility.Helpers
{
    internal static class ModRootPathHelper
    {
        public static bool SelectCoreModRootPath(bool forceSelectFolder = false)
        {
            var config = GlobalUtility.Config;
            var path = config[ConfigKeys.CoreRootPath];
            // The dialog's start folder is computed before forceSelectFolder clears path. A forced
            // reselect therefore still opens at the stored folder when that folder exists.
            var folderRoot = string.IsNullOrEmpty(path) || !Directory.Exists(path)
                            ? Environment.CurrentDirectory
                            : path;

            if (forceSelectFolder)
            {
                path = null;
            }

            while (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                // A forced selection skips this prompt and opens the dialog directly.
                if (!forceSelectFolder
                    && MessageBox.Show(
                            "This application needs the Core mod folder "
                            + "(unpacked, with \"data\" and \"content\" folders inside).",
                            "Needs Core mod folder",
                            MessageBoxButton.OKCancel)
                    == MessageBoxResult.Cancel)
                {
                    return false;
                }

                // select folder with explorer
                var dialog = new FolderSelectDialog { InitialDirectory = folderRoot };
                if (!dialog.ShowDialog())
                {
                    return false;
                }

                path = Path.GetFullPath(dialog.FileName);
                config[ConfigKeys.CoreRootPath] = path;
                config.SaveSettings();
            }

            return true;
        }
    }
}
