using System;
using System.Collections.Generic;
using File = System.IO.File;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelbeLix.ApiClient;
using SelbeLix.ApiClient.DataContracts;
using SelbeLix.WAP.AzureConnect.ApiClient.DataContracts;
using Xunit;

namespace SelbeLix.Tests
{
    [Collection("api")]
    public class ApiTests
    {
        private const string A = "11111111-1111-1111-1111-111111111111";
        private const string B = "22222222-2222-2222-2222-222222222222";
        private const string NotInAzure = "99999999-9999-9999-9999-999999999999";
        private readonly ApiFixture fixture;
        private readonly SelbeLixClient client;

        public ApiTests(ApiFixture fixture)
        {
            this.fixture = fixture;
            client = fixture.Client();
        }

        private AzureSubscription Subscription(string id, bool allowManagement = true)
        {
            return new AzureSubscription { SubscriptionId = id, FriendlyName = "name of " + id, CertBase64 = fixture.CertificateBase64, IsAllowManagement = allowManagement };
        }

        /// <summary>
        /// Deleting needs only the id, so the cleanup builds a bare AzureSubscription for each
        /// entry.
        /// </summary>
        private void OnlySubscriptions(params AzureSubscription[] subscriptions)
        {
            foreach (var s in client.GetAzureSubscriptionsAsync().Result)
                client.DeleteAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = s.SubscriptionId }).Wait();
            foreach (var s in subscriptions)
                client.AddAzureSubscriptionsAsync(s).Wait();
        }

        /// <summary>
        /// Wait wraps a failure in an AggregateException, and GetBaseException unwraps it.
        /// Requiring an HttpRequestException tells a refusal by the API apart from other faults
        /// such as a timeout.
        /// </summary>
        private static void Refused(Func<Task> call)
        {
            var ex = Assert.ThrowsAny<Exception>(() => call().Wait());
            Assert.IsType<HttpRequestException>(ex.GetBaseException());
        }

        // The API refreshes in the background after each change: read until two reads agree.
        private AzureDashboardInfo Dashboard()
        {
            // The first read can never match because last is null, so a result needs at least two
            // reads. For example, reads giving "7,...", then "11,...", then "11,..." return on the
            // third read. After 30 reads without a match, about 21 s, the helper throws.
            string last = null;
            for (int i = 0; i < 30; i++)
            {
                var d = client.GetAzureDashboardAsync().Result;
                string now = string.Join(",", d.TotalCores, d.TotalHostedServices, d.TotalSqlDatabases, d.TotalStorageAccounts, d.TotalVirtualMachines, d.RoleInstances.Count);
                if (now == last)
                    return d;
                last = now;
                Thread.Sleep(700);
            }
            throw new TimeoutException("dashboard kept changing");
        }

        [Fact]
        public void RequestsNeedTheConfiguredCredentials()
        {
            // A bare HttpClient sends no credentials, so the API must answer with a status that is
            // not a success.
            Assert.False(new HttpClient().GetAsync(new Uri(ApiFixture.ApiAddress, SelbeLixClient.AzureSubscriptions)).Result.IsSuccessStatusCode);
            Refused(() => fixture.Client("wrong").GetAzureSubscriptionsAsync());
            Assert.NotNull(client.GetAzureSubscriptionsAsync().Result);
        }

        [Fact]
        public void AzureSubscriptionsAreStoredEncryptedAndKeptAcrossRestarts()
        {
            OnlySubscriptions(Subscription(A));
            // Adding an id that already exists is refused, and so is deleting one the store does
            // not hold.
            Refused(() => client.AddAzureSubscriptionsAsync(Subscription(A)));
            Refused(() => client.DeleteAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = NotInAzure }));
            // The update carries no CertBase64, yet the reboot further down proves the stored
            // certificate survived it.
            client.UpdateAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = A, FriendlyName = "renamed", IsAllowManagement = true }).Wait();

            // The raw JSON of the listing must show the new name but must never include the
            // certificate field.
            string listed = client.httpClient.GetStringAsync(new Uri(ApiFixture.ApiAddress, SelbeLixClient.AzureSubscriptions)).Result;
            Assert.Contains("renamed", listed);
            Assert.DoesNotContain("CertBase64", listed);
            // Neither the id nor the new name appears in the file's bytes, so the stored data is
            // not plain text.
            Assert.DoesNotContain(A, Encoding.UTF8.GetString(File.ReadAllBytes(fixture.DataStorePath)));
            Assert.DoesNotContain("renamed", Encoding.UTF8.GetString(File.ReadAllBytes(fixture.DataStorePath)));

            fixture.StopApi();
            fixture.StartApi();
            Assert.Equal("renamed", client.GetAzureSubscriptionsAsync().Result.Single().FriendlyName);
            // The certificate was kept through the update: a reboot can still be sent with it.
            client.RebootRoleInstance(new RoleInstanceInputDetails { SubscriptionId = A, ServiceName = "contoso-web", DeploymentName = "contoso-web-prod", RoleInstanceName = "WebRole_IN_0" }).Wait();
            Assert.Contains(client.GetAuditLogs().Result, l => l.Contains("\"RebootRoleInstance\",\"Success\",\"" + A));

            // An unreadable data file is kept aside, not deleted.
            fixture.StopApi();
            var unreadable = new byte[] { 1, 2, 3 };
            File.WriteAllBytes(fixture.DataStorePath, unreadable);
            fixture.StartApi();
            // The API starts on an empty store instead of failing.
            Assert.Empty(client.GetAzureSubscriptionsAsync().Result);
            // Single also fails if an earlier run left a file behind, which is why the file is
            // deleted at the end of the test.
            string kept = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(fixture.DataStorePath), "FileDataStore.xml.*.unreadable").Single();
            Assert.Equal(unreadable, File.ReadAllBytes(kept));
            File.Delete(kept);
        }

        [Fact]
        public void ImportSkipsKnownSubscriptions()
        {
            OnlySubscriptions(Subscription(A));
            var known = Subscription(A);
            known.FriendlyName = "imported again";
            // A is already stored, so its copy with a new name is skipped and keeps "name of A";
            // only B is added.
            client.ImportAzureSubscriptionsAsync(new List<AzureSubscription> { known, Subscription(B) }).Wait();
            var names = client.GetAzureSubscriptionsAsync().Result.ToDictionary(s => s.SubscriptionId, s => s.FriendlyName);
            Assert.Equal(new[] { A, B }, names.Keys.OrderBy(k => k).ToArray());
            Assert.Equal("name of " + A, names[A]);
        }

        [Fact]
        public void DashboardDescribesTheSubscriptionsAsTheyAre()
        {
            OnlySubscriptions(Subscription(A), Subscription(B), Subscription(NotInAzure));
            var d = Dashboard();
            // Subtracting the second set of totals from these shows what B alone adds: 4 cores, 1
            // hosted service, 0 SQL databases, 2 storage accounts, 1 VM and 1 role instance.
            Assert.Equal(new[] { 11, 3, 1, 3, 6, 6 }, new[] { d.TotalCores, d.TotalHostedServices, d.TotalSqlDatabases, d.TotalStorageAccounts, d.TotalVirtualMachines, d.RoleInstances.Count });

            var worker = client.GetAzureDashboardHostedServicesAsync().Result.Single(h => h.Name == "contoso-worker");
            // The worker has 2 production instances, 1 of them healthy, and 1 staging instance
            // that is not healthy, so 3 instances in all using 5 cores.
            Assert.Equal(new[] { 2, 1, 1, 0, 3, 5 }, new[] { worker.TotalProdInstances, worker.TotalHealthyProdInstances, worker.TotalStageInstances, worker.TotalHealthyStageInstances, worker.TotalInstances, worker.TotalCores });
            Assert.Equal("StoppedVM", worker.UnHealthyInstancesStatus["Production: WorkerRole_IN_1"]);
            Assert.Equal("Suspended", worker.StageStatus);
            var orders = client.GetAzureDashboardSqlDatabasesAsync().Result.Single();
            Assert.Equal(new object[] { "orders", 1024.0, 75.0 }, new object[] { orders.Name, orders.MaxSizeMB, orders.FreePercent });
            Assert.Equal(new[] { "contosostore", "fabrikamlogs", "fabrikamstore" }, client.GetAzureDashboardStoragesAsync().Result.Select(s => s.Name).OrderBy(n => n).ToArray());
            Assert.Equal(6, client.GetAzureDashboardRoleInstancesAsync().Result.Count);
            Assert.Empty(client.GetAzureDashboardWebsitesAsync().Result);
            // Hosted services filed under NotInAzure are left out of the count; A and B together
            // have 3.
            Assert.Equal(3, client.GetHostedServicesListAsync().Result.Count(h => h.SubscriptionId != NotInAzure));

            client.DeleteAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = B }).Wait();
            d = Dashboard();
            Assert.Equal(new[] { 7, 2, 1, 1, 5, 5 }, new[] { d.TotalCores, d.TotalHostedServices, d.TotalSqlDatabases, d.TotalStorageAccounts, d.TotalVirtualMachines, d.RoleInstances.Count });
            // The summary entry for TotalCores must match the dashboard total once B is gone.
            Assert.Equal(7, client.GetAzureDashboardSummaryAsync().Result.Single(s => s.Name == "TotalCores").Count);
        }

        [Fact]
        public void RoleInstanceOperationsReachAzureAndAreAudited()
        {
            // B refuses management operations, which the failed reimage audited further down
            // relies on.
            OnlySubscriptions(Subscription(A), Subscription(B, allowManagement: false));
            var instance = new RoleInstanceInputDetails { SubscriptionId = A, ServiceName = "contoso-web", DeploymentName = "contoso-web-prod", RoleInstanceName = "WebRole_IN_1" };
            client.RebootRoleInstance(instance).Wait();
            client.ReImageRoleInstance(instance).Wait();
            // The path leads to the second role instance, WebRole_IN_1, in the model the fixture
            // reads. The counts are checked with "at least one" because earlier tests may have
            // acted on it too.
            var stored = fixture.Model()["subscriptions"][A]["hostedServices"][0]["deployments"][0]["roleInstances"][1];
            Assert.True((int)stored["rebootCount"] >= 1 && (int)stored["reimageCount"] >= 1);

            Refused(() => client.ReImageRoleInstance(new RoleInstanceInputDetails { SubscriptionId = B, ServiceName = "fabrikam-api", DeploymentName = "fabrikam-api-prod", RoleInstanceName = "ApiRole_IN_0" }));
            // WebRole_IN_9 does not exist, so both operations must be refused and logged as
            // failures.
            var missing = new RoleInstanceInputDetails { SubscriptionId = A, ServiceName = "contoso-web", DeploymentName = "contoso-web-prod", RoleInstanceName = "WebRole_IN_9" };
            Refused(() => client.RebootRoleInstance(missing));
            Refused(() => client.ReImageRoleInstance(missing));
            var log = client.GetAuditLogs().Result.ToList();
            // Audit lines end with quoted CSV fields: the user, the action, the result, and the
            // target "subscription:service:instance", with any error appended after it.
            Assert.Contains(log, l => l.EndsWith("\"selbelixadminuser\",\"ReImageRoleInstance\",\"Success\",\"" + A + ":contoso-web:WebRole_IN_1\""));
            Assert.Contains(log, l => l.EndsWith("\"ReImageRoleInstance\",\"Failure\",\"" + B + ":fabrikam-api:ApiRole_IN_0 Error: Management operations not allowed\""));
            Assert.Contains(log, l => l.Contains("\"RebootRoleInstance\",\"Failure\",\"" + A + ":contoso-web:WebRole_IN_9 Error: "));

            // Lets the background refresh settle before the RDP file is requested.
            Dashboard();
            Assert.Equal("full address:s:contoso-web.cloudapp.net" + Environment.NewLine + "LoadBalanceInfo:s:Cookie: mstshash=WebRole#WebRole_IN_1", client.DownloadRDP(instance).Result);
        }

        [Fact]
        public void TenantSubscriptionsFileSharesAndDefaultQuota()
        {
            var tenants = new Uri(ApiFixture.ApiAddress, "services/selbelix/subscriptions");
            var tenant = new Subscription { SubscriptionId = "tenant-t", SubscriptionName = "Tenant", AdminId = "a@t" };
            // The tenant is created with a POST and renamed with a PUT, and the GET must show the
            // new name.
            client.httpClient.PostAsJsonAsync(tenants, tenant).Result.EnsureSuccessStatusCode();
            tenant.SubscriptionName = "Tenant renamed";
            client.httpClient.PutAsJsonAsync(tenants, tenant).Result.EnsureSuccessStatusCode();
            Assert.Contains("Tenant renamed", client.httpClient.GetStringAsync(tenants).Result);
            Assert.Empty(client.ListFileSharesAsync("tenant-t").Result);

            client.CreateFileShareAsync("tenant-t", new FileShare { Name = "docs", FileServerName = "fs", Size = 5 }).Wait();
            // Assumes the share just created for tenant-t was given Id 1.
            client.UpdateFileShareAsync("tenant-t", new FileShare { Id = 1, Name = "docs", FileServerName = "fs", Size = 9 }).Wait();
            Assert.Equal(9, client.ListFileSharesAsync("tenant-t").Result.Single().Size);
            // An update with an Id the store does not hold is refused.
            Refused(() => client.UpdateFileShareAsync("tenant-t", new FileShare { Id = 42, Name = "none" }));

            // HttpClient's DeleteAsync takes no body, so the DELETE is built by hand to carry the
            // tenant as JSON.
            var delete = new HttpRequestMessage(HttpMethod.Delete, tenants) { Content = new ObjectContent<Subscription>(tenant, new System.Net.Http.Formatting.JsonMediaTypeFormatter()) };
            client.httpClient.SendAsync(delete).Result.EnsureSuccessStatusCode();
            Assert.DoesNotContain("tenant-t", client.httpClient.GetStringAsync(tenants).Result);
            Assert.Equal("[]", client.httpClient.GetStringAsync(new Uri(ApiFixture.ApiAddress, "services/selbelix/defaultquota")).Result);
        }

        [Fact]
        public void SettingsProductsAndFileServers()
        {
            // Writes the settings straight to the API, bypassing the portal's endpoint and
            // credential check, so an unreachable address is accepted.
            client.UpdateAdminSettingsAsync(new AdminSettings { EndpointAddress = "http://host:31001", Username = "u", Password = "p" }).Wait();
            Assert.Equal("http://host:31001", client.GetAdminSettingsAsync().Result.EndpointAddress);

            client.AddProductAsync(new Product { ProductId = 5, ProductName = "Gold", ProductPrice = 10, NumberOfUnits = 1, ExpiryDate = new DateTime(2030, 1, 1) }).Wait();
            // A second product with the same ProductId is refused; UpdateProductAsync is the way
            // to change it.
            Refused(() => client.AddProductAsync(new Product { ProductId = 5, ProductName = "Again" }));
            client.UpdateProductAsync(new Product { ProductId = 5, ProductName = "Platinum", ProductPrice = 20, NumberOfUnits = 2, ExpiryDate = new DateTime(2030, 1, 1) }).Wait();
            Assert.Equal("Platinum", client.GetProductListAsync().Result.Single(p => p.ProductId == 5).ProductName);

            client.AddFileServerAsync(new FileServer { FileServerId = 3, FileServerName = "fs3" }).Wait();
            client.UpdateFileServerAsync(new FileServer { FileServerId = 3, FileServerName = "fs3.local" }).Wait();
            Assert.Equal("fs3.local", client.GetFileServerListAsync().Result.Single(f => f.FileServerId == 3).FileServerName);
        }
    }
}
