namespace SelbeLix.WAP.AzureConnect.ApiClient.DataContracts
{
    /// <summary>
    /// One website; BaseInfo holds all it shows.
    /// </summary>
    public class WebsitesInfo : BaseInfo
    {
    }

}
