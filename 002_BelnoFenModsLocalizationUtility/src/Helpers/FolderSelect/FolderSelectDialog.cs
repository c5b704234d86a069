using System;
using System.Windows.Forms;
using System.Windows.Interop;

namespace BelnoFen.ModsLocalizationUtility.Helpers.FolderSelect
{
    /// <summary>
    /// Lets the user pick a folder, in a folder browser owned by the main window.
    /// </summary>
    public class FolderSelectDialog
    {
        public string FileName { get; private set; }

        public string InitialDirectory { get; set; }

        /// <summary>
        /// True when a folder was chosen; FileName then holds it.
        /// </summary>
        public bool ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = this.InitialDirectory })
            {
                var mainWindow = System.Windows.Application.Current.MainWindow;
                var owner = new WindowWrapper(mainWindow == null ? IntPtr.Zero : new WindowInteropHelper(mainWindow).Handle);
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }

                this.FileName = dialog.SelectedPath;
                return true;
            }
        }
    }
}
