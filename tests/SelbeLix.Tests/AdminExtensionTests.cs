using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using SelbeLix.ApiClient.DataContracts;
using SelbeLix.Common;
using Xunit;

namespace SelbeLix.Tests
{
    /// <summary>
    /// Posts to the admin portal stand-in's routes as the portal's pages do.
    /// </summary>
    [Collection("api")]
    public class AdminExtensionTests
    {
        /// <summary>
        /// The trailing slash matters: relative action names such as "AdminSettings" resolve under
        /// SelbeLixAdmin/ only when the base address ends in a slash.
        /// </summary>
        private const string Portal = "https://127.0.0.1:31004/SelbeLixAdmin/";
        /// <summary>
        /// The same id as A in ApiTests; the dashboard test expects contoso-web and its instances
        /// under it.
        /// </summary>
        private const string A = "11111111-1111-1111-1111-111111111111";
        private readonly ApiFixture fixture;
        private readonly HttpClient http;

        /// <summary>
        /// xUnit injects the single collection-wide fixture, so every test here talks to the same
        /// API and portal processes.
        /// </summary>
        public AdminExtensionTests(ApiFixture fixture)
        {
            this.fixture = fixture;
            // The portal stand-in's certificate is self-signed.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            http = new HttpClient(handler) { BaseAddress = new Uri(Portal), Timeout = TimeSpan.FromMinutes(2) };
        }

        /// <summary>
        /// A null body is sent as an empty string with a JSON content type, not as the text "null".
        /// A non-success status does not throw; callers check the status themselves or go through
        /// Data.
        /// </summary>
        private HttpResponseMessage Post(string action, object body = null)
        {
            return http.PostAsync(action, new StringContent(body == null ? "" : Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
        }

        /// <summary>
        /// Fails the test unless the reply is 200. It then parses the whole body as a JSON object
        /// and returns its "data" member, so a body that is not an object throws in JObject.Parse.
        /// </summary>
        private JToken Data(string action, object body = null)
        {
            var response = Post(action, body);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result)["data"];
        }

        private void Register()
        {
            // The route answers with a JSON string, so the expected text keeps its surrounding
            // quotes.
            Assert.Equal("\"Success\"", Post("ApplyDefaultAdminSettings").Content.ReadAsStringAsync().Result);
        }

        private static JToken AdminApi(string path)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:31005/" + path);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "test");
            return JObject.Parse(new HttpClient().SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SettingsAreRegisteredVerifiedAndSaved()
        {
            fixture.RestartAdminApi();
            Assert.Equal(JTokenType.Null, Data("AdminSettings")["EndpointAddress"].Type);

            Register();
            // Registering fills in a default endpoint made from the machine name and the API's
            // port 31001.
            Assert.Equal("http://" + Environment.MachineName + ":31001/", (string)Data("AdminSettings")["EndpointAddress"]);
            string instanceId = (string)AdminApi("resourceproviders/selbelix/" + Guid.Empty)["InstanceId"];
            Assert.NotEqual(Guid.Empty.ToString(), instanceId);

            var good = new { EndpointAddress = "http://127.0.0.1:31001/", Username = ApiFixture.User, Password = ApiFixture.Password };
            Assert.Equal(HttpStatusCode.OK, Post("UpdateAdminSettings", good).StatusCode);
            // A valid update must keep the InstanceId of the registration that already exists.
            Assert.Equal(instanceId, (string)AdminApi("resourceproviders/selbelix/" + Guid.Empty)["InstanceId"]);
            Assert.Equal("http://127.0.0.1:31001/", fixture.Client().GetAdminSettingsAsync().Result.EndpointAddress);

            // Both the wrong password and the changed path must be rejected with 500. The next two
            // asserts then show that neither the portal nor the API took the new address.
            var wrong = Post("UpdateAdminSettings", new { EndpointAddress = "http://127.0.0.1:31001/x", Username = ApiFixture.User, Password = "wrong" });
            Assert.Equal(HttpStatusCode.InternalServerError, wrong.StatusCode);
            Assert.Contains("Invalid endpoint or bad username/password", wrong.Content.ReadAsStringAsync().Result);
            Assert.Equal("http://127.0.0.1:31001/", (string)Data("AdminSettings")["EndpointAddress"]);
            Assert.Equal("http://127.0.0.1:31001/", fixture.Client().GetAdminSettingsAsync().Result.EndpointAddress);

            // Only the message is checked here, for a mention of the missing Password field; the
            // status code is not.
            var empty = Post("UpdateAdminSettings", new { EndpointAddress = "http://127.0.0.1:31001/", Username = ApiFixture.User, Password = "" });
            Assert.Contains("Password", empty.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SubscriptionsPageAddsUpdatesImportsAndDeletes()
        {
            Register();
            // Deletes every subscription the shared store holds, because other tests in the
            // collection add their own.
            foreach (var s in fixture.Client().GetAzureSubscriptionsAsync().Result)
                fixture.Client().DeleteAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = s.SubscriptionId }).Wait();
            // Data fails the test unless each call answers 200, so a failed add or update stops
            // the test here.
            Data("AddAzureSubscription", new { SubscriptionId = A, FriendlyName = "Contoso", CertBase64 = fixture.CertificateBase64, IsAllowManagement = true });
            Data("UpdateAzureSubscription", new { SubscriptionId = A, FriendlyName = "Contoso prod", IsAllowManagement = true });

            // A publishsettings file with two profiles, each holding one subscription, so the
            // import adds two entries.
            string settings = "<PublishData><PublishProfile><Subscription Id=\"b1\" Name=\"One\" ManagementCertificate=\"" + fixture.CertificateBase64 + "\"/></PublishProfile>"
                + "<PublishProfile><Subscription Id=\"b2\" Name=\"Two\" ManagementCertificate=\"" + fixture.CertificateBase64 + "\"/></PublishProfile></PublishData>";
            Assert.Equal(HttpStatusCode.OK, Upload(settings).StatusCode);
            // An empty upload is refused with 500 and adds nothing; the list below still counts
            // three names.
            Assert.Equal(HttpStatusCode.InternalServerError, Upload("").StatusCode);
            Assert.Equal(new[] { "Contoso prod", "One", "Two" }, Data("AzureSubscriptions").Select(s => (string)s["FriendlyName"]).OrderBy(n => n).ToArray());

            // After deleting b2, the entries renamed "Contoso prod" and "One" remain, hence a
            // count of 2.
            Data("DeleteAzureSubscription", new { SubscriptionId = "b2" });
            Assert.Equal(2, Data("AzureSubscriptions").Count());
        }

        private HttpResponseMessage Upload(string content)
        {
            // The portal reads the upload from a form field named "file".
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", "subscriptions.publishsettings");
            return http.PostAsync("AzureSubscriptionsImport", form).Result;
        }

        [Fact]
        public void DashboardPagesRdpAndRoleInstanceActions()
        {
            Register();
            // A fresh id on every run means this add can never collide with an existing
            // subscription, which the API would refuse.
            fixture.Client().AddAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = "d" + Guid.NewGuid().ToString("N"), FriendlyName = "x", CertBase64 = fixture.CertificateBase64 }).Wait();
            // A is added only when it is missing, since adding an id that is already present is
            // refused.
            if (!fixture.Client().GetAzureSubscriptionsAsync().Result.Any(s => s.SubscriptionId == A))
                fixture.Client().AddAzureSubscriptionsAsync(new AzureSubscription { SubscriptionId = A, FriendlyName = "Contoso", CertBase64 = fixture.CertificateBase64, IsAllowManagement = true }).Wait();

            // The API refreshes in the background after each change.
            for (int i = 0; i < 30 && (int)Data("Dashboard")["TotalHostedServices"] < 2; i++)
                System.Threading.Thread.Sleep(700);
            // The wait above gives up after 30 reads about 0.7 s apart, roughly 21 s in all. This
            // assert then reports the failure.
            Assert.True((int)Data("Dashboard")["TotalHostedServices"] >= 2);
            Assert.Equal(5, Data("DashboardSummary").Count());
            Assert.Contains(Data("DashboardHostedServices"), h => (string)h["Name"] == "contoso-web");
            Assert.Contains(Data("DashboardRoleInstances"), r => (string)r["Name"] == "WebRole_IN_0");
            Assert.Contains(Data("DashboardSqlDatabases"), d => (string)d["Name"] == "orders");
            Assert.Contains(Data("DashboardStorages"), s => (string)s["Name"] == "contosostore");
            Assert.Empty(Data("DashboardWebsites"));
            Assert.Contains(Data("HostedServices"), h => (string)h["Name"] == "contoso-worker");

            // The RDP file is fetched with a GET whose query string names the instance. Its
            // download name is the role instance name plus ".rdp".
            var rdp = http.GetAsync("DashboardDownloadRDP?subscriptionId=" + A + "&serviceName=contoso-web&deploymentName=contoso-web-prod&roleInstanceName=WebRole_IN_0").Result;
            Assert.Equal("WebRole_IN_0.rdp", rdp.Content.Headers.ContentDisposition.FileName);
            Assert.StartsWith("full address:s:contoso-web.cloudapp.net", rdp.Content.ReadAsStringAsync().Result);

            var instance = new { SubscriptionId = A, ServiceName = "contoso-web", DeploymentName = "contoso-web-prod", RoleInstanceName = "WebRole_IN_0" };
            Assert.Equal(HttpStatusCode.OK, Post("RebootRoleInstance", instance).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Post("ReImageRoleInstance", instance).StatusCode);
            // Audit lines are CSV with quoted fields; the last field here is
            // "subscription:service:instance".
            Assert.Contains(Data("DashboardAuditLogs"), l => ((string)l).Contains("\"ReImageRoleInstance\",\"Success\",\"" + A + ":contoso-web:WebRole_IN_0\""));
        }

        [Fact]
        public void FileServersAndProductsListWhatTheApiHoldsAndFallBackWhenItIsDown()
        {
            Register();
            // Ids 77 and 78 are only looked up by name below, so their exact values don't matter
            // to the assertions.
            fixture.Client().AddFileServerAsync(new FileServer { FileServerId = 77, FileServerName = "fs77" }).Wait();
            fixture.Client().AddProductAsync(new Product { ProductId = 78, ProductName = "Silver", ExpiryDate = new DateTime(2030, 1, 1) }).Wait();
            Assert.Contains(Data("FileServers"), f => (string)f["FileServerName"] == "fs77");
            Assert.Contains(Data("Products"), p => (string)p["ProductName"] == "Silver");

            // With the API down, the portal must still answer 200 (Data asserts it), with empty
            // lists and zero totals.
            fixture.StopApi();
            try
            {
                Assert.Empty(Data("AzureSubscriptions"));
                Assert.Empty(Data("DashboardSummary"));
                Assert.Equal(0, (int)Data("Dashboard")["TotalCores"]);
                Assert.Empty(Data("Products"));
                Assert.Empty(Data("FileServers"));
            }
            finally
            {
                // Restarting in finally keeps the API up for the remaining tests in the
                // collection, even when an assert above fails.
                fixture.StartApi();
            }
        }

        [Fact]
        public void PublishDataReadsEveryProfileAndRefusesBadXml()
        {
            // Two profiles: the first holds two subscriptions, only one of which has a
            // certificate, and the second holds one.
            var data = PublishData.Load(new MemoryStream(Encoding.UTF8.GetBytes(
                "<PublishData><PublishProfile><Subscription Id=\"1\" Name=\"a\" ManagementCertificate=\"MIIC\"/><Subscription Id=\"2\" Name=\"b\"/></PublishProfile><PublishProfile><Subscription Id=\"3\" Name=\"c\"/></PublishProfile></PublishData>")));
            Assert.Equal(new[] { 2, 1 }, data.Items.Select(p => p.Subscription.Count).ToArray());
            Assert.Equal("MIIC", data.Items[0].Subscription[0].ManagementCertificate);
            Assert.Equal("c", data.Items[1].Subscription[0].Name);
            // A document cut off mid-element and a document with the wrong root element must both
            // throw.
            Assert.ThrowsAny<Exception>(() => PublishData.Load(new MemoryStream(Encoding.UTF8.GetBytes("<PublishData><PublishProfile>"))));
            Assert.ThrowsAny<Exception>(() => PublishData.Load(new MemoryStream(Encoding.UTF8.GetBytes("<Other/>"))));
        }
    }
}
