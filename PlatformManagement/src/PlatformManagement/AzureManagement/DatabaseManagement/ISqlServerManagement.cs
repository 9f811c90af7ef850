/*
 * The WCF web contract for SQL server management: it creates, lists and drops servers, resets the
 * administrator password and reads, sets and deletes firewall rules by name. Each method maps onto
 * a UriTemplate whose placeholders are filled from the parameters of the same name. The input
 * parameters that are not in the template are sent as the request body.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace PlatformManagement.AzureManagement.DatabaseManagement
{
    /// <summary>
    /// The SQL-management REST calls on servers and their firewall rules.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.microsoft.com/sqlazure/2010/12/")]
    public interface ISqlServerManagement
    {
        /// <summary>
        /// The Server input is the request body; the reply is read as ServerName.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "{subscriptionId}/servers")]
        ServerName CreateServer(string subscriptionId, Server input);

        [OperationContract]
        [WebGet(UriTemplate = "{subscriptionId}/servers")]
        ServerList GetServers(string subscriptionId);

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "{subscriptionId}/servers/{serverName}")]
        void DropServer(string subscriptionId, string serverName);

        /// <summary>
        /// The AdministratorLoginPassword input is the body; op=ResetPassword is fixed in the
        /// template.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "{subscriptionId}/servers/{serverName}?op=ResetPassword")]
        void SetServerAdministratorPassword(string subscriptionId, string serverName, AdministratorLoginPassword input);

        /// <summary>
        /// A PUT addressed by rule name, with the FirewallRule as the body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "{subscriptionId}/servers/{serverName}/firewallrules/{ruleName}")]
        void SetServerFirewallRule(string subscriptionId, string serverName, string ruleName, FirewallRule input);

        [OperationContract]
        [WebGet(UriTemplate = "{subscriptionId}/servers/{serverName}/firewallrules")]
        FirewallRuleList GetServerFirewallRules(string subscriptionId, string serverName);

        /// <summary>
        /// Addressed by rule name, like the PUT above; no body is sent or read.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "{subscriptionId}/servers/{serverName}/firewallrules/{ruleName}")]
        void DeleteServerFirewallRule(string subscriptionId, string serverName, string ruleName);
    }
}
