/*
 * Parses one script call whose argument at localizableParamIndex is localizable, and rewrites its
 * argument list. A $-number id is recorded under itself as a variable that needs no extraction. A
 * quoted string is recorded under a generated key, marked for extraction, and its text is stored
 * as the en_us entry. WriteParameters joins the arguments back with ", ", putting the given key
 * where the localizable argument was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using BelnoFen.GameEngine.Common.Localization;
using BelnoFen.GameEngine.Common.Localization.Entries;
using BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables;
using BelnoFen.ModsLocalizationUtility.Helpers.Loading.Scripts;

namespace BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions
{
    public partial class GenericScriptEntryDefinition : BaseScriptEntryDefinitionWithLocalizableParameter
    {
        /// <summary>
        /// The short name is read from the loader's binding for this token, so the token needs an
        /// entry there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GenericScriptEntryDefinition(string token, byte localizableParamIndex)
            : base(token, localizableParamIndex, ModsLocalizationDataScriptsLoader.ScriptEntryShortnameBinding[token])
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Parse(
            int lineNumber,
            int filePosition,
            List<string> parameters,
            FileLocalizationData fileLocalizationData)
        {
            var value = parameters[this.localizableParamIndex];
            var variables = fileLocalizationData.Variables;

            // The first character decides the kind: a leading double quote means literal text, and
            // anything else must parse as an id or the call is skipped.
            var isValueString = value[0] == '"';

            if (!isValueString)
            {
                if (!ParseIdNumberFromString(value).HasValue)
                {
                    return;
                }
            }

            if (!isValueString)
            {
                // insert id
                // An id already collected is kept from its first occurrence; later uses are
                // ignored.
                if (variables.ContainsKey(value))
                {
                    return;
                }

                variables.Add(
                    value,
                    new JavascriptLocalizableVariable(
                        Token,
                        value,
                        lineNumber,
                        filePosition,
                        parameters,
                        false,
                        ShortName,
                        this));
                return;
            }

            // insert generated string value
            value = value.Trim('"');
            // A call with an empty string literal adds nothing.
            if (value.Length == 0)
            {
                return;
            }

            // Same key scheme as the special definition: token plus invariant line number, and
            // the file position for a later call of the token on the same line.
            var key = $"{Token}(): {lineNumber.ToString(CultureInfo.InvariantCulture)}";
            if (variables.ContainsKey(key))
            {
                key += $" @{filePosition.ToString(CultureInfo.InvariantCulture)}";
            }

            variables.Add(
                key,
                new JavascriptLocalizableVariable(Token, key, lineNumber, filePosition, parameters, true, ShortName,
                    this));
            // The text becomes the en_us entry, which must already exist in
            // LocalizationFilesDictionary; a repeated key overwrites it.
            fileLocalizationData.LocalizationFilesDictionary["en_us"].Dictionary[key] = new LocalizationTextEntry(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void WriteParameters(
            StringBuilder sb,
            string key,
            List<string> parameters,
            bool isExtraction)
        {
            // isExtraction is not used here. Example: parameters "\"Hi\"" and "3" with index 0 and
            // key K give "K, 3".
            var count = parameters.Count;
            for (var i = 0; i < count; i++)
            {
                if (i == this.localizableParamIndex)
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
