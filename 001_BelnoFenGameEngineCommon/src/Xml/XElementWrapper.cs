/*
 * Wraps LINQ to XML elements so that asking for a missing child yields a placeholder instead of
 * null, letting callers chain Element calls and fail only when they read through something absent.
 * A placeholder keeps the requested name and the wrapper it was asked from, and any read through
 * it throws XElementNotFoundException carrying those two. Each read that passes the check records
 * its wrapper in the static LastCheckedElement. Equality and hashing follow the wrapped XElement
 * instance, and all placeholders count as equal to each other.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Xml.Exceptions;

namespace BelnoFen.GameEngine.Common.Xml
{
    /// <summary>
    ///     Wrapper around XElement class
    /// </summary>
    public class XElementWrapper : IEquatable<XElementWrapper>
    {
        /// <summary>
        ///     Actual value
        /// </summary>
        public readonly XElement XElement;

        /// <summary>
        /// Set only on placeholders: the child name that was not found and the wrapper it was
        /// requested from, both passed into the exception.
        /// </summary>
        public readonly string        XNullName;
        public readonly XElementWrapper XNullParent;

        public XElementWrapper(XElement xElement)
        {
            XElement = xElement;
        }

        private XElementWrapper()
        {
        }

        private XElementWrapper(string xNullName, XElementWrapper nullParent)
        {
            XNullName   = xNullName;
            XNullParent = nullParent;
        }

        /// <summary>
        /// Static and shared by every wrapper: each read that passes AssertNotNull overwrites it,
        /// so after a failed read it still holds the last wrapper that was read successfully.
        /// </summary>
        public static XElementWrapper LastCheckedElement { get; set; }

        public bool HasElements
        {
            get
            {
                AssertNotNull();
                return XElement.HasElements;
            }
        }

        public string Name
        {
            get
            {
                AssertNotNull();
                return XElement.Name.LocalName;
            }
        }

        public string Value
        {
            get
            {
                AssertNotNull();
                return XElement.Value;
            }
        }

        /// <summary>
        /// For a placeholder this is null, because a null XElement converts to a null interface
        /// reference; line numbers exist only if the document was loaded with line info.
        /// </summary>
        public IXmlLineInfo XmlLineInfo => XElement;

        /// <summary>
        ///     Gets path for current element. Useful for debugging purposes (logging).
        /// </summary>
        public string XmlPath
        {
            // Walks from this element up through its parents, then reverses, so an item under
            // items under root gives "root > items > item"; sibling positions are not included.
            // Placeholders have no element to walk and give "path unknown".
            get
            {
                XElement currentElement = XElement;
                if (currentElement == null)
                {
                    return "path unknown";
                }

                var result = new List<string>();
                while (currentElement != null)
                {
                    result.Add(currentElement.Name.LocalName);
                    currentElement = currentElement.Parent;
                }

                result.Reverse();
                return result.GetJoinedString(" > ");
            }
        }

        /// <summary>
        /// A placeholder counts as null here, so Element("missing") == null is true.
        /// </summary>
        public static bool operator ==(XElementWrapper el1, XElementWrapper el2)
        {
            if ((((object) el1 == null) || (el1.XElement == null)))
            {
                // el1 is null
                return (((object) el2 == null) || (el2.XElement == null));
            }

            // el1 is not null
            if (el2 == null)
            {
                return false;
            }

            // Reached only when both sides wrap an element; the check just before re-enters this
            // operator and is true when el2 is null or a placeholder. XElement does not override
            // Equals, so this is true only for the same instance.
            return (el1.XElement.Equals(el2.XElement));
        }

        public static bool operator !=(XElementWrapper el1, XElementWrapper el2)
        {
            return !(el1 == el2);
        }

        /// <summary>
        ///     Gets a wrapper for child element. Null pattern. You can always operate with result of this function
        ///     (wrapper will be created if it was null).
        /// </summary>
        /// <param name="name">Name of child element.</param>
        /// <returns>
        ///     New wrapper for found line; if value is null new wrapper will be created with empty value (and set as New
        ///     for further operations).
        /// </returns>
        public XElementWrapper Element(string name)
        {
            // Calling this on a placeholder throws, so in a.Element("x").Element("y") a missing x
            // is reported when y is requested, naming x and a.
            AssertNotNull();

            XElement xMember = XElement.Element(name);
            if (xMember != null)
            {
                return new XElementWrapper(xMember);
            }

            // Missing child: the placeholder remembers the name and this wrapper for the exception
            // it will throw on first read.
            return new XElementWrapper(name, this);
        }

        /// <summary>
        /// Unlike ==, a null reference never equals a placeholder here, while two placeholders are
        /// equal because object.Equals treats two null XElements as equal.
        /// </summary>
        public bool Equals(XElementWrapper other)
        {
            if (((object) other) == null)
            {
                return false;
            }

            if (((object) this) == ((object) other))
            {
                return true;
            }

            return (
                object.Equals(XElement, other.XElement)
                );
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (((object) this) == obj)
            {
                return true;
            }

            // Requires the exact runtime type, so a derived wrapper never equals a base one.
            if (((object) obj.GetType()) != GetType())
            {
                return false;
            }

            return Equals((XElementWrapper) obj);
        }

        public override int GetHashCode()
        {
            if (XElement == null)
            {
                // All placeholders share hash 0, matching their equality with each other.
                return 0;
            }

            return XElement.GetHashCode();
        }

        private void AssertNotNull()
        {
            if (XElement == null)
            {
                throw new XElementNotFoundException(XNullName, XNullParent);
            }

            LastCheckedElement = this;
        }

        /// <summary>
        ///     Returns child nodes (of type element). Hopefully will not conflict in this context with linq.
        /// </summary>
        public IEnumerable<XElementWrapper> Elements()
        {
            // Iterator body: the check, and the exception for a placeholder, happen on the first
            // MoveNext rather than when Elements is called.
            AssertNotNull();
            foreach (XElement xElement in XElement.Elements())
            {
                yield return new XElementWrapper(xElement);
            }
        }

        /// <summary>
        ///     Returns child nodes (of type element). Hopefully will not conflict in this context with linq.
        /// </summary>
        /// <param name="name">Name of node to enumerate.</param>
        public IEnumerable<XElementWrapper> Elements(string name)
        {
            AssertNotNull();
            foreach (XElement xElement in XElement.Elements(name))
            {
                yield return new XElementWrapper(xElement);
            }
        }
    }
}
