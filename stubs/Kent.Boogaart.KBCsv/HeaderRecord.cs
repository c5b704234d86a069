// Stand-in for the CSV library the tool imports (Kent.Boogaart.KBCsv, not served): only the members
// the tool calls, written from its callers.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Kent.Boogaart.KBCsv
{
    /// <summary>
    /// The column names of a CSV file, in order.
    /// </summary>
    public class HeaderRecord : IEnumerable<string>
    {
        private readonly List<string> columns;

        public HeaderRecord(IEnumerable<string> columns)
        {
            this.columns = columns.ToList();
        }

        /// <summary>
        /// Position of a column by its name, or -1 when the header has no such column.
        /// </summary>
        public int IndexOf(string column)
        {
            return this.columns.IndexOf(column);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return this.columns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
