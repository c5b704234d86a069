/*
 * Splits an argument list at commas that lie outside double quotes and outside square brackets, so
 * quoted strings and nested calls stay whole.
 */
namespace BelnoFen.GameEngine.Common.Localization
{
    using System.Collections.Generic;

    /// <summary>
    ///     Parser for arguments inside of the function.
    ///     Correctly handles the nested functions and commas in strings.
    /// </summary>
    public static class FunctionArgsParser
    {
        /// <summary>
        ///     Parse arguments into the list.
        ///     Strings will be trimmed by " symbols.
        /// </summary>
        public static List<string> ParseParameters(string argsText, bool trimQuotes)
        {
            var parameters = new List<string>();

            // lastSeparatorPosition is the start of the current argument; a quote or bracket
            // directly after a backslash changes neither the quote state nor the nesting depth.
            var lastSeparatorPosition = 0;
            var isInquote = false;
            var bracketNestingLevel = 0;
            var previousChar = ' ';

            var i = 0;
            for (; i < argsText.Length; i++)
            {
                var character = argsText[i];
                switch (character)
                {
                    case '"':
                        if (previousChar != '\\')
                        {
                            isInquote = !isInquote;
                        }

                        break;

                    case '[':
                        if (previousChar != '\\')
                        {
                            bracketNestingLevel++;
                        }

                        break;

                    case ']':
                        if (previousChar != '\\')
                        {
                            bracketNestingLevel--;
                        }

                        break;

                    // Example with trimQuotes set: "a,b", [x, y], c gives a,b then [x, y] then c.
                    // Each piece is trimmed of whitespace, and Trim('"') strips every leading and
                    // trailing quote, not just one pair. Two adjacent commas yield an empty
                    // argument.
                    case ',':
                        if (!isInquote && bracketNestingLevel == 0)
                        {
                            var textParameter = argsText.Substring(lastSeparatorPosition, i - lastSeparatorPosition)
                                                        .Trim();
                            if (trimQuotes)
                            {
                                textParameter = textParameter.Trim('"');
                            }

                            parameters.Add(textParameter);
                            lastSeparatorPosition = i + 1;
                        }

                        break;
                }

                previousChar = character;
            }

            // The final argument is added only when quotes and brackets are balanced at the end,
            // so an unclosed one drops it; a trailing comma adds nothing, and empty input gives an
            // empty list.
            if (!isInquote && bracketNestingLevel == 0)
            {
                // add the last parameter
                if (i != lastSeparatorPosition)
                {
                    var textParameter = argsText.Substring(lastSeparatorPosition, i - lastSeparatorPosition).Trim();
                    if (trimQuotes)
                    {
                        textParameter = textParameter.Trim('"');
                    }

                    parameters.Add(textParameter);
                }
            }

            return parameters;
        }
    }
}
