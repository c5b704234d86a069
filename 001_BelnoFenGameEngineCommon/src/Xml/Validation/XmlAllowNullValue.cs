namespace BelnoFen.GameEngine.Common.Xml.Validation
{
    using System;

    /// <summary>
    /// Allow property to be null on import. If not specified, import and validation fails when value is null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class XmlAllowNullValue : Attribute
    {
    }
}
