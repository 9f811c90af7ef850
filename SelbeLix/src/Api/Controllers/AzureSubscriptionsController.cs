/*
 * Serves HTTP endpoints that list, add, update and delete Azure subscriptions kept in the static
 * FileDataStore.Data store, and returns them wrapped as AzureSubscriptionOut. Each write changes
 * the store first. It then starts AzureDashboardController.UpdateAll on a background task without
 * awaiting it, so the response can be sent while the dashboard refresh is still running.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using SelbeLix.ApiClient.DataContracts;
using SelbeLix.WAP.AzureConnect.Api;

namespace SelbeLix.Api.Controllers
{
    public class AzureSubscriptionsController : ApiController
    {
        [HttpGet]
        public List<AzureSubscriptionOut> GetAzureSubscriptions()
        {
            List<AzureSubscriptionOut> azureSubscriptions = new List<AzureSubscriptionOut>();

            // Wraps each stored subscription one at a time, so an empty store gives an empty list.
            foreach (AzureSubscription azureSubscription in this.Store().GetAzureSubscriptions())
            {
                azureSubscriptions.Add(new AzureSubscriptionOut(azureSubscription));
            }

            return azureSubscriptions;
        }

        [HttpPost]
        public AzureSubscriptionOut AddAzureSubscription(AzureSubscription azureSubscription)
        {
            // Wraps what the store returns rather than the posted object, and starts the dashboard
            // refresh only after the store call has returned.
            AzureSubscriptionOut result = new AzureSubscriptionOut(this.Store().AddAzureSubscription(azureSubscription));
            System.Threading.Tasks.Task.Run(() => AzureDashboardController.UpdateAll());
            return result;
        }

        [HttpPut]
        public AzureSubscriptionOut UpdateAzureSubscription(AzureSubscription azureSubscription)
        {
            AzureSubscriptionOut result = new AzureSubscriptionOut(this.Store().UpdateAzureSubscription(azureSubscription));
            System.Threading.Tasks.Task.Run(() => AzureDashboardController.UpdateAll());
            return result;
        }

        [HttpDelete]
        public void DeleteAzureSubscription(String azureSubscriptionId)
        {
            this.Store().DeleteAzureSubscription(azureSubscriptionId);
            System.Threading.Tasks.Task.Run(() => AzureDashboardController.UpdateAll());
        }

        private FileDataStore Store()
        {
            return FileDataStore.Data;
        }
    }
}
