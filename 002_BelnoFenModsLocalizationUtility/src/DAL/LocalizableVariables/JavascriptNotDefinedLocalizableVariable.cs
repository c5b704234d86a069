/*
 * Holds only a key and line number; the base extraction flag is always false for entries of this
 * kind.
 */
using System.Runtime.CompilerServices;

namespace BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables
{
    public class JavascriptNotDefinedLocalizableVariable : BaseLocalizableVariable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public JavascriptNotDefinedLocalizableVariable(string key, int lineNumber)
            : base(key, lineNumber, false)
        {
        }
    }
}
