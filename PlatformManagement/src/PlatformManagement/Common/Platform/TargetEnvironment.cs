/*
 * Abstract levels of the target tree under TargetEntity: an environment holds services, a service
 * holds roles and role instances, and a role holds its instances. Lookup by name is left to each
 * platform's subclasses, as are reboot and reimage, which return an ActionEventResult.
 */
using System.Collections.Generic;
using PlatformManagement.Common.Actions;

namespace PlatformManagement.Common.Platform
{
    public abstract class TargetEnvironment : TargetEntity
    {
        public abstract IEnumerable<TargetService> Services { get; }

        public abstract TargetService GetService(string serviceName);
    }

    public abstract class TargetService : TargetEntity
    {
        /// <summary>
        /// The id of the deployment the service currently runs; set by the subclass that builds the
        /// node.
        /// </summary>
        public string DeploymentId { get; set; }

        public abstract IEnumerable<TargetRole> Roles { get; }

        /// <summary>
        /// A service also lists instances directly, across all its roles, besides reaching them
        /// through Roles.
        /// </summary>
        public abstract IEnumerable<TargetRoleInstance> RoleInstances { get; }

        public abstract TargetRole GetRole(string roleName);
    }

    public abstract class TargetRole : TargetEntity
    {
        public abstract IEnumerable<TargetRoleInstance> RoleInstances { get; }

        public abstract TargetRoleInstance GetRoleInstance(string roleInstanceName);
    }

    public abstract class TargetRoleInstance : TargetEntity
    {
        /// <summary>
        /// Upgrade and fault domains are exposed as strings, not numbers.
        /// </summary>
        public abstract string UpgradeDomain { get; }

        public abstract string FaultDomain { get; }

        public abstract ActionEventResult Reboot();

        public abstract ActionEventResult ReImage();
    }
}
