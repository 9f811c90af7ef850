/*
 * Data contract for a SQL Azure server, serialized in the SQL Azure namespace with its members in
 * the fixed Order shown.
 */
using System.Runtime.Serialization;

namespace PlatformManagement.AzureManagement.DatabaseManagement
{
    [DataContract(Namespace = "http://schemas.microsoft.com/sqlazure/2010/12/")]
    public class Server : IExtensibleDataObject
    {
        /// <summary>
        /// A null Name is left out of the output rather than written as an empty element.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        public string Name
        {
            get;
            set;
        }

        [DataMember(IsRequired = true, Order = 2)]
        public string AdministratorLogin { get; set; }

        [DataMember(Order = 3)]
        public string AdministratorLoginPassword { get; set; }

        [DataMember(IsRequired = true, Order = 4)]
        public string Location { get; set; }

        [DataMember(IsRequired = true, Order = 5)]
        public string FullyQualifiedDomainName { get; set; }
        
        /// <summary>
        /// Holds unrecognised elements from a read so they can be written back out.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }

        public override string ToString()
        {
            return string.Format("{0}{{AdministratorLogin={1}}}", GetType().FullName, AdministratorLogin);
        }
    }
}
