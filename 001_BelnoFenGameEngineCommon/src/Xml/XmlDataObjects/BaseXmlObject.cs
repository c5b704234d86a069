/*
 * Base for content definitions that reads a shared header child from the element. The id is
 * required and becomes the ToString text, title and description default to empty, and enabled
 * defaults to true when absent.
 */
using System.Reflection;

using BelnoFen.GameEngine.Common.Xml.Validation;

namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public abstract class BaseXmlObject
    {
        public readonly string Description;

        public readonly string ID;

        public readonly bool IsEnabled;

        public readonly string Title;

        protected BaseXmlObject(XElementWrapper xEl)
        {
            var header = xEl.Element("header");

            // The id has no default, unlike the other header fields.
            this.ID = header.Element("id").Value;
            this.Title = header.Element("title").ToStringWithDefault(string.Empty);
            this.Description = header.Element("description")
                                     .ToStringWithDefault(string.Empty);

            // The enabled flag is read as a byte, so "1" enables, "0" disables and "true" throws.
            this.IsEnabled = header.Element("enabled")
                                   .ToBoolWithDefault(true);
        }

        [XmlNotValidate]
        public XmlTypeId XmlTypeId { get; set; }

        public override string ToString()
        {
            return this.ID;
        }
    }
}
