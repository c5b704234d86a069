/*
 * Reports a required child element missing under the given parent wrapper. Message is built on
 * each read from the child name, because the base constructor receives no message.
 */
namespace BelnoFen.GameEngine.Common.Xml.Exceptions
{
    public class XElementNotFoundException : BaseXElementException
    {
        public XElementNotFoundException(
            string name,
            XElementWrapper xElementWrapperParent)
            : base(xElementWrapperParent)
        {
            this.Name = name;
        }

        public override string Message
        {
            get
            {
                return string.Format(
                    "Required child node \"{0}\" not found",
                    this.Name);
            }
        }

        public string Name { get; private set; }
    }
}
