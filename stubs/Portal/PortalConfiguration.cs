// Stand-in for the portal's configuration (Microsoft.Azure.Portal.Configuration), not served: the
// portal's settings, read from the host's appSettings.
using System.Configuration;

namespace Microsoft.Azure.Portal.Configuration
{
    public abstract class ConfigurationBase<T> where T : new()
    {
        private static readonly T instance = new T();

        public static T Instance
        {
            get { return instance; }
        }
    }

    public class OnPremPortalConfiguration : ConfigurationBase<OnPremPortalConfiguration>
    {
        /// <summary>
        /// The portal's admin API, ending with a slash (appSetting RdfeAdminUri).
        /// </summary>
        public string RdfeAdminUri
        {
            get { return ConfigurationManager.AppSettings["RdfeAdminUri"]; }
        }
    }
}
