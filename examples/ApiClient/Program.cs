/*
 * Runs ten numbered sections and a final delete, in order, against one API address, printing what
 * each call returns. Later sections rely on earlier ones. Section 2 clears the Azure subscriptions
 * so the run starts from a known set, the role instance from section 5 is reused in section 6, and
 * the tenant-2 share is created and then updated by id. Try turns a refused call into a printed
 * line so expected refusals do not stop the run, and PrintDashboard polls until the dashboard
 * stops changing.
 */
using System;
using System.Collections.Generic;
using File = System.IO.File;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SelbeLix.ApiClient;
using SelbeLix.ApiClient.DataContracts;
using SelbeLix.WAP.AzureConnect.ApiClient.DataContracts;

// Drives each job of the SelbeLix API through SelbeLixClient:
//   ApiClient.Example.exe ADDRESS USER PASSWORD CERT.pfx
class Program
{
    /// <summary>
    /// Unknown is never added directly. It serves as the id for a delete the server cannot match
    /// and as the third import entry.
    /// </summary>
    const string SubscriptionA = "11111111-1111-1111-1111-111111111111";
    const string SubscriptionB = "22222222-2222-2222-2222-222222222222";
    const string Unknown = "33333333-3333-3333-3333-333333333333";

    // Adds the Basic header to every request.
    class BasicAuthHandler : MessageProcessingHandler
    {
        readonly string credentials;
        public BasicAuthHandler(string user, string password) : base(new HttpClientHandler())
        {
            // The header value is base64 of "user:password" in ASCII, as Basic authentication
            // expects; Encoding.ASCII turns non-ASCII characters into '?'.
            credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
        }
        protected override HttpRequestMessage ProcessRequest(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            return request;
        }
        protected override HttpResponseMessage ProcessResponse(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            return response;
        }
    }

    static void Main(string[] args)
    {
        // The arguments are address, user, password and a .pfx path whose bytes are sent
        // base64-encoded as CertBase64. Fewer than four arguments throw IndexOutOfRangeException,
        // and Wait blocks Main until Run ends.
        Run(new Uri(args[0]), args[1], args[2], Convert.ToBase64String(File.ReadAllBytes(args[3]))).Wait();
    }

    static async Task Run(Uri address, string user, string password, string cert)
    {
        var client = new SelbeLixClient(address, new BasicAuthHandler(user, password));

        Console.WriteLine("== 1 Credentials");
        // A plain HttpClient without BasicAuthHandler sends no Authorization header, and the
        // printed number shows how the API answers that.
        Console.WriteLine("No header: {0}", (int)(await new HttpClient().GetAsync(new Uri(address, SelbeLixClient.AzureSubscriptions))).StatusCode);
        Console.WriteLine("Wrong password: {0}", await Try(() => new SelbeLixClient(address, new BasicAuthHandler(user, "wrong")).GetAzureSubscriptionsAsync()));

        Console.WriteLine("== 2 Azure subscriptions");
        // Removes every Azure subscription left from earlier runs, so the adds below start from a
        // known set.
        foreach (var earlier in await client.GetAzureSubscriptionsAsync())
            await client.DeleteAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = earlier.SubscriptionId });
        await client.AddAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = SubscriptionA, FriendlyName = "Contoso", CertBase64 = cert, IsAllowManagement = true });
        Console.WriteLine("Duplicate add: {0}", await Try(() => client.AddAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = SubscriptionA, FriendlyName = "again", CertBase64 = cert })));
        await client.UpdateAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = SubscriptionA, FriendlyName = "Contoso (prod)", IsAllowManagement = true });
        Console.WriteLine("Unknown delete: {0}", await Try(() => client.DeleteAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = Unknown })));
        foreach (var s in await client.GetAzureSubscriptionsAsync())
            Console.WriteLine("{0} {1} management allowed: {2}", s.SubscriptionId, s.FriendlyName, s.IsAllowManagement);

        Console.WriteLine("== 3 Import");
        // Mixes an id already added (SubscriptionA), a new one and Unknown; the names printed next
        // show which entries were kept.
        await client.ImportAzureSubscriptionsAsync(new List<AzureSubscription>
        {
            new AzureSubscription { SubscriptionId = SubscriptionA, FriendlyName = "skipped", CertBase64 = cert },
            new AzureSubscription { SubscriptionId = SubscriptionB, FriendlyName = "Fabrikam", CertBase64 = cert },
            new AzureSubscription { SubscriptionId = Unknown, FriendlyName = "Not in Azure", CertBase64 = cert }
        });
        Console.WriteLine(string.Join(", ", (await client.GetAzureSubscriptionsAsync()).Select(s => s.FriendlyName)));

        Console.WriteLine("== 4 Dashboard");
        await PrintDashboard(client);
        foreach (var s in await client.GetAzureDashboardSummaryAsync())
            Console.WriteLine("Summary {0}: {1}", s.Name, s.Count);
        // Substring(0, 8) prints only the first group of the id, such as 11111111, and throws if
        // an id is shorter than eight characters.
        foreach (var h in await client.GetAzureDashboardHostedServicesAsync())
            Console.WriteLine("Hosted service {0}/{1}: {2}, {3}/{4} production healthy, {5} cores, unhealthy: {6}", h.SubscriptionId.Substring(0, 8), h.Name, h.Status, h.TotalHealthyProdInstances, h.TotalProdInstances, h.TotalCores, string.Join("; ", h.UnHealthyInstancesStatus.Select(u => u.Key + "=" + u.Value)));
        foreach (var r in await client.GetAzureDashboardRoleInstancesAsync())
            Console.WriteLine("Role instance {0}/{1} {2} {3} {4}", r.HostedServiceName, r.Name, r.DeploymentSlot, r.Status, r.InstanceSize);
        foreach (var d in await client.GetAzureDashboardSqlDatabasesAsync())
            Console.WriteLine("SQL database {0}/{1} {2} {3} MB of {4} MB, {5}% free", d.Server, d.Name, d.Edition, d.SizeMB, d.MaxSizeMB, d.FreePercent);
        foreach (var s in await client.GetAzureDashboardStoragesAsync())
            Console.WriteLine("Storage {0} {1}", s.Name, s.Url);
        Console.WriteLine("Websites: {0}", (await client.GetAzureDashboardWebsitesAsync()).Count);

        Console.WriteLine("== 5 Reboot / reimage");
        // This instance is rebooted, reimaged and used again for the RDP download in section 6.
        var instance = new RoleInstanceInputDetails { SubscriptionId = SubscriptionA, ServiceName = "contoso-web", DeploymentName = "contoso-web-prod", RoleInstanceName = "WebRole_IN_0" };
        await client.RebootRoleInstance(instance);
        await client.ReImageRoleInstance(instance);
        // SubscriptionB was imported without IsAllowManagement, so this shows how the API treats a
        // subscription that does not allow management.
        Console.WriteLine("Reboot where management is not allowed: {0}", await Try(() => client.RebootRoleInstance(new RoleInstanceInputDetails { SubscriptionId = SubscriptionB, ServiceName = "fabrikam-api", DeploymentName = "fabrikam-api-prod", RoleInstanceName = "ApiRole_IN_0" })));

        Console.WriteLine("== 6 RDP file");
        Console.WriteLine(await client.DownloadRDP(instance));

        Console.WriteLine("== 7 Audit log");
        foreach (var line in await client.GetAuditLogs())
            Console.WriteLine(line);

        Console.WriteLine("== 8 Hosted services");
        foreach (var h in await client.GetHostedServicesListAsync())
            Console.WriteLine("{0} {1} {2}/{3} instances healthy", h.Name, h.Status, h.TotalHealthyProdInstances + h.TotalHealthyStageInstances, h.TotalInstances);

        Console.WriteLine("== 9 Tenant subscriptions and default quota");
        // The tenant subscription and default quota routes are called with raw requests on the
        // client's httpClient. EnsureSuccessStatusCode throws HttpRequestException on a
        // non-success status, and no Try wraps these calls.
        var tenants = new Uri(address, "services/selbelix/subscriptions");
        var tenant = new Subscription { SubscriptionId = "tenant-1", SubscriptionName = "Tenant one", AdminId = "admin@tenant" };
        (await client.httpClient.PostAsJsonAsync(tenants, tenant)).EnsureSuccessStatusCode();
        tenant.SubscriptionName = "Tenant one (renamed)";
        (await client.httpClient.PutAsJsonAsync(tenants, tenant)).EnsureSuccessStatusCode();
        Console.WriteLine("Tenants: {0}", await client.httpClient.GetStringAsync(tenants));
        await client.CreateFileShareAsync("tenant-1", new FileShare { Name = "docs", FileServerName = "fs1", Size = 10 });
        Console.WriteLine("File shares of tenant-1: {0}", string.Join(", ", (await client.ListFileSharesAsync("tenant-1")).Select(f => f.Id + ":" + f.Name)));
        (await client.httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Delete, tenants) { Content = new ObjectContent<Subscription>(tenant, new System.Net.Http.Formatting.JsonMediaTypeFormatter()) })).EnsureSuccessStatusCode();
        Console.WriteLine("Tenants after delete: {0}", await client.httpClient.GetStringAsync(tenants));
        Console.WriteLine("Default quota: {0}", await client.httpClient.GetStringAsync(new Uri(address, "services/selbelix/defaultquota")));

        Console.WriteLine("== 10 Settings, products, file servers, file shares");
        await client.UpdateAdminSettingsAsync(new AdminSettings { EndpointAddress = address.ToString(), Username = user, Password = password });
        // Each GetAdminSettingsAsync call is a separate request, and both read back the settings
        // the server keeps in one static field.
        Console.WriteLine("Settings: {0} {1}", (await client.GetAdminSettingsAsync()).EndpointAddress, (await client.GetAdminSettingsAsync()).Username);
        // The server answers a second add of id 1 with 409 Conflict while its in-memory list
        // lasts, so a rerun against the same server process fails here.
        await client.AddProductAsync(new Product { ProductId = 1, ProductName = "Basic", ProductPrice = 9.5, ExpiryDate = new DateTime(2027, 12, 31), NumberOfUnits = 10 });
        await client.UpdateProductAsync(new Product { ProductId = 1, ProductName = "Basic plus", ProductPrice = 12, ExpiryDate = new DateTime(2027, 12, 31), NumberOfUnits = 20 });
        foreach (var p in await client.GetProductListAsync())
            Console.WriteLine("Product {0} {1} {2} x{3}", p.ProductId, p.ProductName, p.ProductPrice, p.NumberOfUnits);
        // On the server, the PUT removes any file server with id 1 before adding, so the list
        // shows one entry carrying the new name.
        await client.AddFileServerAsync(new FileServer { FileServerId = 1, FileServerName = "fs1" });
        await client.UpdateFileServerAsync(new FileServer { FileServerId = 1, FileServerName = "fs1.contoso.local" });
        Console.WriteLine("File servers: {0}", string.Join(", ", (await client.GetFileServerListAsync()).Select(f => f.FileServerId + ":" + f.FileServerName)));
        // On a fresh server tenant-2 has no shares, so the create gets Id 1, which is the id the
        // update below looks up; any other id would get 404.
        await client.CreateFileShareAsync("tenant-2", new FileShare { Name = "media", FileServerName = "fs1.contoso.local", Size = 50 });
        await client.UpdateFileShareAsync("tenant-2", new FileShare { Id = 1, Name = "media", FileServerName = "fs1.contoso.local", Size = 80 });
        foreach (var f in await client.ListFileSharesAsync("tenant-2"))
            Console.WriteLine("File share {0} {1} on {2}, {3} GB", f.Id, f.Name, f.FileServerName, f.Size);

        Console.WriteLine("== Delete a subscription");
        await client.DeleteAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = SubscriptionB });
        await PrintDashboard(client);
    }

    // The API refreshes in the background after each change: read until two reads agree.
    static async Task PrintDashboard(SelbeLixClient client)
    {
        // Reads at most 30 times, one second apart. If read 3 equals read 2, it stops after three
        // reads; if no two successive reads agree, it prints the thirtieth.
        string last = null;
        for (int i = 0; i < 30; i++)
        {
            var d = await client.GetAzureDashboardAsync();
            // Only these six numbers are compared, so list contents that change while their counts
            // stay equal still count as agreement.
            string now = string.Format("cores {0}, hosted services {1}, SQL databases {2}, storage accounts {3}, virtual machines {4}, role instances {5}",
                d.TotalCores, d.TotalHostedServices, d.TotalSqlDatabases, d.TotalStorageAccounts, d.TotalVirtualMachines, d.RoleInstances.Count);
            if (now == last)
                break;
            last = now;
            Thread.Sleep(1000);
        }
        Console.WriteLine("Dashboard: " + last);
    }

    /// <summary>
    /// Only HttpRequestException becomes "refused" with its message; any other exception propagates
    /// and ends the run.
    /// </summary>
    static async Task<string> Try(Func<Task> call)
    {
        try
        {
            await call();
            return "accepted";
        }
        catch (HttpRequestException ex)
        {
            return "refused (" + ex.Message + ")";
        }
    }
}
