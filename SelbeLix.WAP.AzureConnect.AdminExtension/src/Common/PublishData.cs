/*
 * Reads a publish settings XML stream into profiles, each holding the Id, Name and
 * ManagementCertificate attributes of its subscriptions. Load checks the root first. It then keeps
 * only the child elements named PublishProfile and, inside each of those, only the ones named
 * Subscription; other elements are skipped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SelbeLix.Common
{
    /// <summary>
    /// A .publishsettings file: &lt;PublishData&gt;&lt;PublishProfile&gt;&lt;Subscription Id Name
    /// ManagementCertificate/&gt;...&lt;/PublishProfile&gt;&lt;/PublishData&gt;.
    /// </summary>
    public class PublishData
    {
        public List<PublishProfile> Items { get; set; }

        /// <summary>
        /// Throws on anything but a well-formed PublishData document.
        /// </summary>
        public static PublishData Load(Stream stream)
        {
            var root = XDocument.Load(stream).Root;
            // Names are compared by LocalName, so the document's namespace does not matter.
            // XDocument.Load itself throws on XML that is not well-formed.
            if (root == null || root.Name.LocalName != "PublishData")
            {
                throw new InvalidDataException("Not a PublishData document");
            }

            // Missing attributes come through the string casts as null, and a document with no
            // profiles gives an empty Items list rather than null.
            return new PublishData
            {
                Items = root.Elements().Where(p => p.Name.LocalName == "PublishProfile").Select(p => new PublishProfile
                {
                    Subscription = p.Elements().Where(s => s.Name.LocalName == "Subscription").Select(s => new PublishSubscription
                    {
                        Id = (string)s.Attribute("Id"),
                        Name = (string)s.Attribute("Name"),
                        ManagementCertificate = (string)s.Attribute("ManagementCertificate")
                    }).ToList()
                }).ToList()
            };
        }
    }

    public class PublishProfile
    {
        public List<PublishSubscription> Subscription { get; set; }
    }

    public class PublishSubscription
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string ManagementCertificate { get; set; }
    }
}
