/*
 * Exposes an Azure environment to the platform-neutral model by handing all work to its
 * AzureEnvironmentContext. The service list, single-service lookup and the context accessor all
 * read Context, so an instance made with the parameterless constructor depends on Context being
 * set afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Samples.WindowsAzure.ServiceManagement;
using PlatformManagement.Common.Platform;

namespace PlatformManagement.AzureManagement
{
    public class AzureEnvironment : TargetEnvironment
    {
        public AzureEnvironment()
        { }

        public AzureEnvironment(AzureEnvironmentContext context, string friendlyName)
        {
            Context = context;
            Name = friendlyName;
        }

         

        public override TargetPlatform TargetPlatform
        {
            get { return TargetPlatform.Azure; }
        }

        public override IEnumerable<TargetService> Services
        {
            get
            {
                return Context.GetServices();
            }
        }

        /// <summary>
        /// Children are the services themselves, upcast so a generic tree walk sees them as plain
        /// entities.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<PlatformManagement.Common.Platform.TargetEntity> GetChildren()
        {
            return Services.Cast<TargetEntity>();
        }

        public override TargetService GetService(string serviceName)
        {
            return Context.GetService(serviceName);
        }

        public override ITargetPlatformContext GetContext()
        {
            return Context;
        }
    }
}
