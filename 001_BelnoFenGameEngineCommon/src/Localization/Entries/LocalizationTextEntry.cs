/*
 * Holds a single translated string, which Text returns unchanged.
 */
namespace BelnoFen.GameEngine.Common.Localization.Entries
{
    public class LocalizationTextEntry : BaseLocalizationEntry
    {
        public readonly string EntryText;

        public LocalizationTextEntry(string entryText)
        {
            this.EntryText = entryText;
        }

        public override string Text => this.EntryText;

        public override string GetEditableText()
        {
            // Escapes each double quote with a backslash but, unlike the collection form, adds no
            // surrounding quotes.
            return this.Text.Replace("\"", "\\\"");
        }

        public override string ToString()
        {
            return string.Format("Text: {0}", this.Text);
        }
    }
}
