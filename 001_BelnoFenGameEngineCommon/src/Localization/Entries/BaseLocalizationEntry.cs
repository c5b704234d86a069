/*
 * Common base for a translated value: Text gives the text to display, and GetEditableText gives it
 * in the escaped form used for editing.
 */
namespace BelnoFen.GameEngine.Common.Localization.Entries
{
    public abstract class BaseLocalizationEntry
    {
        public abstract string Text { get; }

        public abstract string GetEditableText();

        public override string ToString()
        {
            return string.Format("Text: {0}", this.Text);
        }
    }
}
