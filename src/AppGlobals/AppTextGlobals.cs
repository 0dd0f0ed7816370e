using System;

namespace AppGlobals
{
    /// <summary>
    /// Text conversions that return the caller's default instead of throwing on text that does not parse.
    /// </summary>
    public static class AppTextGlobals
    {
        public static int ConvertStringToInt(string text, int defaultValue = 0)
        {
            int result;
            return int.TryParse(text, out result) ? result : defaultValue;
        }

        public static long ConvertStringToLong(string text, long defaultValue = 0)
        {
            long result;
            return long.TryParse(text, out result) ? result : defaultValue;
        }

        public static DateTime ConvertStringToDateTime(string text, DateTime defaultValue)
        {
            DateTime result;
            return DateTime.TryParse(text, out result) ? result : defaultValue;
        }
    }
}
