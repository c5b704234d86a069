using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using BelnoFen.GameEngine.Common.Localization;

namespace BelnoFen.ModsLocalizationUtility.DAL.ScriptDefinitions
{
    /// <summary>
    ///     Base class for working with script functions using localization
    /// </summary>
    public abstract class BaseScriptEntryDefinition
    {
        public readonly string ShortName;

        public readonly string Token;

        // $123
        // "Text"
        // other
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int? ParseIdNumberFromString(string key)
        {
            var valueLength = key.Length;
            // Fewer than three characters, such as "$1", is rejected even when it looks like an
            // id.
            if (valueLength < 3)
            {
                return null;
            }

            if (key[0] != '$')
            {
                return null;
            }

            // Ten characters means '$' plus at most nine digits, which always fits in an int, so
            // TryParse cannot overflow here.
            if (valueLength > 10)
            {
                // something big - cannot parse so fast
                return null;
            }

            var offset = 1;
            // Advances past any non-digit characters after '$'; a string with no digits leaves
            // offset at the end, so an empty substring is parsed and null is returned.
            while (!char.IsDigit(key[offset])
                   &&
                   ++offset < valueLength)
            {
            }

            if (!int.TryParse(key.Substring(offset, valueLength - offset), out var result))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Splits the raw argument text into parameters and passes them to the derived parser.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Parse(
            int          lineNumber,
            int          filePosition,
            string       scriptArgsText,
            FileLocalizationData fileLocalizationData)
        {
            var parameters = FunctionArgsParser.ParseParameters(scriptArgsText, false);
            this.Parse(lineNumber, filePosition, parameters, fileLocalizationData);
        }

        /// <summary>
        ///     Search for script which args starts here
        /// </summary>
        /// <param name="scriptBody">The whole File body text</param>
        /// <param name="startIndex">Start index for searching</param>
        /// <returns>End index of script function</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected int GetScriptBlockWithCommentEndIndex(
            StringBuilder scriptBody,
            int           startIndex)
        {
            var  quoteOpened        = false;
            var  lastChar           = ' ';
            var  searchingForStop   = false;
            var  hasSemicolonBefore = false;
            var  hasCommentAfter    = false;
            int  i;
            char c;
            // Scans until the newline that follows an unquoted semicolon, so the trailing comment
            // on the same line is included in the block; code after the semicolon on that line is
            // the next statement, and the block ends before it.
            for (i = startIndex; i < scriptBody.Length && !searchingForStop; i++)
            {
                c = scriptBody[i];
                if (hasSemicolonBefore && !hasCommentAfter && !char.IsWhiteSpace(c))
                {
                    if (c != '/')
                    {
                        return i;
                    }

                    hasCommentAfter = true;
                }

                switch (c)
                {
                    case '"':
                        // A quote preceded by a backslash is escaped and does not toggle the
                        // quoted state.
                        if (lastChar != '\\')
                        {
                            quoteOpened = !quoteOpened;
                        }

                        break;

                    case ';':
                        if (!quoteOpened)
                        {
                            hasSemicolonBefore = true;
                        }

                        break;

                    case '\n':
                        if (hasSemicolonBefore)
                        {
                            searchingForStop = true;
                        }

                        break;
                }

                lastChar = c;
            }

            // Returns the index just past the newline, or the body length when no such newline
            // exists.
            return i;
        }

        /// <summary>
        ///     Read and parse script function params
        /// </summary>
        protected abstract void Parse(
            int          lineNumber,
            int          filePosition,
            List<string>      parameters,
            FileLocalizationData fileLocalizationData);

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected BaseScriptEntryDefinition(string token, string shortName)
        {
            this.Token = token;
            this.ShortName = shortName;
        }

        public abstract void Replace(
            StringBuilder     scriptBody,
            TableLocalizationEntry localizationEntry,
            List<string>           parameters,
            bool              isExtraction,
            int               offset,
            out int           scriptBodyLengthChange);
    }
}
