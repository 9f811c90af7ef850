/*
 * Checks the health of role instances in one hosted-service deployment slot through the service
 * management API and reports whether every role has enough instances in a healthy state. The
 * constructor decodes the subscription certificate and opens a first channel. The Channel property
 * reuses that channel while it stays Opened; otherwise it aborts it and builds a new one from the
 * same certificate. Assert fetches the deployment, computes a healthy percentage per role and
 * totals across roles, and makes at most three attempts when exceptions occur. A communication
 * failure aborts and clears the channel, so the next attempt goes through Channel and gets a fresh
 * one.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using SelbeLix.Data;
using Microsoft.Samples.WindowsAzure.ServiceManagement;

namespace AzureManagement.Asserts
{
    public class HostedServiceRoleInstanceHealthAssertExecutor : AssertExecutorBase
    {
        private HostedServiceRoleInstanceHealthAssert hostedServiceAssert;
        /// <summary>
        /// Kept so that Channel can rebuild a channel with the same credentials after the first one
        /// is reset or stops being Opened.
        /// </summary>
        private X509Certificate2 cert;

        public HostedServiceRoleInstanceHealthAssertExecutor(AssertBase assertData)
            : base(assertData)
        {
            // The cast throws if the assert data is of another assert type.
            hostedServiceAssert = (HostedServiceRoleInstanceHealthAssert)assertData;
            // The subscription stores the certificate as Base64 text, which is decoded to bytes
            // here, so malformed text or bad certificate data makes construction throw.
            cert = new X509Certificate2(Convert.FromBase64String(hostedServiceAssert.AzureHostedService.AzureSubscription.Certificate));
            // Built up front so the first Assert normally reuses it; Channel replaces it only if
            // it is null or no longer Opened.
            this._channel = ServiceManagementHelper.CreateServiceManagementChannel("WindowsAzureEndPoint", cert);
        }

        private IServiceManagement _channel = null;
        private object channelUpdateLock = new object();
        private IServiceManagement Channel
        {
            get
            {
                // The check is repeated inside the lock, so concurrent callers build only one
                // replacement channel when it is missing or not Opened; the old one is aborted.
                if (_channel == null || ((IClientChannel)_channel).State != CommunicationState.Opened)
                {
                    lock (channelUpdateLock)
                    {
                        if (_channel == null || ((IClientChannel)_channel).State != CommunicationState.Opened)
                        {
                            if (_channel != null)
                            {
                                ((IClientChannel)_channel).Abort();
                            }
                            _channel = ServiceManagementHelper.CreateServiceManagementChannel("WindowsAzureEndPoint", cert);
                        }
                    }
                }
                return _channel;
            }
        }

        public override AssertResult Assert(object state)
        {
            Deployment deployment = null;
            int errorRetryCount = 0;
            HostedServiceRoleInstanceHealthAssertResult result = null;
            // Each pass is one attempt. A completed query breaks out at once, so the loop repeats
            // only after an exception.
            while (true)
            {
                // A fresh result per attempt means the returned result holds only the last
                // attempt's status and message, not those of earlier failures.
                result = new HostedServiceRoleInstanceHealthAssertResult(hostedServiceAssert);
                result.IsSuccess = true;
                result.Message = string.Empty;
                try
                {
                    var totalInstances = 0;
                    var unhealthyRoleInstancesCount = 0;
                    // Read through Channel rather than _channel, so a channel cleared by an
                    // earlier failed attempt is rebuilt before use.
                    deployment = Channel.GetDeploymentBySlot(hostedServiceAssert.AzureHostedService.AzureSubscription.SubscriptionGuid,
                            hostedServiceAssert.AzureHostedService.ServiceName, hostedServiceAssert.DeploymentSlot);
                    if (deployment != null)
                    {
                        foreach (var role in deployment.RoleList)
                        {
                            // Instances are grouped by role name, so each role in RoleList is
                            // judged on its own instances only.
                            var roleInstances = deployment.RoleInstanceList.Where(r => r.RoleName == role.RoleName).ToList();
                            totalInstances += roleInstances.Count();
                            // Only the statuses Ready, ReadyRole and Busy count as healthy; any
                            // other status adds to the unhealthy total.
                            var healthyInstances = roleInstances.Count(r => r.InstanceStatus == "Ready" || r.InstanceStatus == "ReadyRole" || r.InstanceStatus == "Busy");
                            unhealthyRoleInstancesCount += (roleInstances.Count() - healthyInstances);
                            // For a role with 4 instances of which 3 are healthy, this gives 3 / 4
                            // * 100 = 75. With ExpectedHealthyInstancesPercentPerRole at 80 the
                            // check fails, and the loop still goes on to report the remaining
                            // roles.
                            var roleHealthyPercent = (double)healthyInstances / roleInstances.Count() * 100;
                            // One line is appended per role, so the message lists every role
                            // whether it passed or not.
                            result.Message += string.Format("Role: {0}, Percent Healthy: {1}, Total Instances: {2}, Expected Percent: {3}", role.RoleName,
                                roleHealthyPercent, roleInstances.Count(), hostedServiceAssert.ExpectedHealthyInstancesPercentPerRole) + Environment.NewLine;
                            if (roleHealthyPercent < hostedServiceAssert.ExpectedHealthyInstancesPercentPerRole)
                            {
                                result.IsSuccess = false;
                            }
                        }
                    }
                    else
                    {
                        // This replaces the message rather than appending to it, and both totals
                        // stay 0.
                        result.Message = string.Format("No deployment found for: {0}, {1}", hostedServiceAssert.AzureHostedService.ServiceName, hostedServiceAssert.DeploymentSlot);
                        result.IsSuccess = false;
                    }
                    // The totals cover all roles together, so FailureCount is the number of
                    // unhealthy instances in the whole deployment.
                    result.TotalCount = totalInstances;
                    result.FailureCount = unhealthyRoleInstancesCount;
                    break;
                }
                catch (CommunicationException ce)
                {
                    ServiceManagementError error;
                    // When the exception carries a service management error, its code and message
                    // are reported; otherwise only the exception text is.
                    if (ServiceManagementHelper.TryGetExceptionDetails(ce, out error))
                    {
                        result.Message = string.Format("Error getting azure deployment info: Code:{1} Message:{0}", error.Message, error.Code);
                        Trace.TraceError(result.Message);
                        Logger.Write(TraceEventType.Error, (int)EventType.CloudCheckFailure, result.Message);
                        result.IsSuccess = false;
                    }
                    else
                    {
                        Trace.TraceError("Error getting azure deployment info: {0}", ce.Message);
                        result.Message = string.Format("Error getting azure deployment info: {0}", ce.Message);
                        Logger.Write(TraceEventType.Error, (int)EventType.CloudCheckFailure, result.Message);
                        result.IsSuccess = false;
                    }

                    // reset channel
                    if (this._channel != null)
                    {
                        ((IClientChannel)this._channel).Abort();
                    }
                    // Clearing the field after aborting makes the Channel getter build a new
                    // channel on the next attempt, since a faulted WCF channel cannot be reused.
                    this._channel = null;
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged under a different event type and, unlike
                    // communication failures, leave the channel in place.
                    Trace.TraceError("Error getting azure deployment info: {0}", ex.Message);
                    result.Message = string.Format("Error getting azure deployment info: {0}", ex.Message);
                    Logger.Write(TraceEventType.Error, (int)EventType.CloudCheckError, result.Message);
                    result.IsSuccess = false;
                }
                // Reached only after an exception. On the third failure the loop stops and the
                // last failed result is returned.
                errorRetryCount ++;
                if (errorRetryCount >= 3) break;
            }
            return result;
        }

    }
}
