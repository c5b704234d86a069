/*
 * One editable row of the localization table: a localizable variable with its source file, local
 * path, an editable value and per-language translations tracked by a ModifiableDictionary. It
 * implements IEditableObject so an edit can be rolled back: BeginEdit snapshots the row,
 * CancelEdit restores it and EndEdit drops the snapshot. The modified state combines the row's own
 * flag with the flag of its translations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions;

namespace BelnoFen.ModsLocalizationUtility.DAL
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class TableLocalizationEntry : IEditableObject
    {
        TableLocalizationEntry backupCopy;

        bool inEdit;

        bool isModified;

        string value;

        BaseLocalizableVariable variable;

        string fileLocalPath;

        FileLocalizationData fileLocalizationData;

        ModifiableDictionary<string, string> translations;

        public TableLocalizationEntry(
            BaseLocalizableVariable variable,
            FileLocalizationData fileLocalizationData,
            String fileLocalPath,
            Dictionary<string, string> translations)
        {
            // Variables that still need extraction start out modified, so they count as changed
            // before any edit.
            if (variable.IsNeedExtraction)
            {
                this.isModified = true;
            }

            this.Variable = variable;
            // The editable value starts as the variable's key.
            this.value = variable.Key;
            this.FileLocalizationData = fileLocalizationData;
            this.FileLocalPath = fileLocalPath;
            this.Translations = new ModifiableDictionary<string, string>(translations);
        }

        public BaseLocalizableVariable Variable
        {
            get => this.variable;
            private set => this.variable = value;
        }

        public string FileLocalPath
        {
            get => this.fileLocalPath;
            private set => this.fileLocalPath = value;
        }

        public string FileLocalPathWithLine => $"{this.FileLocalPath}:{this.Line}";

        /// <summary>
        /// Pads the line number to five digits, so 42 becomes "path:00042" and a text sort follows
        /// line order for lines below 100000.
        /// </summary>
        public string FileLocalPathWithLineForSort => $"{this.FileLocalPath}:{this.Line:D5}";

        public string FilePath => this.FileLocalizationData.SourceFilePath;

        public bool IsModified 
        {
			// Reports modified if either the row or its translations changed; the setter writes
			// both flags, so setting false clears both.
			get => this.isModified || this.Translations.IsModified;
            set
            {
                this.isModified = value;
                this.Translations.IsModified = value;
			}
        }

        public string Key => this.Variable.Key;

        public int Line => this.Variable.LineNumber;

        public FileLocalizationData FileLocalizationData
        {
            get => this.fileLocalizationData;
            private set => this.fileLocalizationData = value;
        }

        public ModifiableDictionary<string, string> Translations
        { 
            get => this.translations;
            private set => this.translations = value; 
        }

        public string Value
        {
            get => this.value;
            set
            {
                // Compares the raw input before trimming, and any different input marks the row
                // modified; for example, " abc\n" is stored as "abc".
                if (this.value == value)
                {
                    return;
                }

                this.value = value.Trim(' ', '\r', '\n', '\t');
                this.IsModified = true;
            }
        }

        public void BeginEdit()
        {
            // Repeated BeginEdit calls keep the first snapshot.
            if (this.inEdit)
            {
                return;
            }

            this.inEdit = true;
            // MemberwiseClone shares the Translations reference, so the translations are cloned
            // separately to keep the backup unaffected by edits in progress.
            this.backupCopy = (TableLocalizationEntry)this.MemberwiseClone();
            this.backupCopy.Translations = Translations.Clone();
        }

        public void CancelEdit()
        {
            if (!this.inEdit)
            {
                return;
            }

            // Restoring through the setter sets the modified flag, so the flag is restored after
            // it, as the translations are with theirs.
            this.Value = this.backupCopy.Value;
            this.isModified = this.backupCopy.isModified;
            this.Translations = backupCopy.Translations;

            this.EndEdit();
        }

        public void EndEdit()
        {
            if (!this.inEdit)
            {
                return;
            }

            this.inEdit = false;
            this.backupCopy = null;
        }
    }
}
