/*
 * Builds lowercase identifiers of the form "<ms>-<µs><12 random chars>". The parts are the base-36
 * text of the Unix time in milliseconds, the microseconds elapsed since the class's stopwatch
 * started, and the bit patterns of two random doubles.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace BotManagerDotNetAgent.Utils {
    public class UUIDUtils {
        private const string DIGITS = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private static readonly Stopwatch Stopwatch = Stopwatch.StartNew();

        public static string GenerateUuid() {
            // Part 1: Current time in milliseconds (base 36)
            string firstPart = ToBase36(UnixTimeMilliseconds());

            // Part 2: Elapsed time in microseconds (base 36)
            string secondPart = ToBase36((long)(Stopwatch.Elapsed.TotalMilliseconds * 1000));

            // Part 3: Random values in base 36, trimmed to 12 characters
            Random rand = new Random();
            // NextDouble returns a value in [0, 1), so its sign bit is clear and the bit pattern
            // is non-negative, as ToBase36 requires.
            string thirdPart = (ToBase36(BitConverter.DoubleToInt64Bits(rand.NextDouble())) +
                                ToBase36(BitConverter.DoubleToInt64Bits(rand.NextDouble()))).Substring(0, 12);

            return $"{firstPart}-{secondPart}{thirdPart}".ToLower();
        }

        private static long UnixTimeMilliseconds() {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        private static string ToBase36(long value) {
            if (value < 0) throw new ArgumentException("Value must be non-negative.");

            StringBuilder result = new StringBuilder();
            // The do-while emits at least one digit, so 0 becomes "0". For 71, the remainder 71 %
            // 36 = 35 gives 'Z' and then 1 gives '1', read as "1Z".
            do {
                result.Insert(0, DIGITS[(int)(value % 36)]);
                value /= 36;
            } while (value > 0);

            return result.ToString();
        }
    }
}
