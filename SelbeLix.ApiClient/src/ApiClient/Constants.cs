/*
 * Nests an internal compile-time namespace URI constant, usable only within this assembly.
 */
namespace SelbeLix.ApiClient
{
    internal static class Constants
    {
        internal static class DataContractNamespaces
        {
            public const string Default = "http://schemas.microsoft.com/windowsazure";
        }
    }
}
