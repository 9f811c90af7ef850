/*
 * Holds an endpoint address, a user name and a password as a data contract, each a plain property
 * over a private field. The serializer writes them as Order 0, 1 and 2 under the Azure schema
 * namespace, and the class does no checking of the values.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.ApiClient.DataContracts
{
    /// <summary>
    /// Element names are qualified by this namespace, so the sending and receiving sides must use
    /// the same one for the members to match.
    /// </summary>
    [DataContractAttribute(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class AdminSettings
    {
        private string EndpointAddressField;

        private string UsernameField;

        private string PasswordField;

        [DataMemberAttribute(Order = 0)]
        public string EndpointAddress
        {
            get
            {
                return this.EndpointAddressField;
            }
            set
            {
                this.EndpointAddressField = value;
            }
        }

        [DataMemberAttribute(Order = 1)]
        public string Username
        {
            get
            {
                return this.UsernameField;
            }
            set
            {
                this.UsernameField = value;
            }
        }

        [DataMemberAttribute(Order = 2)]
        public string Password
        {
            get
            {
                return this.PasswordField;
            }
            set
            {
                this.PasswordField = value;
            }
        }
    }
}
