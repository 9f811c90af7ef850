/*
 * Entity record for a subscription, with a database-generated key, display labels and equality
 * based only on the subscription GUID string.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace SelbeLix.WAP.AzureConnect.Api
{
    public class AzureSubscriptionData
    {
        /// <summary>
        /// The database assigns this key on insert.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [Key]
        [Display(Name = "Id")]
        public int AzureSubscriptionId { get; set; }


        [Display(Name = "Subscription Guid")]
        public string SubscriptionGuid { get; set; }

        [Display(Name = "Subscription Name")]
        public string FriendlyName { get; set; }

        public string Certificate { get; set; }

        public bool IsDisabled { get; set; }
        public int CloudGroupId { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as AzureSubscriptionData;
            if (other == null)
            {
                return false;
            }
            else
            {
                // Compares only the GUID: rows with different Ids but the same GUID are equal, and
                // two null GUIDs are also equal.
                return (SubscriptionGuid == other.SubscriptionGuid);
            }
        }

        public override int GetHashCode()
        {
            // Null GUIDs hash to 0, which keeps hashing consistent with Equals treating two null
            // GUIDs as equal.
            return SubscriptionGuid == null ? 0 : SubscriptionGuid.GetHashCode();
        }
    }
}
