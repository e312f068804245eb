/*
 * Joins the words split on non-letters and non-digits, each capitalized: "red_Spade-1" gives
 * "RedSpade1".
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Elvavex.Helpers
{
    public static class StringHelper
    {
        public static string FormatAsClassname(string text) =>
            string.Concat(Regex.Split(text, @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).Select(w => char.ToUpper(w[0]) + w.Substring(1)));
    }
}
