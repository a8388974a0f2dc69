/*
 * Provides Base64 helpers that convert through UTF-8 text in both directions.
 */
using System;

namespace ZENRIREN.XRest
{
    public class Utils
    {
        /// <summary>
        /// Input that is not valid Base64 throws FormatException. Decoded bytes that are not valid
        /// UTF-8 become replacement characters.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes, 0, base64EncodedBytes.Length);
        }

        /// <summary>
        /// A null input throws an exception from GetBytes.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plainText));
        }
    }
}
