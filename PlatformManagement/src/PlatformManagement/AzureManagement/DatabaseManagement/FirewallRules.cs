/*
 * Contracts for the SQL Azure database management XML: two error shapes, firewall rules, server
 * lists and a bare server name. Error2013 and Error share the element name Error but sit in
 * different XML namespaces. DatabaseApiException can be built from either one, so callers get
 * Code, Severity and State in one form. ServerName uses hand-written XML handling, so its element
 * holds only the name as text.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace PlatformManagement.AzureManagement.DatabaseManagement
{
    /// <summary>
    /// An internal error returned by the SQL Azure system along with a descriptive message.
    /// </summary>
    [DataContract(Name = "Error", Namespace = "Microsoft.SqlServer.Management.Framework.Web.Services")]
    public class Error2013 : IExtensibleDataObject
    {
        /// <summary>
        /// Error code.
        /// </summary>
        [DataMember]
        public int? Code { get; set; }

        /// <summary>
        /// Error code.
        /// </summary>
        [DataMember]
        public int? SqlErrorCode { get; set; }
        /// <summary>
        /// Description of the error.
        /// </summary>
        [DataMember]
        public string Message { get; set; }
        /// <summary>
        /// The severity of the request.
        /// </summary>
        [DataMember]
        public string Severity { get; set; }
        /// <summary>
        /// The state of the request.
        /// </summary>
        [DataMember]
        public string State { get; set; }
        public ExtensionDataObject ExtensionData { get; set; }
        /// <summary>
        /// Braces are doubled to print literally, so a message "Timeout" gives the full type name
        /// followed by {Message=Timeout}.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}{{Message={1}}}", GetType().FullName, Message);
        }
    }
    [DataContract(Namespace = "http://schemas.microsoft.com/sqlazure/2010/12/")]
    public class Error : IExtensibleDataObject
    {
        /// <summary>
        /// Error code.
        /// </summary>
        [DataMember]
        public int Code { get; set; }
        /// <summary>
        /// Description of the error.
        /// </summary>
        [DataMember]
        public string Message { get; set; }
        /// <summary>
        /// The severity of the request.
        /// </summary>
        [DataMember]
        public string Severity { get; set; }
        /// <summary>
        /// The state of the request.
        /// </summary>
        [DataMember]
        public string State { get; set; }
        public ExtensionDataObject ExtensionData { get; set; }
        public override string ToString()
        {
            return string.Format("{0}{{Message={1}}}", GetType().FullName, Message);
        }
    }

    [Serializable]
    public class DatabaseApiException : Exception
    {
        public DatabaseApiException() { }
        /// <summary>
        /// Copies the error's fields into the exception. A null error throws NullReferenceException
        /// when Message is read.
        /// </summary>
        public DatabaseApiException(Error error)
            : base(error.Message)
        {
            Code = error.Code;
            Severity = error.Severity;
            State = error.State;
        }
        /// <summary>
        /// Takes SqlErrorCode, not Code, as the exception code. A null SqlErrorCode becomes 0, so 0
        /// can mean either "no code" or a real zero.
        /// </summary>
        public DatabaseApiException(Error2013 error)
            : base(error.Message)
        {
            Code = error.SqlErrorCode.HasValue ? error.SqlErrorCode.Value : 0;
            Severity = error.Severity;
            State = error.State;
        }
        public DatabaseApiException(string message) : base(message) { }
        public DatabaseApiException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// Serialization constructor. It passes everything to the base Exception, which rebuilds
        /// its own data from the stream.
        /// </summary>
        protected DatabaseApiException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        /// <summary>
        /// Set by the constructors from the error objects, and 0 when built from a message alone.
        /// </summary>
        public int Code { get; set; }
        public string Severity { get; set; }
        public string State { get; set; }
    }


    /// <summary>
    /// A list of servers ids and geo locations
    /// </summary>
    [CollectionDataContract(Name = "Servers", Namespace = "http://schemas.microsoft.com/sqlazure/2010/12/")]
    public class ServerList : List<Server> { }

    /// <summary>
    /// Firewall rule name, begin and end ip address.
    /// </summary>
    [DataContract(Namespace="http://schemas.microsoft.com/sqlazure/2010/12/")]
    public class FirewallRule : IExtensibleDataObject
    {
        /// <summary>
        /// EmitDefaultValue = false leaves out the Name element when Name is null. The start and
        /// end addresses are always written.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string StartIpAddress { get; set; }

        [DataMember(Order = 3)]
        public string EndIpAddress { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
        public override string ToString()
        {
            return string.Format("{0}{{Start={1},End={2}}}", GetType().FullName, StartIpAddress, EndIpAddress);
        }
    }

    /// <summary>
    /// A list of firewall rules.
    /// </summary>
    [CollectionDataContract(Name="FirewallRules", Namespace="http://schemas.microsoft.com/sqlazure/2010/12/")]    
    public class FirewallRuleList : List<FirewallRule> { }

    /// <summary>
    /// Root is in the sqlazure 2010/12 namespace. Its content is the server name as plain text,
    /// handled by the IXmlSerializable methods below.
    /// </summary>
    [XmlRoot(Namespace="http://schemas.microsoft.com/sqlazure/2010/12/")]
    public class ServerName : IXmlSerializable
    {
        public string Name { get; set; }

        public override string ToString()
        {
            return string.Format("{0}{{Name={1}}}", GetType().FullName, Name);
        }

        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            // No schema is given, which is what IXmlSerializable implementations normally return.
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Reads the text content of the current element as the whole name.
            Name =reader.ReadString();
        }

        public void  WriteXml(System.Xml.XmlWriter writer)
        {
            // Writes the name as the text of the element the serializer has already opened.
            writer.WriteString(Name);
        }
    #endregion
    }


}
