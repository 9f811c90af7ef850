/*
 * Static XNamespace values for the Atom feed, ADO.NET data services metadata and data namespaces,
 * used to query table entity XML.
 */
using System.Xml.Linq;

namespace SelbeLix.Azure
{
    public class Constants
    {
        // XML Namespaces
        public static XNamespace atom = "http://www.w3.org/2005/Atom";
        public static XNamespace meta = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        public static XNamespace d = "http://schemas.microsoft.com/ado/2007/08/dataservices";
    }
}
