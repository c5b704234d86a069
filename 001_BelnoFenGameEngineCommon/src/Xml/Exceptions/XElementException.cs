/*
 * Exception with a caller-given message about a faulty element.
 */
namespace BelnoFen.GameEngine.Common.Xml.Exceptions
{
    public class XElementException : BaseXElementException
    {
        public XElementException(
            string message,
            XElementWrapper xElementWrapper)
            : base(message, xElementWrapper)
        {
        }

        /// <summary>
        /// Never assigned in this class, so it stays null.
        /// </summary>
        public string Name { get; private set; }
    }
}
