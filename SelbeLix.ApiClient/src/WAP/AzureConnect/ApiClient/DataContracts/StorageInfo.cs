namespace SelbeLix.WAP.AzureConnect.ApiClient.DataContracts
{
    /// <summary>
    /// One storage account; BaseInfo holds all it shows.
    /// </summary>
    public class StorageInfo : BaseInfo
    {
    }

}
