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
    /// Writes records as comma-separated UTF-8 lines; a value is put in double quotes, with its
    /// quotes doubled, when ForceDelimit is set or when it holds a comma, quote or line break.
    /// </summary>
    public class CsvWriter : IDisposable
    {
        private readonly TextWriter writer;

        public CsvWriter(Stream stream)
        {
            this.writer = new StreamWriter(stream, new UTF8Encoding(false));
        }

        public bool ForceDelimit { get; set; }

        public void WriteRecord(IEnumerable<string> record)
        {
            this.writer.Write(string.Join(",", record.Select(this.Delimit)));
            this.writer.Write("\r\n");
        }

        public void Dispose()
        {
            this.writer.Dispose();
        }

        private string Delimit(string value)
        {
            value = value ?? string.Empty;
            if (!this.ForceDelimit && value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
