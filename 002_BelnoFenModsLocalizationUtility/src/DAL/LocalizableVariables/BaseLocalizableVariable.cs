/*
 * Shared base for localizable entries: a key, the line it came from, and whether its text is to be
 * extracted. Only Key can be changed after construction.
 */
using System.Runtime.CompilerServices;

namespace BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables
{
    public abstract class BaseLocalizableVariable
    {
        public readonly bool IsNeedExtraction;
        public string Key;

        public readonly int LineNumber;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected BaseLocalizableVariable(
                string key,
                int    lineNumber,
                bool   isNeedExtraction)
        {
            this.Key             = key;
            this.LineNumber      = lineNumber;
            this.IsNeedExtraction = isNeedExtraction;
        }
    }
}
