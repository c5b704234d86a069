/*
 * Parses an XML file into an XDocument from bytes decoded by StringHelper, always adding
 * SetLineInfo so that element line numbers read through IXmlLineInfo are filled in.
 */
using System.IO;
using System.Xml.Linq;
using BelnoFen.GameEngine.Common.Helpers;

namespace BelnoFen.ModsLocalizationUtility.Helpers.Loading.Xmls
{
    public static class XmlLoader
    {
        public static XDocument LoadDocumentFromFile(string path, LoadOptions loadOptions = LoadOptions.None)
        {
            var bytes = File.ReadAllBytes(path);
            return XDocument.Parse(StringHelper.GetUtf8StringWithoutBOM(bytes), loadOptions | LoadOptions.SetLineInfo);
        }
    }
}
