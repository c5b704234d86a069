/*
 * Returns a script file's text decoded as UTF-8; a leading byte-order mark stays in the string as
 * U+FEFF.
 */
using System.IO;
using System.Text;

namespace BelnoFen.ModsLocalizationUtility.Helpers.Loading.Scripts
{
    internal static class JavascriptLoader
    {
        public static string LoadScriptBodyFromFile(string sourceFilePath)
        {
            return Encoding.UTF8.GetString(File.ReadAllBytes(sourceFilePath));
        }
    }
}
