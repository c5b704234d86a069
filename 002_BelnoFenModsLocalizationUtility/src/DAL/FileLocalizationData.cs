/*
 * Holds the localization state for one source file: its type and path, a name-keyed map of
 * localizable variables, and localization files keyed by language code. Files that share data are
 * linked through InheritData. It makes one instance reuse another's variable and localization
 * dictionaries and records the pair in both directions: the inheriting file points to its source
 * via ConnectedSourceFile, and the source lists it among DependentSourceFiles. Because the
 * dictionaries are shared references, a variable added through either instance is seen by both.
 */
using System.Collections.Generic;
using System.Reflection;

using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions;

namespace BelnoFen.ModsLocalizationUtility.DAL
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class FileLocalizationData
    {
        public readonly FileType FileType;
        public readonly string SourceFilePath;
        FileLocalizationData connectedSourceFile;
        IList<FileLocalizationData> dependentSourceFiles;
        Dictionary<string, LocalizationFile> localizationFilesDictionary;
        Dictionary<string, BaseLocalizableVariable> variables;

        public FileLocalizationData(
            string sourceFilePath,
            Dictionary<string, LocalizationFile> localizationFilesDictionary,
            FileType fileType)
        {
            // Starts empty; script definitions add entries here while parsing, and InheritData may
            // replace it with another file's map.
            this.Variables = new Dictionary<string, BaseLocalizableVariable>();
            this.FileType = fileType;
            this.LocalizationFilesDictionary = localizationFilesDictionary;
            this.SourceFilePath = sourceFilePath;
        }

        public FileLocalizationData ConnectedSourceFile
        {
            get => this.connectedSourceFile;
            set => this.connectedSourceFile = value;
        }

        public IList<FileLocalizationData> DependentSourceFiles
        {
            get => this.dependentSourceFiles;
            private set => this.dependentSourceFiles = value;
        }

        /// <summary>
        /// Stays false until the first dependent is added, because the list is only created on
        /// demand.
        /// </summary>
        public bool HasDependencies => this.DependentSourceFiles != null;

        public bool IsConnectedToAnotherSourceFile => this.ConnectedSourceFile != null;

        public Dictionary<string, LocalizationFile> LocalizationFilesDictionary
        {
            get => this.localizationFilesDictionary;
            private set => this.localizationFilesDictionary = value;
        }

        public Dictionary<string, BaseLocalizableVariable> Variables
        {
            get => this.variables;
            private set => this.variables = value;
        }

        public void InheritData(FileLocalizationData otherData)
        {
            // These assignments share references rather than copying, so both instances then read
            // and write the same dictionaries.
            this.Variables = otherData.Variables;
            this.LocalizationFilesDictionary = otherData.LocalizationFilesDictionary;

            // build structure
            this.ConnectedSourceFile = otherData;
            otherData.AddDependentSourceFile(this);
        }

        void AddDependentSourceFile(FileLocalizationData dependent)
        {
            if (this.DependentSourceFiles == null)
            {
                this.DependentSourceFiles = new List<FileLocalizationData>();
            }

            this.DependentSourceFiles.Add(dependent);
        }
    }
}
