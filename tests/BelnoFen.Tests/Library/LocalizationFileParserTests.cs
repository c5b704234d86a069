/*
 * Tests LocalizationFileParser on its "key: value" text format, with comments, escapes and quoted
 * lists. It also checks the messages and positions of format errors, and that EscapeValueForSaving
 * output parses back to the original.
 */
using System;
using BelnoFen.GameEngine.Common.Localization;
using BelnoFen.GameEngine.Common.Localization.Entries;
using Xunit;

namespace BelnoFen.Tests.Library
{
    public class LocalizationFileParserTests
    {
        [Fact]
        public void ParsesValuesEscapesListsAndComments()
        {
            // Mixes \r\n and \n line ends with both # and // comment lines.
            var entries = LocalizationFileParser.Parse(
                "# a comment\r\n"
                + "title:  Say \\\"hi\\\"\\nto all  \n"
                + "// another comment\n"
                + "path: C:\\\\games\\\\\n"
                + "list: \"one\", \"two, too\" # after the last item\n"
                + "next: after the list\n"
                + "long: \"first\",\n    \"second\"\n"
                + "single: \"only one\"");

            // Keys are looked up without regard to case; the value is trimmed and its escaped
            // quotes and newline are resolved.
            Assert.Equal("Say \"hi\"\nto all", entries["TITLE"].Text);
            Assert.Equal("C:\\games\\", entries["path"].Text);
            // A comma inside quotes stays part of its item, and a # comment may follow the last
            // item.
            Assert.Equal(new[] { "one", "two, too" }, ((LocalizationTextCollectionEntry)entries["list"]).TextEntries);
            Assert.Equal("after the list", entries["next"].Text);
            // A trailing comma carries the list onto the next line.
            Assert.Equal(new[] { "first", "second" }, ((LocalizationTextCollectionEntry)entries["long"]).TextEntries);
            // A single quoted item gives a plain text entry, not a collection.
            Assert.IsType<LocalizationTextEntry>(entries["single"]);
            Assert.Equal(6, entries.Count);
        }

        /// <summary>
        /// Positions count from 1. "bad key" is seven characters, so its line break is at column 8.
        /// The duplicate A matches a without regard to case and is reported at its colon, column 2.
        /// </summary>
        [Theory]
        [InlineData("a: 1\nbad key\n", "Line break in key definion is not allowed [line: 2; column: 8]")]
        [InlineData("a: 1\n\nA: 2", "Key \"A\" is already defined [line: 3; column: 2]")]
        [InlineData("a: say \"hi\"", "please escape them")]
        [InlineData("a: \"x\" \"y\"", "Awaiting comma.")]
        [InlineData("a: \"never closed", "Unclosed quote found")]
        [InlineData("a: 1\n/ not a comment", "Incorrect format [line: 2")]
        public void ReportsFormatErrorsWithLineAndColumn(string text, string expectedMessagePart)
        {
            var exception = Assert.Throws<Exception>(() => LocalizationFileParser.Parse(text));

            Assert.StartsWith("Localization parsing exception: ", exception.Message);
            Assert.Contains(expectedMessagePart, exception.Message);
        }

        /// <summary>
        /// Trailing backslashes, quotes and newlines must all survive escaping and parsing.
        /// </summary>
        [Theory]
        [InlineData("C:\\dir\\file \\ end\\")]
        [InlineData("first line\nC:\\dir \"quoted\"\\")]
        public void EscapedValueParsesBackToItself(string value)
        {
            var escaped = LocalizationFileParser.EscapeValueForSaving(value);

            Assert.Equal(value, LocalizationFileParser.Parse("key: " + escaped)["key"].Text);
        }
    }
}
