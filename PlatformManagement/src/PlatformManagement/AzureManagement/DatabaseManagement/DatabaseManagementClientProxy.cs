/*
 * Wraps a WCF REST channel for the SQL server management interface so that every call runs inside
 * a fresh ClientOperationContextScope and 400 responses surface as DatabaseApiException. The
 * constructors resolve a client certificate from a PFX file or from the certificate stores by
 * thumbprint. They then build a WebChannelFactory from a named configuration endpoint and open the
 * channel at once. Each forwarding method follows the same pattern: open a scope, call the
 * channel, and on failure try TranslateException before rethrowing the original.
 */
using System;
using System.Linq;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Net.Security;
using System.ServiceModel.Configuration;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.Serialization.Json;

namespace PlatformManagement.AzureManagement.DatabaseManagement
{
    /// <summary>
    /// DatabaseManagementClientProxy exposes all the operation templates defined inside ISqlServerManagement WCF interface. 
    /// </summary>
    public class DatabaseManagementClientProxy : ISqlServerManagement
    {
        // Object that implements WCF interface in a manner complimenting the way message headers are stamped and headers are being processed.
        private ISqlServerManagement proxy = null;
        /// <summary>
        /// Passed to every ClientOperationContextScope so that calls open a new context even when
        /// one is already current.
        /// </summary>
        private bool isForceNewOperationsScope = false;

        /// <summary>
        /// The certificate is resolved first. If none is found, null is passed on and the channel
        /// is created without a client certificate.
        /// </summary>
        public DatabaseManagementClientProxy(string certThumbprint, string pfxPath, string pfxPassword)
            : this(GetCertificate(certThumbprint, pfxPath, pfxPassword))
        {
        }

        /// <summary>
        /// Creates a DatabaseManagementClient with the given certificate and base url on Windows Azure.
        /// </summary>
        public DatabaseManagementClientProxy(X509Certificate2 cert, bool isForce = false, string endpointConfigurationName = "SQLEndPoint", Uri remoteAddress = null) 
        {
            isForceNewOperationsScope = isForce;

            // endpointConfigurationName has to name an endpoint in the application configuration;
            // without a remoteAddress, the endpoint's own address is used.
            WebChannelFactory<ISqlServerManagement> factory = remoteAddress == null
                ? new WebChannelFactory<ISqlServerManagement>(endpointConfigurationName)
                : new WebChannelFactory<ISqlServerManagement>(endpointConfigurationName, remoteAddress);

            if (cert != null)
            {
                factory.Credentials.ClientCertificate.Certificate = cert;
            }

            // The channel is opened here, once, and shared by every call made through this proxy.
            proxy = factory.CreateChannel();
            (proxy as IClientChannel).Open();
        }

        /// <summary>
        /// Returns the first certificate with the given thumbprint, or null when none is present.
        /// Expired or untrusted certificates are included, since validOnly is false.
        /// </summary>
        static X509Certificate2 FindCert(string hash, StoreName name, StoreLocation location)
        {
            X509Store store = new X509Store(name, location);
            store.Open(OpenFlags.OpenExistingOnly);
            var certificates = store.Certificates.Find(X509FindType.FindByThumbprint, hash, false);
            store.Close();

            if (certificates.Count > 0)
                return certificates[0];

            return null;
        }

        static X509Certificate2 GetCertificate(string certificateHash, string pfxPath, string pfxPassword)
        {
            var cert = default(X509Certificate2);

            // A PFX file is tried first, and only when both path and password are given. Any
            // failure to load it is swallowed, and lookup falls back to the thumbprint.
            if (pfxPath != null && pfxPassword != null)
            {
                try
                {
                    cert = new X509Certificate2(pfxPath, pfxPassword);
                    return cert;
                }
                catch
                {
                }
            }

            // Stores are searched in the order My then Root, current user before local machine,
            // stopping at the first hit. Null is returned if all four miss.
            cert = FindCert(certificateHash, StoreName.My, StoreLocation.CurrentUser);
            if (cert == null)
            {
                cert = FindCert(certificateHash, StoreName.My, StoreLocation.LocalMachine);
            }
            if (cert == null)
            {
                cert = FindCert(certificateHash, StoreName.Root, StoreLocation.CurrentUser);
            }
            if (cert == null)
            {
                cert = FindCert(certificateHash, StoreName.Root, StoreLocation.LocalMachine);
            }

            return cert;
        }

        
        /// <summary>
        /// Every forwarding method here uses the default version header "1.0".
        /// </summary>
        public IDisposable CreateClientOperationContextScope(string versionHeader= "1.0")
        {
            return new ClientOperationContextScope((IContextChannel)proxy, versionHeader, isForceNewOperationsScope);
        }

        /// <summary>
        /// Only a 400 WebException, thrown or inner, is translated, with its body read as Error.
        /// Otherwise null is returned so the caller rethrows the original.
        /// </summary>
        public static Exception TranslateException( Exception ex)
        {
            // Mono throws the WebException itself, its message reading "Status code 400(BadRequest)".
            var inner = ex as WebException ?? ex.InnerException as WebException;
            // Either the exception itself or its direct inner exception must be a WebException;
            // deeper nesting is not examined.
            if (inner != null)
            {
                // Status 400 is recognised only from the message text, matching both the "(400)"
                // and " 400(" forms. Any other status yields null.
                if (inner.Message.Contains("(400)") || inner.Message.Contains(" 400("))
                {
                    // The response body is deserialized as an Error contract. If the body is not
                    // one, the serializer's exception escapes in place of the original.
                    using (Stream stream = inner.Response.GetResponseStream())
                    {
                        DataContractSerializer s = new DataContractSerializer(typeof(Error));
                        var error = (Error)s.ReadObject(stream);
                        return new  DatabaseApiException(error);
                        
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This variant translates only an inner WebException with "(400)" in its message, and
        /// reads the body as Error2013.
        /// </summary>
        public static Exception TranslateException2013(Exception ex)
        {
            if (ex.InnerException is WebException)
            {
                var inner = (WebException)ex.InnerException;
                if (inner.Message.Contains("(400)"))
                {
                    using (Stream stream = inner.Response.GetResponseStream())
                    {
                        DataContractSerializer s = new DataContractSerializer(typeof(Error2013));
                        var error = (Error2013)s.ReadObject(stream);
                        return new DatabaseApiException(error);

                    }
                }
            }
            return null;
        }

        public ServerName CreateServer(string subscriptionId, Server input)
        {
            try
            {
                // The scope is disposed before any exception reaches the catch, so the response
                // status is captured while unwinding.
                using (CreateClientOperationContextScope())
                {
                    return proxy.CreateServer(subscriptionId, input);
                }
            }
            catch (Exception ex)
            {
                // A translated exception replaces the original; otherwise throw rethrows the
                // original with its stack trace intact.
                var newEx = TranslateException(ex);
                if (newEx != null)
                    throw newEx;
                throw;
            }
        }

        public ServerList GetServers(string subscriptionId)
        {
            try
            {
                using (CreateClientOperationContextScope())
                {
                    return proxy.GetServers(subscriptionId);
                }
            }
            catch (Exception ex)
            {
                var newEx = TranslateException(ex);
                if (newEx != null)
                    throw newEx;
                throw;
            }
        }

        public void DropServer(string subscriptionId, string serverName)
        {
            try
            {
                using (CreateClientOperationContextScope())
                {
                    // Uses the same scope-and-translate pattern as CreateServer. Nothing is
                    // returned, so only failures are visible to the caller.
                    proxy.DropServer(subscriptionId, serverName);
                }
            }
            catch (Exception ex)
            {
                var newEx = TranslateException(ex);
                if (newEx != null)
                    throw newEx;
                throw;
            }
        }

        public void SetServerAdministratorPassword(string subscriptionId, string serverName, AdministratorLoginPassword input)
        {
            try
            {
                using (CreateClientOperationContextScope())
                {
                    // The password object is serialized through its own IXmlSerializable writer as
                    // bare element text.
                    proxy.SetServerAdministratorPassword(subscriptionId, serverName, input);
                }
            }
            catch (Exception ex)
            {
                var newEx = TranslateException(ex);
                if (newEx != null)
                    throw newEx;
                throw;
            }
        }

        public void SetServerFirewallRule(string subscriptionId, string serverName, string ruleName, FirewallRule input)
        {
            try
            {
                using (CreateClientOperationContextScope())
                {
                    // The rule name travels as its own argument alongside the rule body.
                    proxy.SetServerFirewallRule(subscriptionId, serverName, ruleName, input);
                }
            }
            catch (Exception ex)
            {
                var newEx = TranslateException(ex);
                if (newEx != null)
                    throw newEx;
                throw;
            }
        }

        public FirewallRuleList GetServerFirewallRules(string subscriptionId, string serverName)
        {
            try
            {
                using (CreateClientOperationContextScope())
                {
                    // Returns whatever list the service sends; errors follow the same 400
                    // translation.
                    return proxy.GetServerFirewallRules(subscriptionId, serverName);
                }
            }
            catch (Exception ex)
            {
                var newEx = TranslateException(ex);
                if (newEx != null)
                    throw newEx;
                throw;
            }
        }

        public void DeleteServerFirewallRule(string subscriptionId, string serverName, string ruleName)
        {
            try
            {
                using (CreateClientOperationContextScope())
                {
                    proxy.DeleteServerFirewallRule(subscriptionId, serverName, ruleName);
                }
            }
            catch (Exception ex)
            {
                var newEx = TranslateException(ex);
                if (newEx != null)
                    throw newEx;
                throw;
            }
        }
    }
}
