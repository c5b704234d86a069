/*
 * Immutable value that pairs a key with the line and column where it was found, all fixed at
 * construction.
 */
namespace BelnoFen.ModsLocalizationUtility.DAL
{
    public class JavascriptPath
    {
        public readonly int Column;

        public readonly string Key;

        public readonly int Line;

        public JavascriptPath(string key, int line, int column)
        {
            this.Column = column;
            this.Line = line;
            this.Key = key;
        }
    }
}
