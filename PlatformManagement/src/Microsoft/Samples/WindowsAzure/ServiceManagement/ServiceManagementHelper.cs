/*
 * Builds and opens an IServiceManagement channel from a named endpoint configuration, with a
 * client certificate and two endpoint behaviors. The static helpers forward core counts and error
 * parsing to AzureManagementHelper. StreamReplyBehavior runs when the factory applies its
 * behaviors and wraps the reply formatter of each Stream-returning operation, so those calls hand
 * back the raw body.
 */
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using SelbeLix.Api;

namespace Microsoft.Samples.WindowsAzure.ServiceManagement
{
    public static class ServiceManagementHelper
    {
        /// <summary>
        /// Opens a channel to the address of the named webHttpBinding endpoint in the
        /// configuration, presenting the certificate as the client certificate.
        /// </summary>
        public static IServiceManagement CreateServiceManagementChannel(string endpointConfigurationName, X509Certificate2 cert)
        {
            // The name must match an endpoint in the application's configuration; that endpoint
            // gives the address and binding.
            var factory = new WebChannelFactory<IServiceManagement>(endpointConfigurationName);
            // WebHttpBehavior maps the UriTemplates and sets each operation's formatter.
            factory.Endpoint.Behaviors.Add(new WebHttpBehavior());
            // Behaviors are applied in the order added, so this one runs after WebHttpBehavior and
            // wraps the formatter it set; added first, its wrapper would be replaced.
            factory.Endpoint.Behaviors.Add(new StreamReplyBehavior());
            // Must be set before CreateChannel, which opens the factory and freezes its
            // credentials.
            factory.Credentials.ClientCertificate.Certificate = cert;
            // The channel is opened explicitly before it is returned.
            var channel = factory.CreateChannel();
            ((IClientChannel)channel).Open();
            return channel;
        }

        public static int GetCoreCount(string instanceSize)
        {
            // Maps an instance size string to a core count through AzureManagementHelper.
            return AzureManagementHelper.GetCores(instanceSize);
        }

        /// <summary>
        /// Returns whether error details could be read from the exception; the status code and
        /// operation id that AzureManagementHelper also yields are dropped here.
        /// </summary>
        public static bool TryGetExceptionDetails(CommunicationException exception, out ServiceManagementError errorDetails)
        {
            HttpStatusCode httpStatusCode;
            string operationId;
            return new AzureManagementHelper().TryGetExceptionDetails(exception, out errorDetails, out httpStatusCode, out operationId);
        }
    }

    /// <summary>
    /// Mono's web client cannot read a non-XML reply into a Stream (NotImplementedException: Raw),
    /// so calls returning a Stream read the reply's raw body themselves.
    /// </summary>
    internal class StreamReplyBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Runs on the client side only and changes only operations whose synchronous method
        /// returns Stream.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            foreach (ClientOperation operation in clientRuntime.Operations)
            {
                // Matches the runtime operation to its contract description by name to read its
                // return type.
                var description = endpoint.Contract.Operations.Find(operation.Name);
                // Operations with no synchronous method are skipped, since their return type is
                // not read here.
                if (description.SyncMethod != null && description.SyncMethod.ReturnType == typeof(Stream))
                {
                    // Keeps the existing formatter as the inner one, so requests are still built
                    // by it.
                    operation.Formatter = new StreamReplyFormatter(operation.Formatter);
                }
            }
        }

        /// <summary>
        /// No binding parameters, dispatch changes or validation are needed for a client-only
        /// behavior.
        /// </summary>
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>
        /// Leaves requests to the wrapped formatter and reads replies as a Stream itself.
        /// </summary>
        private class StreamReplyFormatter : IClientMessageFormatter
        {
            private readonly IClientMessageFormatter inner;

            public StreamReplyFormatter(IClientMessageFormatter inner)
            {
                this.inner = inner;
            }

            public Message SerializeRequest(MessageVersion messageVersion, object[] parameters)
            {
                // The request is built by the wrapped formatter, with its UriTemplate and body
                // unchanged.
                return inner.SerializeRequest(messageVersion, parameters);
            }

            /// <summary>
            /// Mono's raw reply holds the body in its Stream property; .NET's writes it as base64 in
            /// a Binary element.
            /// </summary>
            public object DeserializeReply(Message message, object[] parameters)
            {
                // Looks for a property named Stream on the runtime message type, public or not; it
                // is found only when that type has one.
                var rawStream = message.GetType().GetProperty("Stream", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (rawStream != null)
                {
                    // Returns the body stream as it is, without reading it.
                    return rawStream.GetValue(message);
                }
                // Otherwise the body is one element of base64 text, decoded whole into memory; a
                // body that is not such an element makes the read throw.
                using (var reader = message.GetReaderAtBodyContents())
                {
                    return new MemoryStream(reader.ReadElementContentAsBase64());
                }
            }
        }
    }
}
