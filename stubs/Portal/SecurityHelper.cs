// Stand-in for the portal's server library (Microsoft.WindowsAzure.Server.Common), not served:
// checks a password against its stored hash, the lowercase hex SHA-256 of the UTF-8 password.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.WindowsAzure.Server.Common
{
    public static class SecurityHelper
    {
        public static bool ValidateHash(string password, string hash)
        {
            if (password == null || string.IsNullOrEmpty(hash))
            {
                return false;
            }
            using (var sha = SHA256.Create())
            {
                string computed = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
                return string.Equals(computed, hash.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
