/*
 * Models one role of a hosted-service deployment and derives an overall health for it from that
 * role's instances. Instances are not stored: RoleInstances rebuilds them on every enumeration
 * from the parent hosted service's deployment list, keeping only entries whose role name matches.
 * The constructor sets Parent and Context before calling SetStatus, because SetStatus enumerates
 * RoleInstances, which reads both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LinqExpression = System.Linq.Expressions.Expression;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using PlatformManagement.Common.Actions;
using PlatformManagement.Common.Platform;

namespace PlatformManagement.AzureManagement
{
    public class AzureRole : TargetRole
    {
        private Role _role;
        protected internal AzureHostedService AzureHostedService;

        public AzureRole(AzureEnvironmentContext context, string rootPath, Role r, AzureHostedService azureHostedService)
        {
            Name = r.RoleName;
            // Child paths are built by appending the separator and a name, so an instance under
            // this role ends up as root, role, instance.
            FullPath = rootPath + GlobalConstants.TargetPathSeparator + r.RoleName;
            _role = r;
            AzureHostedService = azureHostedService;
            Parent = azureHostedService;
            Context = context;

            SetStatus();
        }

        public override IEnumerable<TargetRoleInstance> RoleInstances
        {
            get
            {
                var hostedService = Parent as AzureHostedService;
                if (hostedService == null || hostedService.Deployment.RoleInstanceList == null)
                    yield break;

                foreach (RoleInstance roleInstance in hostedService.Deployment.RoleInstanceList)
                {
                    // The deployment lists instances of every role, which is why this name filter
                    // is needed.
                    if (roleInstance.RoleName != Name)
                        continue;

                    yield return new AzureRoleInstance((AzureEnvironmentContext) Context, FullPath, roleInstance, this, hostedService);
                }
            }
        }

        public override TargetPlatform TargetPlatform
        {
            get { return TargetPlatform.Azure; }
        }

        public override IEnumerable<TargetEntity> GetChildren()
        {
            return RoleInstances.Cast<TargetEntity>();
        }

        private void SetStatus()
        {
            // Each of these four counts enumerates RoleInstances again and creates fresh instance
            // objects each time. Warning_Busy counts as healthy.
            int countHealthy = RoleInstances.Count(r => r.StatusHint == EntityStatusHint.Healthy || r.StatusHint == EntityStatusHint.Warning_Busy);
            int countInWarning = RoleInstances.Count(r => r.StatusHint == EntityStatusHint.Warning_Initializing || r.StatusHint == EntityStatusHint.Warning_Stopping);
            int countInError = RoleInstances.Count(r => r.StatusHint == EntityStatusHint.Error_Cycling || r.StatusHint == EntityStatusHint.Error_Stopped || r.StatusHint == EntityStatusHint.Error_Unresponsive);
            int countUnknown = RoleInstances.Count(r => r.StatusHint == EntityStatusHint.Unknown);

            // Error or Warning wins only with a strict majority over every other bucket, while
            // Unknown wins ties. For example, 2 errors and 2 healthy fall through to Healthy, and
            // a role with no instances has all counts at 0 and becomes Unknown.
            if (countInError > countHealthy && countInError > countInWarning && countInError > countUnknown)
            {
                Status = "Error";
                StatusHint = EntityStatusHint.Error_Cycling;
            }
            else if (countInWarning > countHealthy && countInWarning > countInError && countInWarning > countUnknown)
            {
                Status = "Warning";
                StatusHint = EntityStatusHint.Warning_Cycling;
            }
            else if (countUnknown >= countHealthy && countUnknown >= countInWarning && countUnknown >= countInError)
            {
                Status = "Unknown";
                StatusHint = EntityStatusHint.Unknown;
            }
            else
            {
                Status = "Healthy";
                StatusHint = EntityStatusHint.Healthy;
            }
        }

        public override TargetRoleInstance GetRoleInstance(string roleInstanceName)
        {
            // The lookup ignores case and returns null when no instance matches.
            return RoleInstances.FirstOrDefault(r => r.Name.Equals(roleInstanceName, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
