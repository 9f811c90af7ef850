/*
 * Serves a default quota as a list of strings, which is a new empty list on every call.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using SelbeLix.ApiClient.DataContracts;

namespace SelbeLix.Api.Controllers
{
    public class QuotaController : ApiController
    {
        [HttpGet]
        public List<string> GetDefaultQuota()
        {
            var roles = new List<string>();
            return roles;
        }
    }
}
