/*
 * Identifies an XML-defined game type by its numeric ID and can carry the resolved definition
 * object. Equality and hashing use only the ID, ignoring the attached object, and == and
 * IDComparer also require both sides to have the same runtime type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BelnoFen.GameEngine.Common.Xml.XmlDataObjects;

namespace BelnoFen.GameEngine.Common.Xml
{
    public class XmlTypeId : IEquatable<XmlTypeId>
    {
        [Serializable]
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        private sealed class IDEqualityComparer : IEqualityComparer<XmlTypeId>
        {
            public bool Equals(XmlTypeId x, XmlTypeId y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }

                if (ReferenceEquals(x, null))
                {
                    return false;
                }

                if (ReferenceEquals(y, null))
                {
                    return false;
                }

                // Exact runtime types must match, so a derived id never equals a base id with the
                // same number.
                if (x.GetType() != y.GetType())
                {
                    return false;
                }

                return x.ID == y.ID;
            }

            public int GetHashCode(XmlTypeId obj)
            {
                // The ID itself serves as the hash; obj must not be null.
                return (int) obj.ID;
            }
        }

        private static readonly IEqualityComparer<XmlTypeId> IDComparerInstance = new IDEqualityComparer();

        public readonly uint ID;

        public XmlTypeId(uint id)
        {
            ID         = id;
            // Looks the definition up immediately through Global.XmlTypesProvider, so that
            // provider must be set before this constructor runs.
            XmlObject = Global.XmlTypesProvider.FindByXmlTypeId(id);
        }

        public XmlTypeId(uint id,
                         BaseXmlObject xmlObject)
        {
            ID         = id;
            XmlObject = xmlObject;
        }

        /// <summary>
        ///     Returns static IDEqualityComparer instance (full name IDEqualityComparer&lt;XmlTypeId&gt;).
        /// </summary>
        public static IEqualityComparer<XmlTypeId> IDComparer => IDComparerInstance;

        /// <summary>
        /// Settable and outside equality: replacing it changes neither how the ID compares nor how
        /// it hashes.
        /// </summary>
        public BaseXmlObject XmlObject { get; set; }

        public static bool operator ==(XmlTypeId left, XmlTypeId right)
        {
            // Resolves to the static object.Equals: two nulls are equal, one null is not, and
            // otherwise the overridden Equals(object) runs, including its type check.
            return Equals(left, right);
        }

        public static bool operator !=(XmlTypeId left, XmlTypeId right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Compares IDs only, with no type check, so it can disagree with == when one side is a
        /// derived type.
        /// </summary>
        public bool Equals(XmlTypeId other)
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
                ID == other.ID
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

            if (((object) obj.GetType()) != this.GetType())
            {
                return false;
            }

            return Equals((XmlTypeId) obj);
        }

        public override int GetHashCode()
        {
            return (int) ID;
        }

        public override string ToString()
        {
            // Read once into a local because the property is settable; the text uses the object's
            // own ID and Title, not this.ID, and a null object gives "Unknown xml type".
            var xmlObject = XmlObject;
            return xmlObject != null
                       ? xmlObject.ID + " " + xmlObject.Title
                       : "Unknown xml type";
        }
    }
}
