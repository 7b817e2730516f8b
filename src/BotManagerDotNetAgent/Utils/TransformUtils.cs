/*
 * Wraps Base64 over UTF-8 and the IIS-style UrlEncoder, and chains them into the anti-bypass
 * format: three Base64 passes followed by URL encoding, undone in reverse order. The Base64
 * helpers map null to an empty string, while the URI wrappers reject null or empty input with
 * ArgumentException.
 */
using System;
using System.Text;
using BotManagerDotNetAgent.Domain;

namespace BotManagerDotNetAgent.Utils {
    public static class TransformUtils {
        //*Base64
        public static string DecodeBase64(string encoded) {
            if (encoded == null) {
                return "";
            }
            // Malformed input makes Convert.FromBase64String throw FormatException, which is not
            // caught here.
            byte[] bytes = Convert.FromBase64String(encoded);
            return Encoding.UTF8.GetString(bytes);
        }

        public static string EncodeBase64(string decoded) {
            if (decoded == null) {
                return "";
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(decoded));
        }

        //*URL IISv3
        public static string EncodeUri(string value) {
	        if (string.IsNullOrEmpty(value)) {
		        throw new ArgumentException($"EncodeUri Input value cannot be null or empty. Actual value: {value}", nameof(value));
	        }
	        return UrlEncoder.UrlEncode(value);
        }

        public static string DecodeUri(string value) {
	        if (string.IsNullOrEmpty(value)) {
		        throw new ArgumentException($"DecodeUri Input value cannot be null or empty. Actual value: {value}", nameof(value));
	        }
	        return UrlEncoder.UrlDecode(value);
        }

        /// If however the bytes-to-encode were not a multiple of 3, then the
        /// output would be padded with <c>=</c> so that the output length is
        /// a multiple of 4.
        /// 
        /// <param name="value">The string to determine if it is base64-encoded.</param>
        /// <returns><c>true</c> if the string is base64 encoded, <c>false</c> otherwise.</returns>
        public static bool IsBase64Encoded(string value) {
            if (string.IsNullOrEmpty(value)) {
                return false;
            }
            try {
                // Round-trips the input so that only canonical text passes. "QUE=" passes. "QUE"
                // throws for missing padding and returns false. "QU E=" decodes, but it re-encodes
                // to "QUE=" and so fails the exact comparison.
                string encoded = Convert.ToBase64String(Convert.FromBase64String(value));
                return value.Trim().Equals(encoded.Trim(), StringComparison.Ordinal);
            } catch (FormatException) {
                return false;
            }
        }

        public static string EncodeAntiBypass(string value) {
	        if (value == null) {
		        return "";
	        }
	        // The innermost call runs first: the value is Base64-encoded three times and then
	        // URL-encoded, so '+', '/' and '=' survive in a query string. For example, "a" becomes
	        // "YQ==" after the first pass.
	        return EncodeUri(EncodeBase64(EncodeBase64(EncodeBase64(value))));
        }

        public static string DecodeAntiBypass(string value) {
	        if (value == null) {
		        return "";
	        }
	        try {
		        return DecodeBase64(DecodeBase64(DecodeBase64(DecodeUri(value))));
	        } catch (Exception e) {
		        // Any failure in the decoding chain is rethrown as FormatException carrying the
		        // input, with the original exception as the inner one.
		        throw new FormatException($"Failed to decode anti-bypass value: {value}", e);
	        }
        }
    }
}
