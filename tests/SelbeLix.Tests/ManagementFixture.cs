/*
 * Test fixture that creates a temporary working directory and copies the example model into it. It
 * generates a self-signed certificate with openssl, exports it as a passwordless PFX, and starts a
 * Python management service on the copied model. It then waits until the service's port accepts
 * TCP connections. Tests use the certificate, both as an object and as base64 text, and reread the
 * model file to see what the service persisted. The static FindRoot, FreePort and WaitFor helpers
 * are also used by other fixtures and tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelbeLix.Tests
{
    /// <summary>
    /// Starts the management stand-in on a copy of examples/model.json, at the address App.config
    /// names.
    /// </summary>
    public class ManagementFixture : IDisposable
    {
        /// <summary>
        /// Subscription key used both in management calls and when indexing the model's
        /// "subscriptions" object.
        /// </summary>
        public const string SubscriptionId = "11111111-1111-1111-1111-111111111111";
        /// <summary>
        /// Stays null if an override of StartServices does not call the base version, which is why
        /// Dispose checks it.
        /// </summary>
        private Process process;

        public ManagementFixture()
        {
            Root = FindRoot();
            // A fresh GUID per fixture gives each run its own directory and model file.
            Work = Path.Combine(Path.GetTempPath(), "selbelix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Work);
            ModelPath = Path.Combine(Work, "model.json");
            // The service writes to this copy, so the example file under Root is never modified.
            File.Copy(Path.Combine(Root, "examples", "model.json"), ModelPath);
            // Start runs with Work as its working directory, so k.pem and c.pem land there. Run
            // fails the fixture here if openssl exits non-zero.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=selbelix -days 2");
            // The empty export password matches the "" passed to X509Certificate2 below.
            Run("openssl", "pkcs12 -export -legacy -passout pass: -inkey k.pem -in c.pem -out cert.pfx");
            Certificate = new X509Certificate2(Path.Combine(Work, "cert.pfx"), "");
            CertificateBase64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Work, "cert.pfx")));
            // Called last because the service is started on ModelPath, which must already exist.
            StartServices();
        }

        /// <summary>
        /// Virtual and called from the base constructor, so an override runs before the derived
        /// constructor body. Any override must set Address before waiting on it.
        /// </summary>
        protected virtual void StartServices()
        {
            Address = "http://127.0.0.1:31102/";
            // The port argument is parsed from Address, giving 31102.
            process = Start("python3", Path.Combine(Root, "stubs", "AzureManagement", "azure_management.py") + " " + ModelPath + " " + new Uri(Address).Port);
            // Returns once a connect succeeds, or throws TimeoutException after about 20 seconds.
            WaitFor(Address);
        }

        public string Root { get; private set; }
        public string Work { get; private set; }
        public string ModelPath { get; private set; }
        public string Address { get; protected set; }
        public X509Certificate2 Certificate { get; private set; }
        public string CertificateBase64 { get; private set; }

        /// <summary>
        /// Rereads the file on every call, so the result reflects whatever the service has written
        /// since the last read.
        /// </summary>
        public JObject Model()
        {
            return JObject.Parse(File.ReadAllText(ModelPath));
        }

        /// <summary>
        /// Walks up from the test binary directory until one holds SelbeLix.sln. TrimEnd strips a
        /// trailing separator so that GetDirectoryName yields the parent rather than the same path.
        /// </summary>
        public static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "SelbeLix.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        /// <summary>
        /// Port 0 lets the OS choose an unused loopback port. The port is read back and the
        /// listener released, giving a port with no listener at that moment.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Both output streams are redirected and drained by empty handlers, so the child cannot
        /// block on a full pipe buffer.
        /// </summary>
        public Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = Work, RedirectStandardOutput = true, RedirectStandardError = true };
            var started = Process.Start(info);
            started.OutputDataReceived += (s, e) => { };
            started.ErrorDataReceived += (s, e) => { };
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            return started;
        }

        /// <summary>
        /// Disposing the process after the exit-code check releases its handle.
        /// </summary>
        protected void Run(string file, string arguments)
        {
            using (var p = Start(file, arguments))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>
        /// Makes up to 100 attempts with 200 ms sleeps between them. Only the port of the URL is
        /// used; connections always go to 127.0.0.1. Only SocketException counts as "not ready
        /// yet".
        /// </summary>
        public static void WaitFor(string address)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect("127.0.0.1", new Uri(address).Port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException(address);
        }

        public virtual void Dispose()
        {
            if (process != null && !process.HasExited)
                process.Kill();
        }
    }

    /// <summary>
    /// Classes marked [Collection("management")] share one fixture instance, so the service starts
    /// once and its model changes carry across those tests.
    /// </summary>
    [CollectionDefinition("management")]
    public class ManagementCollection : ICollectionFixture<ManagementFixture>
    {
    }
}
