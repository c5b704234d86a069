using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace BelnoFen.ModsLocalizationUtility.Extensions
{
    public static class XElementExtensions
    {
        /// <summary>
        /// An XPath from the document root that selects this very element, each step with its
        /// 1-based position among the same-named siblings, e.g. "/items[1]/item[2]/title[1]".
        /// </summary>
        public static string GetAbsoluteXPath(this XElement element)
        {
            var path = new StringBuilder();
            for (var current = element; current != null; current = current.Parent)
            {
                var position = current.ElementsBeforeSelf(current.Name).Count() + 1;
                path.Insert(0, $"/{current.Name.LocalName}[{position}]");
            }

            return path.ToString();
        }
    }
}
