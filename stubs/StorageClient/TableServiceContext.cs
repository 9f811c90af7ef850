// Stand-in for the old Azure storage SDK's table context, which is not served: a WCF Data Services
// context whose every request is signed for the account.
using System;
using System.Data.Services.Client;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class TableServiceContext : DataServiceContext
    {
        public TableServiceContext(string baseAddress, StorageCredentialsAccountAndKey credentials)
            : base(new Uri(baseAddress.TrimEnd('/')))
        {
            IgnoreMissingProperties = true;
            // A key lookup of a missing entity gives no result rather than an exception.
            IgnoreResourceNotFoundException = true;
            RetryPolicy = RetryPolicies.Retry(0, TimeSpan.Zero);
            SendingRequest += (sender, e) =>
            {
                e.Request.Headers["x-ms-version"] = "2009-09-19";
                credentials.SignRequestLite(e.Request);
            };
        }

        public RetryPolicy RetryPolicy { get; set; }

        public new DataServiceResponse SaveChanges()
        {
            return RetryPolicy.Execute(() => base.SaveChanges());
        }

        public new DataServiceResponse SaveChanges(SaveChangesOptions options)
        {
            return RetryPolicy.Execute(() => base.SaveChanges(options));
        }
    }
}
