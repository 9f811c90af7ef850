/*
 * Gives each outgoing REST call its own WCF operation context, stamped with the x-ms-version
 * header and an XML content type. On disposal it copies the response's status code and
 * x-ms-request-id header onto the restored outer context.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace PlatformManagement.AzureManagement.DatabaseManagement
{
    public class ClientOperationContextScope : IDisposable
    {
        OperationContextScope scope = null;

        public ClientOperationContextScope(IContextChannel channel, string version, bool isForce = false)
        {
            // A new scope is opened only when forced or when there is no current outgoing request.
            // Otherwise the existing context is reused and left unstamped.
            if (isForce || WebOperationContext.Current == null || WebOperationContext.Current.OutgoingRequest == null)
            {
                // Open a scope within the particular secure environment to the WCF endpoint
                this.scope = new OperationContextScope(channel);

                if (WebOperationContext.Current != null)
                {
                    WebOperationContext.Current.OutgoingRequest.Headers.Add("x-ms-version", version);
                    WebOperationContext.Current.OutgoingRequest.ContentType = "application/xml";
                }
            }
        }

        public void Dispose()
        {
            // save info
            System.Net.HttpStatusCode statusCode = System.Net.HttpStatusCode.InternalServerError;
            string requestId = null;
            if (WebOperationContext.Current != null)
            {
                try
                {
                    // These values are read before the scope is disposed, since disposal reverts
                    // to the previous context and loses the response.
                    statusCode = WebOperationContext.Current.IncomingResponse.StatusCode;
                    requestId = WebOperationContext.Current.IncomingResponse.Headers["x-ms-request-id"];
                }
                catch (System.InvalidOperationException )
                {
                    // incomingResponse wasn't set because an exception was thrown during the invoke						
                }
            }
            //Dispose the scope at the end of the block to revert back to 
            //the original (non-existent) incoming properties.
            if (scope != null)
            {
                scope.Dispose();
                // restore
                if (WebOperationContext.Current != null)
                {
                    // After restoring, the captured values are written to the outer context's
                    // outgoing response and traced. When no scope was opened, nothing is copied.
                    WebOperationContext.Current.OutgoingResponse.StatusCode = statusCode;
                    if (!string.IsNullOrEmpty(requestId))
                    {
                        WebOperationContext.Current.OutgoingResponse.Headers.Add("x-ms-request-id", requestId); 
                    }
                    Trace.WriteLine(string.Format("Code={0} x-ms-request-id={1}", WebOperationContext.Current.OutgoingResponse.StatusCode, requestId), "WebOperationContextScope");
                }
            }                
        }
    }
}
