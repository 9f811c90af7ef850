using System;
using System.Web.Http;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.Api.Controllers
{
    public class AdminSettingsController : ApiController
    {
        /// <summary>
        /// Held in memory and shared by all requests; empty until the portal saves settings.
        /// </summary>
        public static AdminSettings settings = new AdminSettings();

        [HttpGet]
        public AdminSettings GetAdminSettings()
        {
            return settings;
        }

        [HttpPut]
        public void UpdateAdminSettings(AdminSettings newSettings)
        {
            if (newSettings == null)
            {
                throw new ArgumentNullException("newSettings", "Settings cannot be null");
            }

            settings = newSettings;
        }
    }
}
