// Stand-in for the portal's sign-in (Microsoft.WindowsAzure.Management), not served: the bearer
// token of the signed-in portal user, here a token naming the thread's principal.
using System;
using System.Text;
using System.Threading;

namespace Microsoft.WindowsAzure.Management
{
    public static class AuthenticationHelper
    {
        public static string GetPrincipalBearerToken()
        {
            var principal = Thread.CurrentPrincipal;
            if (principal == null || string.IsNullOrEmpty(principal.Identity.Name))
            {
                return null;
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(principal.Identity.Name));
        }
    }
}
