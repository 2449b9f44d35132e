// Stand-in for the maker's base library (ETS.Base): text conversions.
using System.Globalization;
using System.Text.RegularExpressions;

namespace ETS.Base.Utils
{
    /// <summary>
    /// Converts user-entered text to numbers.
    /// </summary>
    public static class ConvertUtils
    {
        static readonly Regex sFrequency = new Regex(@"^\s*([0-9.]+)\s*([kmg]?)\s*(hz)?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads a frequency in Hz: a number in invariant culture, optionally followed by a prefix
        /// k, M or G and/or the unit Hz, in any case and with or without spaces. "1.5 MHz" gives
        /// 1500000 and "900k" gives 900000. Returns false, with hz 0, for empty or other text.
        /// </summary>
        public static bool FreqToDouble(string text, out double hz)
        {
            hz = 0;
            Match match = sFrequency.Match(text ?? "");
            if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out hz))
            {
                return false;
            }
            switch (match.Groups[2].Value.ToLowerInvariant())
            {
                case "k":
                    hz *= 1e3;
                    break;
                case "m":
                    hz *= 1e6;
                    break;
                case "g":
                    hz *= 1e9;
                    break;
            }
            return true;
        }
    }
}
