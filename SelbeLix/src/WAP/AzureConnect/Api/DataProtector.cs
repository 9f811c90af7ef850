using System;
using System.Text;
using System.Web.Security;

namespace SelbeLix.WAP.AzureConnect.Api
{
    /// <summary>
    /// Wraps ASP.NET MachineKey so data is encrypted and signed with this server's machine key;
    /// output protected on one machine key cannot be read with another.
    /// </summary>
    public class DataProtector
    {
        // The purpose and prefix are opaque to the user and is used by the cryptography system
        // to provide additional context-specific protection for the algorithm.
        // We want the purpose to change when it is moved across different data stores (e.g. filedatastore & azurestore). 
        private const string PurposePrefix = @"SelbeLix.WAP.AzureConnect.Api.DataProtector: ";

        /// <summary>
        /// Protects the specified text using MachineKey.Protect
        /// </summary>
        /// <param name="unprotectedText">Text to be encrypted</param>
        /// <param name="purpose">The secondary entropy (opaque to the user) added when protecting unprotectedData </param>
        /// <returns>Encrypted text in Base64Encoding</returns>
        public static string Protect(string unprotectedText, string purpose)
        {
            // Text goes through UTF-8 and the result through Base64, so Unprotect must reverse
            // both in the opposite order.
            var unprotectedTextBytes = Encoding.UTF8.GetBytes(unprotectedText);
            var protectedBytes = MachineKey.Protect(unprotectedTextBytes, PurposePrefix + purpose);
            var protectedText = Convert.ToBase64String(protectedBytes);

            return protectedText;
        }

        /// <summary>
        /// Un-Protects the specified text using MachineKey
        /// </summary>
        /// <param name="protectedText">Protected Text to be un-protected</param>
        /// <param name="purpose">Purpose that was supplied while protecting text</param>
        /// <returns>Original Un-Protected Text</returns>
        public static string Unprotect(string protectedText, string purpose)
        {
            // Throws FormatException for text that is not valid Base64 before any decryption is
            // tried.
            var protectedBytes = Convert.FromBase64String(protectedText);
            // The purpose must equal the one passed to Protect, otherwise MachineKey.Unprotect
            // throws.
            var unprotectedBytes = MachineKey.Unprotect(protectedBytes, PurposePrefix + purpose);
            var unprotectedText = Encoding.UTF8.GetString(unprotectedBytes);

            return unprotectedText;
        }

        /// <summary>
        /// Protects the specified bytes.  MachineKey.Protect only works with byte[]
        /// </summary>
        /// <param name="unprotectedBytes">The unprotected bytes.</param>
        /// <param name="purpose">The purpose.</param>
        /// <returns></returns>
        public static byte[] ProtectBytes(byte[] unprotectedBytes, string purpose)
        {
            var protectedBytes = MachineKey.Protect(unprotectedBytes, PurposePrefix + purpose);
            return protectedBytes;
        }

        /// <summary>
        /// Unprotects the specified bytes.  MachineKey.Unprotect only works with byte[]
        /// </summary>
        /// <param name="protectedBytes">The protected bytes.</param>
        /// <param name="purpose">The purpose.</param>
        /// <returns></returns>
        public static byte[] UnprotectBytes(byte[] protectedBytes, string purpose)
        {
            // Same purpose rule as Unprotect; FileDataStore passes "FDS" for both directions.
            var unprotectedBytes = MachineKey.Unprotect(protectedBytes, PurposePrefix + purpose);
            return unprotectedBytes;
        }
    }
}
