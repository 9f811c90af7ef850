/*
 * Wraps a WCF service-management channel that authenticates with a client certificate, and runs
 * calls through it with retries. GetInstance stores the certificate, and the Channel property
 * creates the channel when first read and replaces it whenever it is no longer open. Retry runs
 * each action inside an OperationContextScope on the current channel, retrying communication
 * failures with a growing delay. GetDeployment and TryGetRDPContent go through Retry.
 * TryGetExceptionDetails and WriteErrorDetails turn a CommunicationException into an error code,
 * message, HTTP status and request id, and WaitForAzureOperation polls an operation until it
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using System.Xml;
using Microsoft.Samples.WindowsAzure.ServiceManagement;

namespace SelbeLix.Api
{
    public class AzureManagementHelper
    {
        /// <summary>
        /// Cached channel, reused while its state is Opened.
        /// </summary>
        private IServiceManagement _channel;
       /// <summary>
       /// Kept so the Channel getter can build a new channel with the same credentials each time it
       /// replaces one.
       /// </summary>
       private X509Certificate2 certificate;

        public IServiceManagement Channel
        {
            get
            {
                // A faulted or closed channel is aborted and replaced with a new one on the next
                // access. This is why Retry reads Channel on each attempt and does not cache it.
                if (_channel == null || ((IClientChannel)_channel).State != CommunicationState.Opened)
                {
                    if (_channel != null)
                    {
                        ((IClientChannel)_channel).Abort();
                    }
                    _channel = ServiceManagementHelper.CreateServiceManagementChannel("WindowsAzureEndPoint", certificate);
                }
                return _channel;
            }
        }

        public static AzureManagementHelper GetInstance(X509Certificate2 cert)
        {
            return new AzureManagementHelper
            {
                certificate = cert
            };
        }

        /// <summary>
        /// Loads the certificate from a file protected by a password. A bad path or password throws
        /// here, before any channel exists.
        /// </summary>
        public static AzureManagementHelper GetInstance(string certFilePath, string password)
        {
            return new AzureManagementHelper
            {
                certificate = new X509Certificate2(certFilePath, password)
            };
        }

        /// <summary>
        /// Returns null when no attempt assigns a deployment. That happens when all attempts fail,
        /// or when a later attempt gets ResourceNotFound, which Retry counts as success here.
        /// </summary>
        public Deployment GetDeployment(string subscriptionId, string serviceName)
        {
            string m;
            Deployment d = null;            
            // maxRetryCount 2 allows up to three attempts, as traced at the loop condition in
            // Retry.
            Retry(() =>
            {
                d = Channel.GetDeploymentBySlot(subscriptionId, serviceName, "Production");
            }, out m, true, true, 2);

            return d;
        }

        /// <summary>
        /// Returns the RDP file bytes, or null when no attempt completes the download.
        /// </summary>
        public byte[] TryGetRDPContent(string subscriptionId, string serviceName, string deploymentName, string roleInstanceName)
        {
            string m;
            byte[] rdpContent = null;
            Retry(() =>
            {
                using (var contentStream = Channel.DownloadRDPFile(subscriptionId, serviceName, deploymentName, roleInstanceName))
                {
                    var bytes = new List<byte>();

                    // Copies the stream one byte at a time until ReadByte returns -1 at the end of
                    // the stream. The using block disposes the stream after each attempt.
                    int c = contentStream.ReadByte();
                    while (c > -1)
                    {
                        bytes.Add((byte)c);
                        c = contentStream.ReadByte();
                    }

                    rdpContent = bytes.ToArray();
                }
            }, out m, true, true, 2);
            
            return rdpContent;
        }

        /// <summary>
        /// No retry or scope here. The caller owns the returned stream and must dispose it.
        /// </summary>
        public Stream GetRDPStream(string subscriptionId, string serviceName, string deploymentName, string roleInstanceName)
        {
            return Channel.DownloadRDPFile(subscriptionId, serviceName, deploymentName, roleInstanceName);
        }

        public bool IsOperationSuccess(Operation operationResult, out string message)
        {
            message = string.Empty;
            // A null result counts as failure. Any status other than "Failed", including one still
            // in progress, counts as success.
            bool result = operationResult != null && operationResult.Status != "Failed";

            if (!result)
            {
                message = "Operation failed:" + (operationResult != null && operationResult.Error != null ? operationResult.Error.Message : "Generic Failure!");
            }

            return result;
        }

        public void WriteErrorDetails(CommunicationException exception)
        {
            ServiceManagementError errorDetails;
            HttpStatusCode httpStatus;
            string operationId;
            // Prints one of three forms: full error details with configuration warnings, HTTP
            // status with request id, or the bare exception when no details could be extracted.
            bool gotExceptionDetails = TryGetExceptionDetails(exception, out errorDetails, out httpStatus, out operationId);

            if (gotExceptionDetails)
            {
                if (errorDetails != null)
                {
                    Console.WriteLine("ErrorCode: '{0}' ErrorMessage: '{1}' HttpStatus: '{2}' OperationId: '{3}'", errorDetails.Code, errorDetails.Message, httpStatus, operationId);
                    if (errorDetails.ConfigurationWarnings != null)
                    {
                        foreach (ConfigurationWarning warning in errorDetails.ConfigurationWarnings)
                        {
                            Console.WriteLine("\tConfigurationWarning Code: '{0}' Message '{1}'", warning.WarningCode, warning.WarningMessage);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("HttpStatus: '{0}' OperationId: '{1}' Exception: '{2}'", httpStatus, operationId, exception);
                }
            }
            else
            {
                Console.WriteLine(exception);
            }
        }

        /// <summary>
        /// Returns true only for the "Internal Server Error" message case and for a non-empty
        /// response body that parses as XML. All other paths return false.
        /// </summary>
        public bool TryGetExceptionDetails(CommunicationException exception, out ServiceManagementError errorDetails, out HttpStatusCode httpStatusCode, out string operationId)
        {
            errorDetails = null;
            httpStatusCode = 0;
            operationId = null;

            if (exception == null)
            {
                return false;
            }

            // Matched by message text alone: status 500 is reported with no errorDetails and no
            // request id.
            if (exception.Message == "Internal Server Error")
            {
                httpStatusCode = HttpStatusCode.InternalServerError;
                return true;
            }

            var webException = exception.InnerException as WebException;

            if (webException == null)
            {
                return false;
            }

            var httpWebResponse = webException.Response as HttpWebResponse;

            if (httpWebResponse == null)
            {
                return false;
            }

            if (httpWebResponse.Headers != null)
            {
                operationId = httpWebResponse.Headers["x-ms-request-id"];
            }

            // errorDetails is filled here, but the method returns false, so WriteErrorDetails
            // ignores it and prints the whole exception.
            if (httpWebResponse.StatusCode == HttpStatusCode.NotFound)
            {
                errorDetails = new ServiceManagementError();
                errorDetails.Message = httpWebResponse.ResponseUri.AbsoluteUri + " does not exist.";
                errorDetails.Code = httpWebResponse.StatusCode.ToString();
                return false;
            }

            using (var stream = httpWebResponse.GetResponseStream())
            {
                if (stream.Length == 0)
                {
                    return false;
                }
                try
                {
                    errorDetails = new ServiceManagementError();
                    // Rewinds the stream before reading the whole body into a string for the XML
                    // reader.
                    stream.Seek(0, SeekOrigin.Begin);
                    var reader = new StreamReader(stream);
                    using (var xmlStringReader = new StringReader(reader.ReadToEnd()))
                    {
                        var xmlReader = XmlReader.Create(xmlStringReader);
                        // Scans every element in the body. For any element named Code or Message,
                        // it reads the next node and takes its value, so the last match of each
                        // name wins.
                        while (xmlReader.Read())
                        {
                            if (xmlReader.NodeType != XmlNodeType.Element) continue;
                            if (xmlReader.Name == "Code")
                            {
                                xmlReader.Read();
                                errorDetails.Code = xmlReader.Value;
                            }
                            else if (xmlReader.Name == "Message")
                            {
                                xmlReader.Read();
                                errorDetails.Message = xmlReader.Value;
                            }
                        }
                    }
                }
                catch (System.Runtime.Serialization.SerializationException)
                {
                    return false;
                }
                catch (XmlException)
                {
                    return false;
                }
            }
            return true;
        }
        
        #region private methods
        /// <summary>
        /// Tries to extract service management operation id from http-response headers attached to
        /// operation context.
        /// </summary>
        /// <returns>Operation id if found; otherwise returns empty string.</returns>
        private string GetOperationId()
        {
            string operationId = string.Empty;

            // Reads the request id of the most recent response in the current operation context.
            // It returns empty when there is no context or response, for example when called
            // outside an OperationContextScope.
            if (WebOperationContext.Current != null && WebOperationContext.Current.IncomingResponse != null)
            {
                operationId = WebOperationContext.Current.IncomingResponse.Headers["x-ms-request-id"];
            }

            return operationId;
        }

        /// <summary>
        /// Waits for operation to reach terminal state until timeout.
        /// </summary>
        /// <param name="operationDescription">Autogenerated operation description.</param>
        /// <param name="timeout">Max allowed wait time.</param>
        /// <param name="isSilent">Indicates whether to emit operation status on console.</param>
        private Operation WaitForAzureOperation(string subscriptionId, string operationDescription, TimeSpan timeout, bool isSilent)
        {
            string operationId = GetOperationId();
            Operation operation = null;
            if (!string.IsNullOrEmpty(operationId))
            {
                try
                {
                    operation = Channel.GetOperationStatus(subscriptionId, operationId);
                    // Random number used only to label this wait's console lines.
                    int activityId = new Random().Next(1, 999999);
                    var startTime = DateTime.UtcNow;
                    // Polls once per second until the status is Succeeded or Failed, compared
                    // without case, or until the timeout has passed since the first poll. On
                    // timeout, the last non-terminal operation is returned.
                    while (string.Compare(operation.Status, "Succeeded", StringComparison.OrdinalIgnoreCase) != 0 && string.Compare(operation.Status, "Failed", StringComparison.OrdinalIgnoreCase) != 0 && DateTime.UtcNow <= (startTime + timeout))
                    {
                        if (!isSilent)
                        {
                            Console.WriteLine("ActivityId '{0}' Description '{1}' OperationStatus '{2}'", activityId, operationDescription, operation.Status);
                        }
                        Thread.Sleep(1000);
                        operation = Channel.GetOperationStatus(subscriptionId, operationId);
                    }
                    // A failed operation is reported on the console, unless isSilent is set, and
                    // is still returned rather than thrown.
                    if (string.Compare(operation.Status, "Failed", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        var operationException = new Exception(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", operation.Status, operation.Error.Message));
                        if (!isSilent)
                        {
                            Console.WriteLine(operationException.Message);
                        }
                    }
                }
                catch (CommunicationException e)
                {
                    // On a communication error, the last operation read is returned, which is null
                    // if the first status call failed.
                    WriteErrorDetails(e);
                }
                return operation;
            }
            else
            {
                // With no request id there is nothing to poll, so a new Operation marked "Failed"
                // with an empty tracking id is returned.
                if (operation == null)
                {
                    // Without an operation id, return a placeholder operation
                    // with a Status of "Failed"
                    operation = new Operation();
                }

                operation.OperationTrackingId = string.Empty;
                operation.Status = "Failed";
                return operation;
            }
        }

        // Get number of cores from given instance size
        public static int GetCores(string instanceSize)
        {
            if (string.IsNullOrEmpty(instanceSize))
            {
                return 0;
            }
            // Compared in lower case, so "Large" returns 4. An unknown size returns 0, the same as
            // null or empty.
            switch (instanceSize.ToLower())
            {
                case "extrasmall":
                case "small":
                    return 1;
                case "medium":
                    return 2;
                case "large":
                    return 4;
                case "extralarge":
                    return 8;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Executes the given action within the context of operationScope and performs error handling.
        /// </summary>
        /// <param name="action">Action to execute within the context of operationScope</param>
        /// <param name="message">Error message of the last failure</param>
        /// <param name="treatNotFoundAsSuccess">Indicates whether a not-found error on a retry counts as success</param>
        /// <param name="retryOnlyCommunicationEx">Indicates whether to stop on exceptions other than communication exceptions</param>
        /// <param name="maxRetryCount">Maximum number of retries</param>
        /// <returns>true if the action completed successfully; false otherwise</returns>
        public bool Retry(Action action, out string message, bool treatNotFoundAsSuccess = false, bool retryOnlyCommunicationEx = true, int maxRetryCount = 3)
        {
            bool status = false;
            int retryCount = 0;

            message = string.Empty;
            // Delay before the next attempt. It grows by 100 times the attempt index: after
            // failures at indexes 0, 1 and 2 it sleeps 100, 100 and 200 ms.
            int timeToSleepMsec = 100;

            do
            {
                OperationContextScope scope = null;
                try
                {
                    try
                    {
                        // Reads Channel on each attempt, so an attempt after a fault runs on a new
                        // channel. The scope makes WebOperationContext available to the action.
                        scope = new OperationContextScope(Channel as IContextChannel);
                        action();
                        status = true;
                        break;
                    }
                    catch (CommunicationException ce)
                    {
                        ServiceManagementError errorDetails;
                        // Uses ServiceManagementHelper's own TryGetExceptionDetails, not the
                        // method of the same name in this class.
                        if (ServiceManagementHelper.TryGetExceptionDetails(ce, out errorDetails))
                        {
                            if (errorDetails != null)
                            {
                                message = errorDetails.Message ?? ce.Message;
                                // ResourceNotFound ends the loop as success only on the second or
                                // later attempt (retryCount 1 or more). It applies when the
                                // earlier attempt may already have taken effect. A not-found on
                                // the first attempt is retried.
                                if (errorDetails.Code == "ResourceNotFound" && treatNotFoundAsSuccess
                                    && retryCount >= 1)
                                {
                                    status = true;
                                    break;
                                }
                            }
                            else
                            {
                                message = ce.Message;
                            }
                        }

                        // Sleeps after every communication failure, including the last one, before
                        // the loop condition ends the retries.
                        Thread.Sleep(timeToSleepMsec);
                        timeToSleepMsec += (100 * retryCount);
                    }
                    catch (Exception e)
                    {
                        message = e.Message;
                        // When retryOnlyCommunicationEx is false, other exceptions are retried
                        // immediately, without a sleep.
                        if (retryOnlyCommunicationEx)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    if (scope != null)
                    {
                        scope.Dispose();
                    }
                }

            } while (retryCount++ < maxRetryCount);

            // The loop condition compares and then increments, so maxRetryCount 2 allows attempts
            // at retryCount 0, 1 and 2, which is three in total. Returns false when every attempt
            // failed or a non-communication exception stopped the loop.
            return status;
        }

        private void WriteLog(string message, params object[] args)
        {
        }
        #endregion
    }
}
