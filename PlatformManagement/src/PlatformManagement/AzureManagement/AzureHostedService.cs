using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using PlatformManagement.Common.Platform;

namespace PlatformManagement.AzureManagement
{
    public class AzureHostedService : TargetService
    {
        private HostedService _hostedService;
        private Deployment _deployment;

        public AzureHostedService(AzureEnvironmentContext context, string rootPath, HostedService hs)
        {
            Name = hs.ServiceName;
            FullPath = rootPath + GlobalConstants.TargetPathSeparator + hs.ServiceName;
            HostedService = hs;
            Context = context;

            // Any failure here, including a service with no Production deployment, is swallowed.
            // Deployment, DeploymentId and Status then stay unset, and Roles and RoleInstances
            // yield nothing.
            try
            {
                // Only the Production slot is ever read.
                Deployment = context.GetDeployment(HostedService.ServiceName, "Production");
                DeploymentId = Deployment.PrivateID;
                Status = Deployment.Status;
                this.StatusHint = GetStatusHint(this.Status);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Gets or sets the hosted service.
        /// </summary>
        /// <value>The hosted service.</value>
        public HostedService HostedService
        {
            get { return _hostedService; }
            private set { _hostedService = value; }
        }
        /// <summary>
        /// Gets or sets the deployment.
        /// </summary>
        /// <value>The deployment.</value>
        public Deployment Deployment
        {
            get { return _deployment; }
            private set { _deployment = value; }
        }
        /// <summary>
        /// Gets the deployment slot.
        /// </summary>
        /// <value>The deployment slot.</value>
        public string DeploymentSlot { get { return Deployment == null ? "Production" : Deployment.DeploymentSlot; } }

        /// <summary>
        /// Gets the roles.
        /// </summary>
        /// <value>The roles.</value>
        public override IEnumerable<TargetRole> Roles
        {
            get
            {
                // A new AzureRole is built for each role on every enumeration, so two passes
                // return different objects.
                if (Deployment != null && Deployment.RoleList != null)
                {
                    foreach (Role r in Deployment.RoleList)
                    {
                        yield return new AzureRole((AzureEnvironmentContext)Context, FullPath, r, this);
                    }
                }
            }
        }

        #region TargetComponent implementation
        /// <summary>
        /// Gets the target platform.
        /// </summary>
        /// <value>The target platform.</value>
        public override TargetPlatform TargetPlatform
        {
            get { return TargetPlatform.AzureService; }
        }

        /// <summary>
        /// Gets a collection of child target entities of this instance.
        /// </summary>
        /// <returns>A list of child objects which can be of type TargetService or TargetRole.</returns>
        public override IEnumerable<TargetEntity> GetChildren()
        {
            return Roles.Cast<TargetEntity>();
        }
        #endregion

        /// <summary>
        /// Maps a deployment status string to a display hint. The match is case-sensitive, and
        /// unknown or null values give None. Deleting and the suspending states count as Failed,
        /// not InProgress.
        /// </summary>
        public static EntityStatusHint GetStatusHint(string status)
        {
            switch (status)
            {
                case "Running":
                    return EntityStatusHint.Success;
                case "RunningTransitioning":
                case "Starting":
                case "Deploying":
                    return EntityStatusHint.InProgress;
                case "Suspended":
                    return EntityStatusHint.Cancelled;
                case "Deleting":
                case "Suspending":
                case "SuspendedTransitioning":
                    return EntityStatusHint.Failed;
            }
            return EntityStatusHint.None;
        }
        /// <summary>
        /// Returns role with specified name.
        /// </summary>
        /// <param name="roleName">Name of the role.</param>
        /// <returns>TargetRole instance for given role name.</returns>
        public override TargetRole GetRole(string roleName)
        {
            // Role names match without regard to case. This throws if any role's Name is null.
            return Roles.FirstOrDefault(r => r.Name.Equals(roleName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Gets the role instances.
        /// </summary>
        /// <value>The role instances.</value>
        public override IEnumerable<TargetRoleInstance> RoleInstances
        {
            get
            {
                // Flattens the instances of every role in deployment order by building a fresh
                // AzureRole per role, the same way Roles does.
                if (Deployment != null && Deployment.RoleList != null)
                {
                    foreach (Role r in Deployment.RoleList)
                    {
                        var role = new AzureRole((AzureEnvironmentContext)Context, FullPath, r, this);

                        foreach (var ri in role.RoleInstances)
                        {
                            yield return ri;
                        }
                    }
                }
            }
        }

        public override ITargetPlatformContext GetContext()
        {
            return Context;
        }
    }
}
