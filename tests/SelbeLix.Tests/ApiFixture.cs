using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using SelbeLix.ApiClient;
using Xunit;

namespace SelbeLix.Tests
{
    /// <summary>
    /// Serves the API the README's way (SelbeLix/start-api.sh) on a copy of the model, with an
    /// empty data store, and the admin portal stand-in with the extension (start-portal.sh).
    /// </summary>
    public class ApiFixture : ManagementFixture
    {
        public const string User = "selbelixadminuser";
        public const string Password = "<default-admin-password>";
        /// <summary>
        /// The API's port 31001 is also the port in the EndpointAddress values the admin portal
        /// tests expect.
        /// </summary>
        public static readonly Uri ApiAddress = new Uri("http://127.0.0.1:31001/");

        /// <summary>
        /// The file tests read raw to prove the store is not plain text, and overwrite to test
        /// recovery from a file that can't be read.
        /// </summary>
        public string DataStorePath
        {
            get { return Path.Combine(Root, "SelbeLix", "site", "bin", "app_data", "FileDataStore.xml"); }
        }

        protected override void StartServices()
        {
            Address = "http://127.0.0.1:31002/";
            // File.Delete ignores a file that is absent but throws if the app_data folder itself
            // is missing.
            foreach (var file in new[] { DataStorePath, Path.Combine(Path.GetDirectoryName(DataStorePath), "AuditLogs.csv") })
                File.Delete(file);
            StartApi();
            var portal = Start("env", "SELBELIX_PORTAL_RUN=" + PortalWork + " bash " + Path.Combine(Root, "stubs", "PortalHost", "start-portal.sh"));
            // Waiting for the script means it must launch the server in the background and then
            // exit. A non-zero exit fails the whole fixture.
            portal.WaitForExit();
            Assert.Equal(0, portal.ExitCode);
        }

        public string PortalWork
        {
            get { return Path.Combine(Work, "portal"); }
        }

        /// <summary>
        /// A fresh admin API stand-in: no provider is registered.
        /// </summary>
        public void RestartAdminApi()
        {
            Run("bash", "-c \"kill $(head -1 " + Path.Combine(PortalWork, "pids") + ")\"");
            Thread.Sleep(500);
            var adminApi = Start("python3", Path.Combine(Root, "stubs", "AdminApi", "admin_api.py") + " 31005");
            // The file is read before it is overwritten, because arguments are evaluated first.
            // The new process id takes the first line, and the other ids are kept so Dispose can
            // still kill them.
            File.WriteAllText(Path.Combine(PortalWork, "pids"), adminApi.Id + "\n" + string.Join("\n", File.ReadAllLines(Path.Combine(PortalWork, "pids")).Skip(1)));
            WaitFor("http://127.0.0.1:31005/");
        }

        public void StartApi()
        {
            var start = Start("env", "SELBELIX_RUN=" + Work + " bash " + Path.Combine(Root, "SelbeLix", "start-api.sh") + " " + ModelPath);
            start.WaitForExit();
            Assert.Equal(0, start.ExitCode);
        }

        public void StopApi()
        {
            // Kills every id listed in Work/pids and then waits one second; nothing checks that
            // the processes have exited.
            Run("bash", "-c \"kill $(cat " + Path.Combine(Work, "pids") + ")\"");
            Thread.Sleep(1000);
        }

        /// <summary>
        /// The default password gives a working client; ApiTests passes "wrong" to get one the API
        /// refuses.
        /// </summary>
        public SelbeLixClient Client(string password = Password)
        {
            return new SelbeLixClient(ApiAddress, new BasicAuthHandler(User, password));
        }

        /// <summary>
        /// Stops the API first, then every process listed for the portal.
        /// </summary>
        public override void Dispose()
        {
            StopApi();
            Run("bash", "-c \"kill $(cat " + Path.Combine(PortalWork, "pids") + ")\"");
        }

        private class BasicAuthHandler : MessageProcessingHandler
        {
            private readonly string credentials;

            public BasicAuthHandler(string user, string password) : base(new HttpClientHandler())
            {
                // The Base64 of "user:password" is computed once per handler, and every request
                // reuses it.
                credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password));
            }

            protected override HttpRequestMessage ProcessRequest(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Sets the header on every request, so the client never waits for a challenge from
                // the server.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                return request;
            }

            protected override HttpResponseMessage ProcessResponse(HttpResponseMessage response, CancellationToken cancellationToken)
            {
                return response;
            }
        }
    }

    /// <summary>
    /// Binds ApiFixture to the "api" collection, so all test classes in that collection share one
    /// fixture instance.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
