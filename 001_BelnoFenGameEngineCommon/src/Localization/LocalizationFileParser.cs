/*
 * Reads localization text written as key: value into a case-insensitive dictionary of entries, and
 * prepares values for writing back in a form this reader accepts. Parsing is a state machine over
 * one string. ParseFile loops on the current state, and each routine reads through ReadNextChar
 * and sets the next state. A routine steps the position back by one when the next routine must see
 * the character that ended it. The key routine stores currentKey, and the value routine that
 * follows adds the entry. Any error stops the whole parse and is rethrown with the line and
 * column.
 */
namespace BelnoFen.GameEngine.Common.Localization
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using BelnoFen.GameEngine.Common.Localization.Entries;

    /// <summary>
    /// Parser of *.lang localization files.
    /// </summary>
    public class LocalizationFileParser
    {
        private string currentKey;

        private string fileContent;

        private int maxPosition;

        /// <summary>
        /// Index of the last character read; it starts at -1 because ReadNextChar increments before
        /// reading, and IsCanRead is true while another character follows it.
        /// </summary>
        private int position;

        private Dictionary<string, BaseLocalizationEntry> result;

        private ParsingState state;

        private bool IsCanRead => this.position < this.maxPosition;

        public static string EscapeValueForSaving(string value)
        {
            // A value without line breaks is written bare; its backslashes are doubled where
            // needed, because the reader treats a backslash as escaping the next character.
            if (!value.Contains("\n"))
            {
                if (value.Contains("\\"))
                {
                    // fix single "\" because it is not allowed by the parser without special escaping "\\"
                    for (var i = 0; i < value.Length; i++)
                    {
                        var ch = value[i];

                        // Example: a\b becomes a\\b and a trailing backslash is doubled, so a
                        // literal backslash followed by n is not read back as a line break; an
                        // existing \\ or \" pair is kept and skipped over.
                        if (ch == '\\')
                        {
                            if (i + 1 >= value.Length)
                            {
                                // it is the last character, just append the escape symbol
                                value = value + '\\';
                                break;
                            }

                            var nextCh = value[i + 1];
                            if (nextCh != '\\' && nextCh != '\"')
                            {
                                // this is a single "\" => needs to be escaped
                                value = value.Insert(i, "\\");
                                i++;
                            }
                            else
                            {
                                // correct escape sequence, skip it
                                i++;
                            }
                        }
                    }
                }

                return value;
            }

            // this is a multiline value => it is mandatory to place it in quotes
            value = value.Replace("\t", string.Empty)
                         .Replace("\r", string.Empty);
            if (value.StartsWith("\"") && value.EndsWith("\""))
            {
                // no need to do anything
                return value;
            }

            // Backslashes are escaped as in a one-line value: the line breaks are set aside as \r,
            // removed above, while the one-line branch runs.
            value = EscapeValueForSaving(value.Replace('\n', '\r')).Replace('\r', '\n');

            // let's append quotes to start/end (escaping them first)
            for (var i = 0; i < value.Length; i++)
            {
                var index = value.IndexOf("\"", i, StringComparison.InvariantCulture);
                if (index == -1)
                {
                    break;
                }

                i = index;
                if (index == 0 || value[index - 1] != '\\')
                {
                    value = value.Insert(index, @"\");
                    i++;
                }
            }

            value = '"' + value + '"';
            return value;
        }

        public static Dictionary<string, BaseLocalizationEntry> Parse(string fileContent)
        {
            return new LocalizationFileParser().ParseFile(fileContent);
        }

        private static void GetLineColumnPositionInText(string text, int targetPosition, out int line, out int column)
        {
            line = 1;
            column = 1;

            if (text.Length == 0)
            {
                return;
            }

            if (text.Length <= targetPosition)
            {
                targetPosition = text.Length - 1;
            }

            var pos = -1;
            while (pos++ < targetPosition)
            {
                if (text[pos] == '\n')
                {
                    line++;
                    column = 1;
                }
                else
                {
                    column++;
                }
            }
        }

        /// <summary>
        /// Trims the value and removes spaces that open continuation lines; the loop is needed
        /// because one Replace pass turns a newline followed by two spaces into a newline followed
        /// by one space.
        /// </summary>
        private string CleanupReadText(string text)
        {
            text = text.Trim();

            while (text.Contains("\n "))
            {
                text = text.Replace("\n ", "\n");
            }

            return text;
        }

        private Dictionary<string, BaseLocalizationEntry> ParseFile(string fileContent)
        {
            // remove \r's from the text => normalize it accross different operation systems
            fileContent = fileContent.Replace("\r", string.Empty);

            // Keys compare without regard to case, so Title and TITLE are the same key and the
            // second is reported as a duplicate.
            this.result = new Dictionary<string, BaseLocalizationEntry>(StringComparer.InvariantCultureIgnoreCase);
            this.fileContent = fileContent;
            this.state = ParsingState.Looking;
            this.position = -1;
            this.maxPosition = fileContent.Length - 1;

            try
            {
                while (this.state != ParsingState.Completed)
                {
                    switch (this.state)
                    {
                        case ParsingState.Looking:
                            this.RunLookingRoutine();
                            break;
                        case ParsingState.ReadingComment:
                            this.RunReadingCommentRoutine();
                            break;
                        case ParsingState.ReadingKey:
                            this.RunReadingKeyRoutine();
                            break;
                        case ParsingState.ReadingValue:
                            this.RunReadingValueRoutine();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
            catch (Exception ex)
            {
                int line, column;
                // Only the inner message is kept, combined with the line and column of the last
                // position read.
                GetLineColumnPositionInText(fileContent, this.position - 1, out line, out column);
                throw new Exception($"Localization parsing exception: {ex.Message} [line: {line}; column: {column}]");
            }

            return this.result;
        }

        private char ReadNextChar()
        {
            if (!this.IsCanRead)
            {
                // Running out of text inside a key or right after a backslash ends up here,
                // because those routines read without checking IsCanRead.
                throw new Exception("File unexpectedly end. Incorrect format?");
            }

            return this.fileContent[++this.position];
        }

        private void RunLookingRoutine()
        {
            while (this.IsCanRead)
            {
                var ch = this.ReadNextChar();

                switch (ch)
                {
                    // A comment starts with # or //; a lone / followed by anything else is a
                    // format error. Stepping back one character lets the comment routine read on
                    // from the marker.
                    case '#':
                        this.state = ParsingState.ReadingComment;
                        this.position--;
                        return;

                    case '/':
                        ch = this.ReadNextChar();
                        if (ch != '/')
                        {
                            throw new Exception("Incorrect format");
                        }

                        this.state = ParsingState.ReadingComment;
                        this.position--;
                        return;

                    case '\n':
                    case ' ':
                    case '\t':
                        break;

                    // Any other character starts a key; stepping back makes the key routine read
                    // it as the key's first character.
                    default:
                        this.state = ParsingState.ReadingKey;
                        this.position--;
                        return;
                }
            }

            this.state = ParsingState.Completed;
        }

        /// <summary>
        /// Consumes everything up to and including the next line break, also when called from
        /// inside a value list, and marks the parse complete if the text ends first.
        /// </summary>
        private void RunReadingCommentRoutine()
        {
            while (this.IsCanRead)
            {
                var ch = this.ReadNextChar();
                if (ch == '\n')
                {
                    this.state = ParsingState.Looking;
                    return;
                }
            }

            this.state = ParsingState.Completed;
        }

        /// <summary>
        /// The key is everything before the first colon with tabs removed; spaces are kept, so
        /// "Title :" yields a key ending in a space.
        /// </summary>
        private void RunReadingKeyRoutine()
        {
            var builder = new StringBuilder(127);

            while (true)
            {
                var ch = this.ReadNextChar();

                switch (ch)
                {
                    case '\n':
                        throw new Exception("Line break in key definion is not allowed");
                    case ':':
                        this.state = ParsingState.ReadingValue;
                        var key = builder.ToString();
                        // Checked before the value is read, so the error points at this key's
                        // colon.
                        if (this.result.ContainsKey(key))
                        {
                            throw new Exception($"Key \"{key}\" is already defined");
                        }

                        this.currentKey = key;
                        return;
                    default:
                        if (ch != '\t')
                        {
                            builder.Append(ch);
                        }

                        break;
                }
            }
        }

        private void RunReadingValueRoutine()
        {
            // Position of the colon, kept so that a value that turns out to be a quoted list can
            // be reread from its start by RunReadingValuesRoutine.
            var savedPosition = this.position;
            var builder = new StringBuilder(127);

            var isBreak = false;
            while (this.IsCanRead && !isBreak)
            {
                var ch = this.ReadNextChar();

                switch (ch)
                {
                    case '"':
                        // A quote as the first character after skipped spaces and tabs switches to
                        // list parsing; a quote later in a plain value is accepted only when the
                        // raw character before it is a backslash.
                        if (builder.Length == 0)
                        {
                            // reading of values
                            this.position = savedPosition;
                            this.RunReadingValuesRoutine();
                            return;
                        }

                        if (this.fileContent[this.position - 1] != '\\')
                        {
                            throw new Exception(
                                "Incorrect format. If you want to use quotes, please escape them: this is \\\"example\\\".");
                        }

                        break;

                    // Escapes: \n becomes a line break, and a backslash before any other character
                    // keeps that character, so \\ gives one backslash and \" a quote.
                    case '\\':
                        var next = this.ReadNextChar();
                        if (next == 'n')
                        {
                            builder.Append("\n");
                        }
                        else
                        {
                            builder.Append(next);
                        }

                        continue;

                    // A plain value ends at the end of its line or of the text, so a line break
                    // inside it must be written as \n.
                    case '\n':
                        isBreak = true;
                        continue;

                    case ' ':
                        if (builder.Length <= 0)
                        {
                            // trim start
                            continue;
                        }

                        break;

                    case '\t':
                        continue;
                }

                builder.Append(ch);
            }

            // Trailing spaces were collected as read and are removed here; an empty value is
            // stored as an empty text.
            var text = this.CleanupReadText(builder.ToString());

            this.result.Add(this.currentKey, new LocalizationTextEntry(text));
            this.currentKey = null;
            this.state = ParsingState.Looking;
        }

        private void RunReadingValuesRoutine()
        {
            var builder = new StringBuilder(127);
            var values = new List<string>();

            var isInQuote = false;
            // openQuoteAwaited is true at the start and after each comma. A quote may open only
            // then, and a line break ends the list only when it is false.
            var openQuoteAwaited = true;
            var isBreak = false;

            while (this.IsCanRead && !isBreak)
            {
                var ch = this.ReadNextChar();

                if (isInQuote)
                {
                    switch (ch)
                    {
                        case '\t':
                            continue;
                        case '"':
                            var text = this.CleanupReadText(builder.ToString());
                            values.Add(text);
                            builder.Length = 0;
                            isInQuote = false;
                            continue;
                        // Inside quotes a backslash keeps the next character as is; unlike plain
                        // values, \n is not turned into a line break, but real line breaks inside
                        // the quotes are kept.
                        case '\\':
                            var next = this.ReadNextChar();
                            builder.Append(next);
                            continue;
                        case ' ':
                            if (builder.Length <= 0)
                            {
                                // trim start
                                continue;
                            }

                            break;
                    }

                    builder.Append(ch);
                }
                else
                {
                    switch (ch)
                    {
                        case '\t':
                        case ' ':
                            break;
                        case ',':
                            openQuoteAwaited = true;
                            break;
                        case '"':
                            if (!openQuoteAwaited)
                            {
                                throw new Exception("Awaiting comma.");
                            }

                            isInQuote = true;
                            openQuoteAwaited = false;
                            break;
                        case '#':
                            // The comment routine also consumes the line break that ends the list.
                            this.RunReadingCommentRoutine();
                            isBreak = !openQuoteAwaited;
                            break;
                        // A trailing comma keeps the list open, so items may continue on the next
                        // lines: k: "a", followed by "b" on the next line, gives two items.
                        case '\n':
                            // ReSharper disable once InvertIf
                            if (!openQuoteAwaited)
                            {
                                // collection finished
                                isBreak = true;
                            }

                            break;
                        default:
                            throw new Exception("Unexpected character: " + ch);
                    }
                }
            }

            if (!this.IsCanRead && isInQuote)
            {
                throw new Exception("Unclosed quote found");
            }

            BaseLocalizationEntry entry;
            // This routine starts at an opening quote, and an unclosed one throws above, so at
            // least one item exists here; one item becomes a plain text entry, more become a
            // collection.
            if (values.Count > 1)
            {
                entry = new LocalizationTextCollectionEntry(values.ToArray());
            }
            else
            {
                entry = new LocalizationTextEntry(values[0]);
            }

            this.result.Add(this.currentKey, entry);
            this.currentKey = null;
            this.state = ParsingState.Looking;
        }

        /// <summary>
        /// States of ParseFile's loop; a routine sets Completed when it finds no more text, which
        /// ends the loop.
        /// </summary>
        private enum ParsingState
        {
            Looking,

            ReadingComment,

            ReadingKey,

            ReadingValue,

            Completed
        }
    }
}
