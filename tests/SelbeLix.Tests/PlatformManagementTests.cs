/*
 * Integration tests that drive the platform-management client code against the service started by
 * ManagementFixture. They check both the returned objects and the JSON model the service
 * persisted. Covered areas include the hosted-service tree with status hints, reboot and reimage,
 * and RDP content. They also cover not-found handling through Retry and error parsing, SQL server
 * and firewall-rule management, and the health and SQL connectivity assert executors. All tests
 * share one fixture instance, so state such as reboot counts stays in the model between tests.
 */
using System;
using System.IO;
using System.Linq;
using AzureManagement.Asserts;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using PlatformManagement.AzureManagement;
using PlatformManagement.AzureManagement.DatabaseManagement;
using PlatformManagement.Common.EventRecorder;
using PlatformManagement.Common.Platform;
using SelbeLix.Api;
using SelbeLix.Data;
using SelbeLix.WAP.AzureConnect.Api;
using Xunit;

namespace SelbeLix.Tests
{
    [Collection("management")]
    public class PlatformManagementTests
    {
        private const string Sub = ManagementFixture.SubscriptionId;
        private readonly ManagementFixture fixture;

        public PlatformManagementTests(ManagementFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds a fresh environment on each call, over a channel for the "WindowsAzureEndPoint"
        /// endpoint name that authenticates with the fixture certificate.
        /// </summary>
        private AzureEnvironment Environment()
        {
            var channel = ServiceManagementHelper.CreateServiceManagementChannel("WindowsAzureEndPoint", fixture.Certificate);
            return new AzureEnvironment(new AzureEnvironmentContext(Sub, channel), "test");
        }

        [Fact]
        public void TreeGroupsInstancesByRoleWithStatusHints()
        {
            // The upper-case lookup against a lower-case FullPath means the test expects lookup to
            // ignore case and the path to use the stored name.
            var worker = Environment().GetService("CONTOSO-WORKER");
            Assert.Equal("Running", worker.Status);
            Assert.Equal(EntityStatusHint.Success, worker.StatusHint);
            Assert.Equal(Sub + "/contoso-worker", worker.FullPath);
            var role = worker.Roles.Single();
            Assert.Equal("WorkerRole", role.Name);
            // Order matters: the first instance must map to Healthy and the second to
            // Error_Stopped.
            Assert.Equal(new[] { EntityStatusHint.Healthy, EntityStatusHint.Error_Stopped }, role.RoleInstances.Select(i => i.StatusHint).ToArray());
            Assert.Equal("1", role.GetRoleInstance("workerrole_in_1").UpgradeDomain);
        }

        [Fact]
        public void RebootAndReimageReachTheService()
        {
            var instance = Environment().GetService("contoso-web").GetRole("WebRole").GetRoleInstance("WebRole_IN_1");
            Assert.Equal(EventResultHint.Success, instance.Reboot().ResultHint);
            Assert.Equal(EventResultHint.Success, instance.ReImage().ResultHint);
            // The model is reread after both calls. Index 1 of the first deployment's
            // roleInstances is taken to be WebRole_IN_1.
            var stored = fixture.Model()["subscriptions"][Sub]["hostedServices"][0]["deployments"][0]["roleInstances"][1];
            Assert.True((int)stored["rebootCount"] >= 1);
            Assert.True((int)stored["reimageCount"] >= 1);

            // CreateRdp writes a file under Work and returns its path. Its lines are joined with
            // Environment.NewLine and there is no trailing newline, unlike the helper's RDP bytes
            // checked below, which use \r\n and end with one.
            string rdp = ((AzureRoleInstance)instance).CreateRdp("cloudapp.net", fixture.Work);
            Assert.Equal("full address:s:contoso-web.cloudapp.net" + System.Environment.NewLine + "LoadBalanceInfo:s:Cookie: mstshash=WebRole#WebRole_IN_1", File.ReadAllText(rdp));
        }

        [Fact]
        public void HelperGetsProductionDeploymentAndRdpContent()
        {
            var helper = AzureManagementHelper.GetInstance(fixture.Certificate);
            var deployment = helper.GetDeployment(Sub, "contoso-worker");
            Assert.Equal("contoso-worker-prod", deployment.Name);
            // The RDP content arrives as bytes and is decoded as ASCII before comparing.
            var rdp = System.Text.Encoding.ASCII.GetString(helper.TryGetRDPContent(Sub, "contoso-worker", deployment.Name, "WorkerRole_IN_0"));
            Assert.Equal("full address:s:contoso-worker.cloudapp.net\r\nLoadBalanceInfo:s:Cookie: mstshash=WorkerRole#WorkerRole_IN_0\r\n", rdp);
        }

        [Fact]
        public void UnknownServiceIsNotFoundThroughRetry()
        {
            var helper = AzureManagementHelper.GetInstance(fixture.Certificate);
            string message;
            // With maxRetryCount 1 the not-found call is tried once and Retry returns false.
            // GetDeployment then returns null rather than throwing.
            Assert.False(helper.Retry(() => helper.Channel.GetDeploymentBySlot(Sub, "no-such-service", "Production"), out message, maxRetryCount: 1));
            Assert.Null(helper.GetDeployment(Sub, "no-such-service"));

            try
            {
                // Called on the raw channel, the same lookup must surface as a
                // CommunicationException.
                helper.Channel.GetDeploymentBySlot(Sub, "no-such-service", "Production");
                Assert.Fail("expected a CommunicationException");
            }
            catch (System.ServiceModel.CommunicationException ce)
            {
                ServiceManagementError error;
                // TryGetExceptionDetails returns false here, yet the test still expects it to fill
                // error with the NotFound code and a message naming the service.
                Assert.False(ServiceManagementHelper.TryGetExceptionDetails(ce, out error));
                Assert.Equal("NotFound", error.Code);
                Assert.Contains("no-such-service", error.Message);
            }
        }

        [Fact]
        public void SqlClientManagesServersAndFirewallRules()
        {
            // The explicit Uri points the SQL client at the fixture's address, the same service
            // that answers management calls.
            var sql = new DatabaseManagementClientProxy(fixture.Certificate, true, "SQLEndPoint", new Uri(fixture.Address));
            // The service chooses the server name, so it is read from the returned object.
            string name = sql.CreateServer(Sub, new Server { AdministratorLogin = "admin1", AdministratorLoginPassword = "Pa55word!", Location = "East US" }).Name;
            Assert.Contains(sql.GetServers(Sub), s => s.Name == name && s.Location == "East US" && s.AdministratorLogin == "admin1");

            var password = new AdministratorLoginPassword { Password = "Other!Pa55" };
            // ToString must not expose the password text.
            Assert.DoesNotContain("Other!Pa55", password.ToString());
            sql.SetServerAdministratorPassword(Sub, name, password);
            // The persisted model is searched by server name to confirm the new password reached
            // the service.
            Assert.Equal("Other!Pa55", (string)fixture.Model()["subscriptions"][Sub]["sqlServers"].Single(s => (string)s["name"] == name)["adminPassword"]);

            sql.SetServerFirewallRule(Sub, name, "office", new FirewallRule { StartIpAddress = "10.1.0.1", EndIpAddress = "10.1.0.9" });
            var rule = sql.GetServerFirewallRules(Sub, name).Single();
            Assert.Equal(new[] { "office", "10.1.0.1", "10.1.0.9" }, new[] { rule.Name, rule.StartIpAddress, rule.EndIpAddress });
            sql.DeleteServerFirewallRule(Sub, name, "office");
            Assert.Empty(sql.GetServerFirewallRules(Sub, name));

            // Addresses that are not IPs must be refused with a DatabaseApiException carrying code
            // 40649.
            var refused = Assert.Throws<DatabaseApiException>(() => sql.SetServerFirewallRule(Sub, name, "bad", new FirewallRule { StartIpAddress = "x", EndIpAddress = "y" }));
            Assert.Equal(40649, refused.Code);

            // Dropping the server at the end removes it from the model the other tests share.
            sql.DropServer(Sub, name);
            Assert.DoesNotContain(sql.GetServers(Sub), s => s.Name == name);
        }

        /// <summary>
        /// Requires 100 percent healthy instances per role. The subscription data carries the
        /// certificate as the fixture's base64 PFX text, not as an X509Certificate2.
        /// </summary>
        private AssertResult Health(string service, string slot)
        {
            var assert = new HostedServiceRoleInstanceHealthAssert
            {
                Id = 7,
                AzureHostedService = new SelbeLix.Data.AzureHostedService { ServiceName = service, AzureSubscription = new AzureSubscriptionData { SubscriptionGuid = Sub, Certificate = fixture.CertificateBase64 } },
                DeploymentSlot = slot,
                ExpectedHealthyInstancesPercentPerRole = 100
            };
            return new HostedServiceRoleInstanceHealthAssertExecutor(assert).Assert(null);
        }

        [Fact]
        public void HealthAssertPassesHealthyAndFailsUnhealthyDeployments()
        {
            // Both web instances are healthy, so the assert passes with a total of 2.
            var healthy = Health("contoso-web", "Production");
            Assert.True(healthy.IsSuccess);
            Assert.Equal(2, healthy.TotalCount);

            // The worker has one healthy and one stopped instance, so 50 percent falls short of
            // the 100 percent target and one failure is counted.
            var unhealthy = Health("contoso-worker", "Production");
            Assert.False(unhealthy.IsSuccess);
            Assert.Equal(1, unhealthy.FailureCount);
            Assert.Contains("Percent Healthy: 50", unhealthy.Message);

            // No staging deployment exists, so the executor reports the lookup error in its
            // message instead of throwing.
            var missing = Health("contoso-web", "Staging");
            Assert.False(missing.IsSuccess);
            Assert.Contains("Error getting azure deployment info", missing.Message);
        }

        [Fact]
        public void SqlAssertFailsWhenTheDatabaseCannotBeReached()
        {
            // FreePort gives a port with no listener, so the connection cannot succeed. Connect
            // Timeout=2 bounds the wait to about two seconds.
            var assert = new SqlAzureDbAssert { Id = 3, SqlConnectionId = "t", IsTestDBConnectivity = true, ConnectionString = "Server=127.0.0.1," + ManagementFixture.FreePort() + ";Database=d;User Id=u;Password=p;Connect Timeout=2" };
            var result = (SqlAzureDbAssertResult)new SqlAzureDbAssertExecutor(assert).Assert(null);
            Assert.False(result.IsSuccess);
            Assert.Contains("Error getting db info", result.Message);
            // EndTime must be set even when the check fails.
            Assert.NotEqual(default(DateTime), result.EndTime);
        }
    }
}
