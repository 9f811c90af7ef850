/*
 * Wraps a single role instance from the deployment, maps its raw status string to an
 * EntityStatusHint, and offers reboot, reimage and RDP file generation. Reboot and ReImage reach
 * the service-management client through the AzureEnvironmentContext. They address the instance by
 * hosted-service name and instance name in the Production slot. Each action returns an
 * ActionEventResult instead of throwing, so callers inspect ResultHint for Fail rather than
 * catching exceptions.
 */
using System;
using System.Collections.Generic;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using PlatformManagement.Common.Actions;
using PlatformManagement.Common.Platform;
using System.IO;

namespace PlatformManagement.AzureManagement
{
    public class AzureRoleInstance : TargetRoleInstance
    {
        private readonly AzureHostedService _hostedService;
        private readonly RoleInstance _roleInstance;
        protected internal AzureRole Role;

        public AzureRoleInstance(AzureEnvironmentContext context, string rootPath, RoleInstance instance, AzureRole role, AzureHostedService hs)
        {
            Name = instance.InstanceName;
            FullPath = rootPath + GlobalConstants.TargetPathSeparator + instance.InstanceName;
            _roleInstance = instance;
            Role = role;
            _hostedService = hs;
            Parent = role;
            Context = context;

            // Status keeps the raw service string, while StatusHint holds its mapped category,
            // which AzureRole counts to derive the role's health.
            Status = _roleInstance.InstanceStatus;
            StatusHint = GetStatusHint(Status);
        }

        public override TargetPlatform TargetPlatform
        {
            get { return TargetPlatform.Azure; }
        }

        public override string UpgradeDomain
        {
            get
            {
                // The numeric domain from the deployment is converted to text.
                return _roleInstance.InstanceUpgradeDomain.ToString();
            }
        }

        public override string FaultDomain
        {
            get {
                return _roleInstance.InstanceFaultDomain.ToString();
            }
        }

        public override IEnumerable<TargetEntity> GetChildren()
        {
            // Instances are leaves of the tree, so asking for their children throws rather than
            // returning an empty sequence.
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Role-level names and their VM or plain variants map to the same hint. Any string not
        /// listed, including null, falls to Unknown. For example, "BusyRole" gives Warning_Busy,
        /// which AzureRole then counts as healthy.
        /// </summary>
        public static EntityStatusHint GetStatusHint(string status)
        {
            switch (status)
            {
                case "ReadyRole":
                case "Ready":
                    return EntityStatusHint.Healthy;
                case "UnresponsiveRole":
                case "Unresponsive":
                    return EntityStatusHint.Error_Unresponsive;
                case "StoppedVM":
                case "Stopped":
                    return EntityStatusHint.Error_Stopped;
                case "StoppingVM":
                case "Stopping":
                case "StoppingRole":
                case "DeletingVM":
                    return EntityStatusHint.Warning_Stopping;
                case "Initializing":
                case "StartingRole":
                case "StartingVM":
                case "CreatingRole":
                case "CreatingVM":
                case "RestartingRole":
                    return EntityStatusHint.Warning_Initializing;
                case "Busy":
                case "BusyRole":
                    return EntityStatusHint.Warning_Busy;
                case "FailedStartingRole":
                case "FailedStartingVM":
                case "CyclingRole":
                    return EntityStatusHint.Error_Cycling;
                default:
                    return EntityStatusHint.Unknown;
            }
        }

        public override ActionEventResult Reboot()
        {
            // The result starts as Unknown, with a local timestamp and this instance's path, and
            // is overwritten by the try or catch below.
            ActionEventResult actionEventResult = new ActionEventResult
                                                      {
                                                          Name = "Reboot",
                                                          Timestamp = DateTime.Now,
                                                          ResultHint = Common.EventRecorder.EventResultHint.Unknown,
                                                          ComponentPath = FullPath
                                                      };
            try
            {
                var azureContext = (AzureEnvironmentContext) Context;
                // The slot is fixed to Production, and the instance is named by Name, the
                // InstanceName taken in the constructor.
                azureContext.GetServiceManagement().RebootDeploymentRoleInstanceBySlot(azureContext.SubscriptionId, _hostedService.Name, DeploymentSlotType.Production,
                                                                              Name);
                actionEventResult.ResultHint = Common.EventRecorder.EventResultHint.Success;
                actionEventResult.Description = "Reboot succeded";
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast of Context, becomes a Fail result
                // carrying the exception message. Nothing is rethrown.
                actionEventResult.ResultHint = Common.EventRecorder.EventResultHint.Fail;
                actionEventResult.Description = "Reboot failed";
                actionEventResult.CustomResult = ex.Message;
            }
            return actionEventResult;
        }

        public override ActionEventResult ReImage()
        {
            ActionEventResult actionEventResult = new ActionEventResult
                                                      {
                                                          Name = "ReImage",
                                                          Timestamp = DateTime.Now,
                                                          ResultHint = Common.EventRecorder.EventResultHint.Unknown,
                                                          ComponentPath = FullPath
                                                      };
            try
            {
                var azureContext = (AzureEnvironmentContext) Context;
                // Follows the same flow as Reboot but reimages the instance, again fixed to the
                // Production slot.
                azureContext.GetServiceManagement().ReimageDeploymentRoleInstanceBySlot(azureContext.SubscriptionId, _hostedService.Name, DeploymentSlotType.Production, Name);
                actionEventResult.ResultHint = Common.EventRecorder.EventResultHint.Success;
                actionEventResult.Description = "Reimage succeeded";
            } 
            catch (Exception ex)
            {
                actionEventResult.ResultHint = Common.EventRecorder.EventResultHint.Fail;
                actionEventResult.Description = "Reimage failed";
                actionEventResult.CustomResult = ex.Message;
            }
            return actionEventResult;
        }

        public string CreateRdp(string publicHost, string outputDir)
        {
            var serviceName = _hostedService.Name;
            // The file is named after the service and the instance. For example, service "svc" and
            // instance "Web_IN_0" give "svc-Web_IN_0.rdp" in outputDir, and an existing file of
            // that name is overwritten.
            var fileName = Path.Combine(outputDir, string.Format("{0}-{1}.rdp", serviceName, _roleInstance.InstanceName));

            using (StreamWriter rdp = new StreamWriter(fileName, false))
            {
                // The address is the service name prefixed to publicHost as a subdomain, so "svc"
                // with publicHost "h" becomes "svc.h".
                rdp.WriteLine("full address:s:{0}.{1}", serviceName, publicHost);
                // The load-balancer cookie pairs role name and instance name with #, identifying
                // this particular instance behind the shared address. Write leaves no trailing
                // newline.
                rdp.Write("LoadBalanceInfo:s:Cookie: mstshash={0}#{1}", _roleInstance.RoleName, _roleInstance.InstanceName);
                rdp.Flush();
            }
            // Returns the full path of the written file.
            return fileName;
        }
    }
}
