// Stand-in for the old Azure storage SDK's credentials, which are not served: an account name and
// base64 key that sign each request with SharedKeyLite.
using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.WindowsAzure
{
    public class StorageCredentialsAccountAndKey
    {
        private readonly byte[] key;

        public StorageCredentialsAccountAndKey(string accountName, string base64Key)
        {
            AccountName = accountName;
            key = Convert.FromBase64String(base64Key);
        }

        public string AccountName { get; private set; }

        /// <summary>
        /// Sets x-ms-date and "Authorization: SharedKeyLite account:signature", the signature being
        /// HMAC-SHA256 over the date, a newline and "/account" + the request path.
        /// </summary>
        public void SignRequestLite(WebRequest request)
        {
            string date = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture);
            request.Headers["x-ms-date"] = date;
            string stringToSign = date + "\n/" + AccountName + request.RequestUri.AbsolutePath;
            using (var hmac = new HMACSHA256(key))
            {
                string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                request.Headers["Authorization"] = "SharedKeyLite " + AccountName + ":" + signature;
            }
        }
    }
}
