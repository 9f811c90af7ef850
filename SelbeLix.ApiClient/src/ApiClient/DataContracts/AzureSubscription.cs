/*
 * Defines two subscription contracts. AzureSubscription carries a base64 certificate string.
 * AzureSubscriptionOut has the same members except CertBase64, so a subscription copied into it
 * through its constructor is serialized without the certificate.
 */
using System.Runtime.Serialization;

namespace SelbeLix.ApiClient.DataContracts
{
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class AzureSubscription
    {
        [DataMember(Order=0)]
        public string FriendlyName { get; set; }

        [DataMember(Order=1)]
        public string SubscriptionId { get; set; }

        [DataMember(Order=2)]
        public string CertBase64 { get; set; }

        /// <summary>
        /// With IsRequired false, a missing element reads as false. With EmitDefaultValue true,
        /// false is still written out.
        /// </summary>
        [DataMember(Order=3, IsRequired = false, EmitDefaultValue = true)]
        public bool IsAllowManagement { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class AzureSubscriptionOut
    {
        [DataMember(Order = 0)]
        public string FriendlyName { get; set; }

        [DataMember(Order = 1)]
        public string SubscriptionId { get; set; }

        [DataMember(Order = 2, IsRequired = false, EmitDefaultValue = true)]
        public bool IsAllowManagement { get; set; }

        /// <summary>
        /// An empty constructor lets callers build an instance with object initializers as well as
        /// by copying.
        /// </summary>
        public AzureSubscriptionOut()
        {
        }

        /// <summary>
        /// Copies every member but CertBase64, and azureSubscription must not be null.
        /// </summary>
        public AzureSubscriptionOut(AzureSubscription azureSubscription)
        {
            this.FriendlyName = azureSubscription.FriendlyName;
            this.SubscriptionId = azureSubscription.SubscriptionId;
            this.IsAllowManagement = azureSubscription.IsAllowManagement;
        }
    }
}
