/*
 * Reads an attribute placed on an enum member, given a boxed enum value.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System;

    public class ObjectHelper
    {
        #region Public Methods

        public static T GetAttribute<T>(object value) where T : Attribute
        {
            var type = value.GetType();
            // The member is found by the value's ToString, so the value must print as a single
            // member name, or memberInfo[0] throws. The result is null when the member lacks the
            // attribute, otherwise the first one found.
            var memberInfo = type.GetMember(value.ToString());
            var attributes = memberInfo[0].GetCustomAttributes(typeof(T), inherit: false);
            if (attributes.Length == 0)
            {
                return default(T);
            }

            return (T)attributes[0];
        }
        #endregion
    }
}
