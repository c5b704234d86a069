// Stand-in for the CSV library the tool imports (Kent.Boogaart.KBCsv, not served): only the members
// the tool calls, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Kent.Boogaart.KBCsv
{
    /// <summary>
    /// Reads comma-separated UTF-8 records: a value in double quotes may hold commas, line breaks
    /// and doubled quotes. White space around a value outside quotes is trimmed unless the
    /// Preserve properties are set.
    /// </summary>
    public class CsvReader : IDisposable
    {
        private readonly TextReader reader;

        private HeaderRecord header;

        public CsvReader(Stream stream)
        {
            this.reader = new StreamReader(stream, Encoding.UTF8);
        }

        public bool HasMoreRecords => this.reader.Peek() >= 0;

        public bool PreserveLeadingWhiteSpace { get; set; }

        public bool PreserveTrailingWhiteSpace { get; set; }

        public void Dispose()
        {
            this.reader.Dispose();
        }

        /// <summary>
        /// Reads the next row; a row with fewer values than the header is malformed and refused.
        /// </summary>
        public DataRecord ReadDataRecord()
        {
            var values = this.ReadRecord();
            var columns = this.header?.Count() ?? 0;
            if (values.Length < columns)
            {
                throw new InvalidDataException($"A record holds {values.Length} values where the header has {columns} columns.");
            }

            return new DataRecord(this.header, values);
        }

        public HeaderRecord ReadHeaderRecord()
        {
            this.header = new HeaderRecord(this.ReadRecord());
            return this.header;
        }

        private string[] ReadRecord()
        {
            var values = new List<string>();
            var value = new StringBuilder();
            // Length of the value up to the end of its last quoted part, which is never trimmed.
            var quotedLength = 0;
            var isInQuotes = false;
            int read;
            while ((read = this.reader.Read()) >= 0)
            {
                var c = (char)read;
                if (isInQuotes)
                {
                    if (c != '"')
                    {
                        value.Append(c);
                    }
                    else if (this.reader.Peek() == '"')
                    {
                        value.Append((char)this.reader.Read());
                    }
                    else
                    {
                        isInQuotes = false;
                        quotedLength = value.Length;
                    }
                }
                else if (c == '"')
                {
                    if (quotedLength == 0 && !this.PreserveLeadingWhiteSpace)
                    {
                        value.Length = 0;
                    }

                    isInQuotes = true;
                }
                else if (c == ',' || c == '\n')
                {
                    values.Add(this.Trim(value, quotedLength));
                    value.Length = 0;
                    quotedLength = 0;
                    if (c == '\n')
                    {
                        return values.ToArray();
                    }
                }
                else if (c != '\r' || this.reader.Peek() != '\n')
                {
                    value.Append(c);
                }
            }

            values.Add(this.Trim(value, quotedLength));
            return values.ToArray();
        }

        private string Trim(StringBuilder value, int quotedLength)
        {
            var text = value.ToString();
            if (!this.PreserveTrailingWhiteSpace)
            {
                text = text.Substring(0, quotedLength) + text.Substring(quotedLength).TrimEnd();
            }

            if (!this.PreserveLeadingWhiteSpace && quotedLength == 0)
            {
                text = text.TrimStart();
            }

            return text;
        }
    }
}
