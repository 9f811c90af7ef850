using System.Collections.Generic;

namespace PlatformManagement.Common.Platform
{
    public static class GlobalConstants
    {
        /// <summary>
        /// Joins the names along a path in the target tree, e.g. "subscription/service/role".
        /// </summary>
        public const string TargetPathSeparator = "/";
    }

    public enum TargetPlatform
    {
        Azure,
        AzureService
    }

    /// <summary>
    /// How a node's status is shown.
    /// </summary>
    public enum EntityStatusHint
    {
        None,
        Unknown,
        Success,
        InProgress,
        Cancelled,
        Failed,
        Healthy,
        Warning_Busy,
        Warning_Initializing,
        Warning_Stopping,
        Warning_Cycling,
        Error_Cycling,
        Error_Stopped,
        Error_Unresponsive
    }

    /// <summary>
    /// Gives the services of one platform account.
    /// </summary>
    public interface ITargetPlatformContext
    {
        IEnumerable<TargetService> GetServices();

        TargetService GetService(string serviceName);
    }

    /// <summary>
    /// A node of the target tree: environment, service, role or role instance.
    /// </summary>
    public abstract class TargetEntity
    {
        public string Name { get; set; }

        public string FullPath { get; set; }

        public string Status { get; set; }

        public EntityStatusHint StatusHint { get; set; }

        public TargetEntity Parent { get; set; }

        public ITargetPlatformContext Context { get; set; }

        public abstract TargetPlatform TargetPlatform { get; }

        public abstract IEnumerable<TargetEntity> GetChildren();

        public virtual ITargetPlatformContext GetContext()
        {
            return Context;
        }
    }
}
