/*
 * Adds a writable XPath string to the shared key, line number and extraction flag, so an entry can
 * be tied to a place in XML content.
 */
using System.Runtime.CompilerServices;

namespace BelnoFen.ModsLocalizationUtility.DAL.LocalizableVariables
{
    public class XmlLocalizableVariable : BaseLocalizableVariable
    {
        public string XPath;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public XmlLocalizableVariable(string key, int lineNumber, bool isNeedExtraction, string xPath)
            : base(key, lineNumber, isNeedExtraction)
        {
            this.XPath = xPath;
        }
    }
}
