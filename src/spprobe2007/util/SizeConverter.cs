/*
 * Converts a byte count to megabytes or kilobytes at 1024 per step, rounded to two decimals with
 * banker's rounding; for example, 1572864 bytes gives 1.5 MB.
 */
using System;

namespace util
{
    class SizeConverter
    {
        public static double ConvertBytesToMB(long bytes)
        {
            double result = bytes / 1024f / 1024f;
            return Math.Round(result, 2, MidpointRounding.ToEven);
        }
        
        public static double ConvertBytesToKB(long bytes)
        {
            double result = bytes / 1024f;
            return Math.Round(result, 2, MidpointRounding.ToEven);
        }

    }
}
