/*
 * Percent-encodes and decodes text at the UTF-8 byte level in IIS style, with space written as
 * '+'. Encoding keeps only A-Z, a-z, 0-9 and the characters - _ . ~ unescaped. Decoding turns each
 * '+' into a space and each valid %XX into its byte, then rebuilds the string from the collected
 * bytes. Null or empty input gives an empty string in both directions.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace BotManagerDotNetAgent.Utils {
    public static class UrlEncoder {
        public static string UrlEncode(string value) {
            if (string.IsNullOrEmpty(value)) {
                return string.Empty;
            }

            var builder = new StringBuilder();
            // Convert string to byte array (UTF-8)
            var bytes = Encoding.UTF8.GetBytes(value);

            foreach (var b in bytes) {
                // Bytes of 0x80 and above cast to chars that are neither safe nor a space, so each
                // non-ASCII character is escaped byte by byte: "é" (UTF-8 C3 A9) becomes "%C3%A9".
                char c = (char)b;
                // Characters that don't need encoding in IIS
                if (IsSafeCharacter(c)) {
                    builder.Append(c);
                }
                // Space is encoded as '+' (IIS style)
                else if (c == ' ') {
                    builder.Append('+');
                }
                // All other characters are percent-encoded
                else {
                    // The hex is upper-cased and padded to two digits, so byte 10 gives "%0A".
                    builder.Append("%" + Convert.ToString(b, 16).ToUpper(System.Globalization.CultureInfo.InvariantCulture).PadLeft(2, '0'));
                }
            }
            return builder.ToString();
        }

        public static string UrlDecode(string value) {
            if (string.IsNullOrEmpty(value)) {
                return string.Empty;
            }

            var builder = new List<byte>();
            // Work on the UTF-8 bytes, so that percent-encoded multi-byte characters decode whole
            var bytes = Encoding.UTF8.GetBytes(value);
            int length = bytes.Length;

            for (int i = 0; i < length; i++) {
                char c = (char)bytes[i];

                // A literal '+' always decodes to a space, so a real plus must arrive as "%2B". An
                // escape needs two characters after the '%'. A trailing "%4" or a non-hex "%G1"
                // keeps the '%' literally and copies the rest unchanged.
                if (c == '+') {
                    // '+' is space in IIS
                    builder.Add((byte)' ');
                } else if (c == '%' && i + 2 < length) {
                    // Percent-encoded
                    if (int.TryParse(Encoding.ASCII.GetString(bytes, i + 1, 2), 
                                    System.Globalization.NumberStyles.HexNumber, 
                                    System.Globalization.CultureInfo.InvariantCulture, 
                                    out int val)) {
                        builder.Add((byte)val);
                        i += 2;
                    } else {
                        builder.Add(bytes[i]);
                    }
                } else {
                    builder.Add(bytes[i]);
                }
            }
            // The collected bytes are decoded as UTF-8, so "%C3%A9" yields "é". Byte sequences
            // that are not valid UTF-8 become replacement characters.
            return Encoding.UTF8.GetString(builder.ToArray());
        }

        // Safe characters that don't need encoding (IIS-like)
        private static bool IsSafeCharacter(char c) {
            return (c >= 'A' && c <= 'Z') ||
                   (c >= 'a' && c <= 'z') ||
                   (c >= '0' && c <= '9') ||
                   c == '-' || c == '_' || c == '.' || c == '~';
        }
    }
}
