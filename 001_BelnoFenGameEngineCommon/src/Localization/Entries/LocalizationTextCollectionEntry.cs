/*
 * Holds several variants of one translation. Text returns the one picked by TakeByRandom, and
 * GetEditableText writes them all as quoted, comma-separated lines.
 */
namespace BelnoFen.GameEngine.Common.Localization.Entries
{
    using System;
    using System.Text;
    using BelnoFen.GameEngine.Common.Extensions;

    public class LocalizationTextCollectionEntry : BaseLocalizationEntry
    {
        public readonly string[] TextEntries;

        public LocalizationTextCollectionEntry(string[] textEntries)
        {
            // At least one variant is required, so Text always has an element to pick from; the
            // array is kept as given, not copied.
            if (textEntries == null || textEntries.Length == 0)
            {
                throw new Exception("No text entries provided!");
            }

            this.TextEntries = textEntries;
        }

        public override string Text => this.TextEntries.TakeByRandom();

        public override string GetEditableText()
        {
            var sb = new StringBuilder(255);
            var isMarkerNeeded = false;
            foreach (var textEntry in this.TextEntries)
            {
                if (isMarkerNeeded)
                {
                    sb.Append(",").AppendLine();
                }

                // Each variant is quoted with its inner quotes escaped, and variants are joined by
                // a comma and a line break; 'a' and 'say "hi"' give '"a",' followed on the next
                // line by '"say \"hi\""'.
                sb.Append("\"").Append(textEntry.Replace("\"", "\\\"")).Append("\"");

                isMarkerNeeded = true;
            }

            return sb.ToString();
        }

        public override string ToString()
        {
            return this.GetEditableText();
        }
    }
}
