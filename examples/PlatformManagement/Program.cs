/*
 * Main takes four arguments: the management address, a subscription id, the path of a PFX file
 * opened with an empty password, and a SQL connection string. It first rewrites the WCF client
 * endpoints in the executable's config to that address, then walks the environment's services,
 * roles and instances, acts on the first instance, and queries deployments through the management
 * helper. It then takes one SQL server through create, list, password change, firewall rule add,
 * list and delete, and drop, and ends by running a health assert per service and a SQL
 * connectivity assert.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Configuration;
using AzureManagement.Asserts;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using PlatformManagement.AzureManagement;
using PlatformManagement.AzureManagement.DatabaseManagement;
using SelbeLix.Api;
using SelbeLix.Data;
using SelbeLix.WAP.AzureConnect.Api;

// Runs PlatformManagement's management jobs against the management stand-in:
//   PlatformManagement.Example.exe ADDRESS SUBSCRIPTION_ID CERT.pfx SQL_CONNECTION_STRING
class Program
{
    static void Main(string[] args)
    {
        // With fewer than four arguments this throws IndexOutOfRangeException; args[2] is the
        // certificate path, read on the next line.
        string address = args[0], subscriptionId = args[1], sqlConnection = args[3];
        var cert = new X509Certificate2(args[2], "");
        PointEndpointsAt(address);

        Console.WriteLine("== Environment tree");
        var context = new AzureEnvironmentContext(subscriptionId, ServiceManagementHelper.CreateServiceManagementChannel("WindowsAzureEndPoint", cert));
        var environment = new AzureEnvironment(context, "example");
        foreach (var service in environment.Services)
        {
            Console.WriteLine("{0} [{1}, {2}]", service.FullPath, service.Status, service.StatusHint);
            foreach (var role in service.Roles)
            {
                Console.WriteLine("  {0} [{1}, {2}]", role.FullPath, role.Status, role.StatusHint);
                foreach (var instance in role.RoleInstances)
                    Console.WriteLine("    {0} [{1}, {2}] UD {3} FD {4}", instance.Name, instance.Status, instance.StatusHint, instance.UpgradeDomain, instance.FaultDomain);
            }
        }

        var firstService = (PlatformManagement.AzureManagement.AzureHostedService)environment.Services.First();
        var firstInstance = (AzureRoleInstance)firstService.RoleInstances.First();
        Console.WriteLine("== Actions on {0}", firstInstance.FullPath);
        // The array is built first, so both Reboot and ReImage finish before either result is
        // printed.
        foreach (var result in new[] { firstInstance.Reboot(), firstInstance.ReImage() })
            Console.WriteLine("{0}: {1} {2} {3}", result.Name, result.ResultHint, result.Description, result.CustomResult);
        // The returned path points into the temp directory and is read back on the next line to
        // show the file's contents.
        string rdpFile = firstInstance.CreateRdp("cloudapp.net", Path.GetTempPath());
        Console.WriteLine("{0}:\n{1}", rdpFile, File.ReadAllText(rdpFile));

        Console.WriteLine("== Management helper");
        var helper = AzureManagementHelper.GetInstance(cert);
        var deployment = helper.GetDeployment(subscriptionId, firstService.Name);
        Console.WriteLine("Production deployment: {0} {1} {2}", deployment.Name, deployment.Status, deployment.Url);
        var rdp = helper.TryGetRDPContent(subscriptionId, firstService.Name, deployment.Name, firstInstance.Name);
        // The RDP content is raw bytes and may be null; it is decoded as ASCII only for printing.
        Console.WriteLine("RDP content:\n{0}", rdp == null ? "(none)" : System.Text.Encoding.ASCII.GetString(rdp));
        Console.WriteLine("Missing service: {0}", helper.GetDeployment(subscriptionId, "no-such-service") == null ? "no deployment" : "found");

        Console.WriteLine("== SQL server management");
        var sql = new DatabaseManagementClientProxy(cert, true, "SQLEndPoint", new Uri(address));
        // The server's name comes from the create response, and every later SQL call addresses the
        // server by it.
        var serverName = sql.CreateServer(subscriptionId, new Server { AdministratorLogin = "exampleadmin", AdministratorLoginPassword = "Pa55word!", Location = "West US" }).Name;
        Console.WriteLine("Created server {0}", serverName);
        foreach (var server in sql.GetServers(subscriptionId))
            Console.WriteLine("Server {0} in {1} at {2}, admin {3}", server.Name, server.Location, server.FullyQualifiedDomainName, server.AdministratorLogin);
        sql.SetServerAdministratorPassword(subscriptionId, serverName, new AdministratorLoginPassword { Password = "N3wPa55word!" });
        sql.SetServerFirewallRule(subscriptionId, serverName, "office", new FirewallRule { StartIpAddress = "10.0.0.1", EndIpAddress = "10.0.0.255" });
        foreach (var rule in sql.GetServerFirewallRules(subscriptionId, serverName))
            Console.WriteLine("Firewall rule {0}: {1} - {2}", rule.Name, rule.StartIpAddress, rule.EndIpAddress);
        // The rule is deleted, and the rule list read again, before the server it belongs to is
        // dropped.
        sql.DeleteServerFirewallRule(subscriptionId, serverName, "office");
        Console.WriteLine("Rules after delete: {0}", sql.GetServerFirewallRules(subscriptionId, serverName).Count);
        sql.DropServer(subscriptionId, serverName);
        Console.WriteLine("Servers after drop: {0}", string.Join(", ", sql.GetServers(subscriptionId).Select(s => s.Name)));

        Console.WriteLine("== Asserts");
        var subscription = new AzureSubscriptionData { SubscriptionGuid = subscriptionId, Certificate = Convert.ToBase64String(cert.Export(X509ContentType.Pfx, "")) };
        foreach (var service in environment.Services)
        {
            var healthAssert = new HostedServiceRoleInstanceHealthAssert
            {
                Id = 1,
                AzureHostedService = new SelbeLix.Data.AzureHostedService { AzureSubscription = subscription, ServiceName = service.Name },
                DeploymentSlot = "Production",
                ExpectedHealthyInstancesPercentPerRole = 100
            };
            // Each service gets its own assert, built in memory with Id 1, and null is passed to
            // Assert.
            var health = new HostedServiceRoleInstanceHealthAssertExecutor(healthAssert).Assert(null);
            Console.WriteLine("Health of {0}: success {1}, {2} of {3} unhealthy\n{4}", service.Name, health.IsSuccess, health.FailureCount, health.TotalCount, health.Message);
        }
        var sqlAssert = new SqlAzureDbAssert { Id = 2, SqlConnectionId = "example", ConnectionString = sqlConnection, IsTestDBConnectivity = true };
        var sqlResult = new SqlAzureDbAssertExecutor(sqlAssert).Assert(null);
        // Message is appended right after the success flag, with no separator.
        Console.WriteLine("SQL database: success {0}{1}", sqlResult.IsSuccess, sqlResult.Message);
    }

    // Both config endpoints are pointed at the given address, so nothing goes to an Azure host.
    static void PointEndpointsAt(string address)
    {
        // ConfigurationUserLevel.None opens the running executable's own .config file.
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        var client = (ClientSection)config.GetSection("system.serviceModel/client");
        foreach (ChannelEndpointElement endpoint in client.Endpoints)
            endpoint.Address = new Uri(address);
        // Save writes the changed addresses to disk. Without the RefreshSection call below,
        // ConfigurationManager would go on serving the cached section with the old addresses.
        config.Save();
        ConfigurationManager.RefreshSection("system.serviceModel/client");
    }
}
