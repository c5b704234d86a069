/*
 * Handles a call whose localizable slot may hold an id; when it does not, the text is taken from a
 * second argument at localizableParamIndexBad. An id goes through the generic parsing unchanged.
 * Otherwise the second argument's text is stored under a generated key with extraction on and
 * written to en_us. WriteParameters puts the key in whichever slot matches the mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using BelnoFen.GameEngine.Common.Localization;
using BelnoFen.GameEngine.Common.Localization.Entries;
using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;

namespace BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions
{
    public class SpecialScriptEntryDefinition : GenericScriptEntryDefinition
    {
        private readonly byte localizableParamIndexBad;


        [MethodImpl(MethodImplOptions.NoInlining)]
        public SpecialScriptEntryDefinition(
            string token,
            byte   localizableParamIndex,
            byte   localizableParamIndexBad)
            : base(token, localizableParamIndex)
        {
            this.localizableParamIndexBad = localizableParamIndexBad;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Parse(
            int          lineNumber,
            int          filePosition,
            List<string>      parameters,
            FileLocalizationData fileLocalizationData)
        {
            var value = parameters[this.localizableParamIndex];
            // Only a $-number passes here. A quoted string in the first slot is not read, because
            // in the other branch the text always comes from the second slot.
            if (ParseIdNumberFromString(value).HasValue)
            {
                base.Parse(lineNumber, filePosition, parameters, fileLocalizationData);
                return;
            }

            value = parameters[this.localizableParamIndexBad];
            // Trim only strips surrounding quotes, so an unquoted argument is taken as text as it
            // stands.
            value = value.Trim('"');
            if (value.Length == 0)
            {
                return;
            }

            // Key is built from the token and line number; a later call of the same token on the
            // same line adds its file position, so each call keeps a key of its own.
            var key = $"{Token}(): {lineNumber.ToString(CultureInfo.InvariantCulture)}";
            if (fileLocalizationData.Variables.ContainsKey(key))
            {
                key += $" @{filePosition.ToString(CultureInfo.InvariantCulture)}";
            }

            fileLocalizationData.Variables.Add(
                key,
                new JavascriptLocalizableVariable(
                    Token,
                    key,
                    lineNumber,
                    filePosition,
                    parameters,
                    true,
                    ShortName,
                    this));
            fileLocalizationData.LocalizationFilesDictionary["en_us"].Dictionary[key] = new LocalizationTextEntry(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void WriteParameters(
            StringBuilder      sb,
            string             key,
            List<string> parameters,
            bool               isExtraction)
        {
            var count = parameters.Count;
            // Extraction puts the key in the text slot and drops the argument just before it;
            // otherwise only the first slot is replaced. Example: a, b, "Text" with indices 1 and
            // 2 gives "a, K" on extraction and "a, K, \"Text\"" otherwise.
            var index = isExtraction ? this.localizableParamIndexBad : this.localizableParamIndex;
            for (var i = 0; i < count; i++)
            {
                // With a text slot at index 0, index - 1 is -1 and no argument is dropped.
                if (isExtraction
                    && i == index - 1)
                {
                    continue;
                }

                if (i == index)
                {
                    sb.Append(key);
                }
                else
                {
                    sb.Append(parameters[i]);
                }

                if (i < count - 1)
                {
                    sb.Append(", ");
                }
            }
        }
    }
}
