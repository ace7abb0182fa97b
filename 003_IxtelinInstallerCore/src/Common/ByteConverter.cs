/*
 * Converts between byte counts and short size strings using powers of 1024, where a suffix's
 * position in FormatSuffixes is its exponent. Format rounds to one decimal place, and TryParse
 * reads the number that comes before the first known unit.
 */
using System;

namespace Ixtelin.Installer.Core.Common
{
    public class ByteConverter
    {
        private static readonly String[] FormatSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        public static string Format(long value)
        {
            if (value < 0)
            {
                return "-" + Format(-value);
            }

            if (value == 0)
            {
                return "0 " + FormatSuffixes[0];
            }
            
            // The floor of the base-1024 logarithm picks the unit, and 1L << (index * 10) is 1024
            // to that power. For 1536, the index is 1 and 1536 / 1024 = 1.5, which gives "1.5 KB".
            var suffixIndex = (int)Math.Log(value, 1024.0);
            var roundedValue = Math.Round(value / (decimal)(1L << (suffixIndex * 10)), 1);
            return string.Format("{0} {1}", roundedValue, FormatSuffixes[suffixIndex]); 
        }

        public static bool TryParse(string sizeStr, out long bytes)
        {
            bytes = 0;
            if (string.IsNullOrWhiteSpace (sizeStr))
            {
                return false;
            }
            var index = -1;
            var sizeWithoutUnit = string.Empty;

            // find unit 
            for (int suffixIndex = 0; suffixIndex < FormatSuffixes.Length; suffixIndex++)
            {
                var unit = FormatSuffixes[suffixIndex];
                var unitIndex = sizeStr.IndexOf(unit);
                // Suffixes are tried in table order, and the first one found at position 1 or
                // later wins. "2 MB" gives index 2 and 2 × 1024² = 2097152 bytes; the cast below
                // drops any fractional byte.
                if (unitIndex >= 1)
                {
                    index = suffixIndex;
                    sizeWithoutUnit = sizeStr.Substring(0, unitIndex).Trim();
                    break;
                }              
            }

            if (index >= 0 && Double.TryParse(sizeWithoutUnit, out double value))
            {
                bytes =  (long)(value * Math.Pow(1024, index));
                return true;
            }

            return false;
        }
    }
}
