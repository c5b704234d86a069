namespace BelnoFen.GameEngine.Common.Xml.Validation
{
    using System;

    /// <summary>
    /// Do not include property in import validation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class XmlNotValidate : Attribute
    {
    }
}
