// Stand-in for the old Azure storage SDK's retry policies, which are not served: how often and how
// long apart a failed storage call is tried again.
using System;
using System.Net;
using System.Threading;

namespace Microsoft.WindowsAzure.StorageClient
{
    public class RetryPolicy
    {
        private readonly int retryCount;
        private readonly Func<int, TimeSpan> delay;

        internal RetryPolicy(int retryCount, Func<int, TimeSpan> delay)
        {
            this.retryCount = retryCount;
            this.delay = delay;
        }

        /// <summary>
        /// Runs the call again after a transport failure or a 5xx reply; any other error is final.
        /// </summary>
        internal T Execute<T>(Func<T> call)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return call();
                }
                catch (Exception ex)
                {
                    if (attempt >= retryCount || !IsTransient(ex))
                    {
                        throw;
                    }
                    Thread.Sleep(delay(attempt));
                }
            }
        }

        private static bool IsTransient(Exception ex)
        {
            var storageException = ex as StorageClientException;
            if (storageException != null)
            {
                return (int)storageException.StatusCode >= 500;
            }
            var webException = ex as WebException ?? ex.InnerException as WebException;
            return webException != null && webException.Response == null;
        }
    }

    public static class RetryPolicies
    {
        public static readonly TimeSpan DefaultClientBackoff = TimeSpan.FromSeconds(1);

        public static RetryPolicy Retry(int retryCount, TimeSpan interval)
        {
            return new RetryPolicy(retryCount, attempt => interval);
        }

        public static RetryPolicy RetryExponential(int retryCount, TimeSpan deltaBackoff)
        {
            return new RetryPolicy(retryCount, attempt => TimeSpan.FromTicks(deltaBackoff.Ticks * (1L << attempt)));
        }
    }
}
