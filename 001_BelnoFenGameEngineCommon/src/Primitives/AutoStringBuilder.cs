/*
 * Mutable text for log messages, wrapping a StringBuilder. Append, AppendLine and Prepend change
 * this instance and return it, so calls chain; "+" appends in place the same way. A string
 * converts to a new builder implicitly, and the copy constructor gives an independent builder
 * where one message is handed to several writers that each change it.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    using System.Text;

    public class AutoStringBuilder
    {
        private readonly StringBuilder stringBuilder;

        public AutoStringBuilder(string text)
        {
            this.stringBuilder = new StringBuilder(text);
        }

        /// <summary>
        /// Copies the other builder's current text, so later changes to either leave the other as
        /// it is.
        /// </summary>
        public AutoStringBuilder(AutoStringBuilder other)
            : this(other.ToString())
        {
        }

        public static implicit operator AutoStringBuilder(string text)
        {
            return new AutoStringBuilder(text);
        }

        /// <summary>
        /// Appends the value's text to the left builder itself and returns it.
        /// </summary>
        public static AutoStringBuilder operator +(AutoStringBuilder builder, object value)
        {
            builder.stringBuilder.Append(value);
            return builder;
        }

        public AutoStringBuilder Append(string text)
        {
            this.stringBuilder.Append(text);
            return this;
        }

        public AutoStringBuilder AppendLine()
        {
            this.stringBuilder.AppendLine();
            return this;
        }

        /// <summary>
        /// Returns the wrapped StringBuilder, so its changes show in this builder's text.
        /// </summary>
        public StringBuilder GetInnerStringBuilder()
        {
            return this.stringBuilder;
        }

        /// <summary>
        /// Inserts the text at the front.
        /// </summary>
        public AutoStringBuilder Prepend(string text)
        {
            this.stringBuilder.Insert(0, text);
            return this;
        }

        public override string ToString()
        {
            return this.stringBuilder.ToString();
        }
    }
}
