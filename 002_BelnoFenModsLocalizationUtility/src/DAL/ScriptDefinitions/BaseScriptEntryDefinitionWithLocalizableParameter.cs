/*
 * Base for script call definitions that rewrite a call around one localizable parameter.
 * Subclasses choose the parameter text through WriteParameters, using the index kept in
 * localizableParamIndex.
 */
using System.Collections.Generic;
using System.Text;

namespace BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions
{
    public abstract class BaseScriptEntryDefinitionWithLocalizableParameter
        : BaseScriptEntryDefinition
    {
        byte localizableParamIndexValue;

        protected BaseScriptEntryDefinitionWithLocalizableParameter(
            string token,
            byte localizableParamIndex,
            string shortName)
            : base(token, shortName)
        {
            this.localizableParamIndex = localizableParamIndex;
        }

        protected byte localizableParamIndex
        {
            get => this.localizableParamIndexValue;
            private set => this.localizableParamIndexValue = value;
        }

        public override void Replace(
            StringBuilder scriptBody,
            TableLocalizationEntry localizationEntry,
            List<string> parameters,
            bool isExtraction,
            int offset,
            out int scriptBodyLengthChange)
        {
            // The span runs from offset to the end index reported for the block and its trailing
            // comment. It is removed whole before the new text is inserted at the same offset.
            var scriptLength = this.GetScriptBlockWithCommentEndIndex(scriptBody, offset) - offset;
            scriptBody = scriptBody.Remove(offset, scriptLength);

            var newBody = new StringBuilder();
            newBody.Append(Token);
            newBody.Append("(");

            var key = localizationEntry.Key;

            this.WriteParameters(
                newBody,
                key,
                parameters,
                isExtraction);
            newBody.Append("); // ");

            var comment = localizationEntry.Translations["en_us"];

            // Line breaks are stripped so the English text stays inside the single-line comment; a
            // break would push the rest of the text into code.
            comment = comment.Replace("\r", "").Replace("\n", "");
            newBody.Append(comment);
            newBody.Append("\r\n");

            var newBodyString = newBody.ToString();
            scriptBody.Insert(offset, newBodyString);
            // Lets the caller shift later offsets: removing 30 characters and inserting 45 reports
            // +15.
            scriptBodyLengthChange = newBodyString.Length - scriptLength;
        }

        protected abstract void WriteParameters(
            StringBuilder sb,
            string key,
            List<string> parameters,
            bool isExtraction);
    }
}
