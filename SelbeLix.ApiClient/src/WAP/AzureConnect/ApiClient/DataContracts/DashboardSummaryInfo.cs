/*
 * A named count with a unit label, as a plain property bag.
 */
namespace SelbeLix.WAP.AzureConnect.ApiClient.DataContracts
{
    public class DashboardSummaryInfo
    {
        public string Name { get; set; }
        public int Count { get; set; }
        public string Unit { get; set; }
    }

}
