/*
 * Handles script calls in which two parameters are localizable together. Parse registers each
 * parameter as a variable in the file's shared Variables map, links the two to each other and
 * marks the first as primary. Replace later rewrites the call so both parameter slots hold the
 * variables' keys, followed by a comment that joins their two comments.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading.Scripts;

namespace BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions
{
    public class DoubleVariablesScriptEntryDefinition : BaseScriptEntryDefinition
    {
        public readonly int IndexFirstVar;

        public readonly int IndexSecondVar;

        /// <summary>
        /// The short name is looked up by token in the loader's binding table, so the token must
        /// already be listed there.
        /// </summary>
        public DoubleVariablesScriptEntryDefinition(string token, int indexFirstVar, int indexSecondVar)
            : base(token, ModsLocalizationDataScriptsLoader.ScriptEntryShortnameBinding[token])
        {
            this.IndexFirstVar = indexFirstVar;
            this.IndexSecondVar = indexSecondVar;
        }

        public override void Replace(
            StringBuilder scriptBody,
            TableLocalizationEntry localizationEntry,
            List<string> parameters,
            bool isExtraction,
            int offset,
            out int scriptBodyLengthChange)
        {
            var scriptLength = this.GetScriptBlockWithCommentEndIndex(scriptBody, offset) - offset;
            scriptBody = scriptBody.Remove(offset, scriptLength);

            var newBody = new StringBuilder();
            newBody.Append(Token);
            newBody.Append("(");

            var variable = (JavascriptLocalizableVariable)localizationEntry.Variable;

            // The partner linked in Parse is read as ConnectedVariables[0], and its key follows
            // the entry's own key.
            var additionalVars = new List<string>
                                     {
                                         variable.Key, variable.ConnectedVariables[0].Key
                                     };
            this.WriteParameters(newBody, additionalVars, parameters, isExtraction);
            newBody.Append("); // ");

            var comment = variable.Comment;
            comment = comment.Replace("\r", "").Replace("\n", "");

            var comment2 = variable.ConnectedVariables[0].Comment;
            comment2 = comment2.Replace("\r", "").Replace("\n", "");

            // If both comments are present the result is "first: second", and if only one is
            // present it appears alone. If neither is present, the text after "// " stays empty.
            if (!string.IsNullOrEmpty(comment))
            {
                newBody.Append(comment);
                if (!string.IsNullOrEmpty(comment2))
                {
                    newBody.Append(": ");
                    newBody.Append(comment2);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(comment2))
                {
                    newBody.Append(comment2);
                }
            }

            newBody.Append("\r\n");

            var newBodyString = newBody.ToString();
            scriptBody.Insert(offset, newBodyString);
            scriptBodyLengthChange = newBodyString.Length - scriptLength;
        }

        void WriteParameters(
            StringBuilder sb,
            List<string> vars,
            List<string> parameters,
            bool isExtraction)
        {
            var max = parameters.Count;
            for (var i = 0; i < max; i++)
            {
                // Both marked slots take a key from vars at index i - IndexFirstVar. For example,
                // with IndexFirstVar 1, IndexSecondVar 2 and the parameters a, b, c, d, the output
                // is "a, firstKey, secondKey, d".
                if (i == this.IndexFirstVar
                    || i == this.IndexSecondVar)
                {
                    sb.Append(vars[i - this.IndexFirstVar]);
                }
                else
                {
                    sb.Append(parameters[i]);
                }

                // Separators go between items only, so no comma follows the last parameter.
                if (i < max - 1)
                {
                    sb.Append(", ");
                }
            }
        }

        protected override void Parse(
            int lineNumber,
            int filePosition,
            List<string> parameters,
            FileLocalizationData fileLocalizationData)
        {
            var firstVar = this.ParseVariable(
                lineNumber,
                filePosition,
                fileLocalizationData,
                parameters,
                this.IndexFirstVar);
            // If either parameter is not a variable, the call gets no links; when only the second
            // fails, the first stays registered in Variables without a partner.
            if (firstVar == null)
            {
                return;
            }

            var secondVar = this.ParseVariable(
                lineNumber,
                filePosition,
                fileLocalizationData,
                parameters,
                this.IndexSecondVar);
            if (secondVar == null)
            {
                return;
            }

            // The links run both ways, but only the first variable is marked primary.
            firstVar.AddConnectedVariable(secondVar);
            secondVar.AddConnectedVariable(firstVar);
            firstVar.IsPrimaryVariable = true;
        }

        JavascriptLocalizableVariable ParseVariable(
            int lineNumber,
            int filePosition,
            FileLocalizationData fileLocalizationData,
            List<string> parameters,
            int parameterIndex)
        {
            var param = parameters[parameterIndex];

            var newVariables = fileLocalizationData.Variables;

            // A leading quote marks literal text; param must be non-empty for this check to work.
            var isCustomNumber = param[0] == '"';
            if (!isCustomNumber)
            {
                // A parameter that is not literal must parse as an id number; otherwise no
                // variable is created.
                if (ParseIdNumberFromString(param) == null)
                {
                    return null;
                }
            }

            var paramName = param;
            if (!isCustomNumber)
            {
                // The same identifier used again in the file maps to the existing variable rather
                // than to a new one.
                if (newVariables.ContainsKey(paramName))
                {
                    return (JavascriptLocalizableVariable)newVariables[paramName];
                }

                var variable = new JavascriptLocalizableVariable(
                    this.Token,
                    paramName,
                    lineNumber,
                    filePosition,
                    parameters,
                    false,
                    this.ShortName,
                    this);
                newVariables.Add(paramName, variable);
                return variable;
            }

            // Literal text gets a synthetic key from the token, line and parameter index, e.g.
            // "Foo(): 12/1"; a later call of the same token on the same line adds its file
            // position, e.g. "Foo(): 12/1 @340".
            paramName =
                $"{this.Token}(): {lineNumber.ToString(CultureInfo.InvariantCulture)}/{parameterIndex}";
            if (newVariables.ContainsKey(paramName))
            {
                paramName += $" @{filePosition.ToString(CultureInfo.InvariantCulture)}";
            }

            var customVariable = new JavascriptLocalizableVariable(
                this.Token,
                paramName,
                lineNumber,
                filePosition,
                parameters,
                true,
                this.ShortName,
                this);
            newVariables.Add(paramName, customVariable);

            // The literal becomes the English text of its synthetic key, with every surrounding
            // quote character trimmed, so a quoted "Hello" is stored as Hello. This needs an
            // "en_us" file whose Dictionary is already set, and it overwrites any entry under that
            // key.
            fileLocalizationData.LocalizationFilesDictionary["en_us"].Dictionary[paramName] =
                new GameEngine.Common.Localization.Entries.LocalizationTextEntry(
                    param.Trim('\"'));
            return customVariable;
        }
    }
}
