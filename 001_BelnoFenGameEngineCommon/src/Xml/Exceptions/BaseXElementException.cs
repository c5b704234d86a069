/*
 * Base exception that carries the XElementWrapper where an XML problem was found, so handlers can
 * report that element's line info and path.
 */
namespace BelnoFen.GameEngine.Common.Xml.Exceptions
{
    using System;
    using System.Xml;

    [Serializable]
    public class BaseXElementException : Exception
    {
        /// <summary>
        /// Used by subclasses that build their Message themselves instead of passing one in.
        /// </summary>
        protected BaseXElementException(XElementWrapper xElementWrapper)
        {
            this.XElementWrapper = xElementWrapper;
        }

        protected BaseXElementException(
            string message,
            XElementWrapper xElementWrapper)
            : base(message)
        {
            this.XElementWrapper = xElementWrapper;
        }

        public XElementWrapper XElementWrapper { get; set; }

        /// <summary>
        /// Read through the wrapper on each access, so this throws if XElementWrapper has been set
        /// to null.
        /// </summary>
        public IXmlLineInfo XmlLineInfo
        {
            get { return this.XElementWrapper.XmlLineInfo; }
        }

        public string XmlPath
        {
            get { return this.XElementWrapper.XmlPath; }
        }
    }
}
