/*
 * Carries a server administrator password as the bare text of one XML element in the SQL Azure
 * namespace. It uses its own IXmlSerializable logic instead of reflected members.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml;

namespace PlatformManagement.AzureManagement.DatabaseManagement
{
    [XmlRoot(Namespace = "http://schemas.microsoft.com/sqlazure/2010/12/")]
    public class AdministratorLoginPassword : IXmlSerializable
    {
        private string _password;

        public string Password
        {
            get
            {
                return this._password;
            }
            set
            {
                this._password = value;
            }
        }

        public override string ToString()
        {
            // The password itself is never written out.
            return string.Format("{0}{{Pasword={1}}}", GetType().FullName, "********");
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            // No schema is provided, which IXmlSerializable permits.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The whole text content of the current element becomes the password.
            Password = reader.ReadString();
        }

        public void WriteXml(XmlWriter writer)
        {
            // Writes the password as plain element text, with no child elements.
            writer.WriteString(Password);
        }

        #endregion
    }
}
