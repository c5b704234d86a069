/*
 * Value type that holds one DataGridState for each of four tables: scripts, topics, UI and XMLs.
 * Assigning a SavedDatagridState copies all four fields at once.
 */
using System.Windows.Controls;

namespace BelnoFen.ModsLocalizationUtility.Helpers.DataGridState
{
    public struct SavedDatagridState
    {
        DataGridState scripts;

        DataGridState topics;

        DataGridState ui;

        DataGridState xmls;

        public DataGridState Scripts
        {
            get => this.scripts;
            set => this.scripts = value;
        }

        public DataGridState Topics
        {
            get => this.topics;
            set => this.topics = value;
        }

        public DataGridState UI
        {
            get => this.ui;
            set => this.ui = value;
        }

        public DataGridState Xmls
        {
            get => this.xmls;
            set => this.xmls = value;
        }
    }
}
