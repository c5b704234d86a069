// Stand-in for the CSV library the tool imports (Kent.Boogaart.KBCsv, not served): only the members
// the tool calls, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Kent.Boogaart.KBCsv
{
    /// <summary>
    /// One row of values, read by column name through its header.
    /// </summary>
    public class DataRecord : IEnumerable<string>
    {
        private readonly HeaderRecord header;

        private readonly List<string> values;

        public DataRecord(HeaderRecord header, params string[] values)
        {
            this.header = header;
            this.values = new List<string>(values);
        }

        /// <summary>
        /// The value under a column of the header; a row shorter than the header gives null.
        /// </summary>
        public string this[string column]
        {
            get
            {
                var index = this.header.IndexOf(column);
                if (index < 0)
                {
                    throw new ArgumentException("No column named " + column, nameof(column));
                }

                return index < this.values.Count ? this.values[index] : null;
            }
        }

        public void Add(string value)
        {
            this.values.Add(value);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return this.values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
