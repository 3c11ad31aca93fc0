/*
 * Keeps only the digit characters of a string, e.g. "v12a3" gives "123".
 */
using System.Linq;

namespace EvnoLio
{
    public static class VariantDataHelper {
        public static string StripLetters(string str)
        {
            return new string(str.Where(c => char.IsDigit(c)).ToArray());
        }
    }
}
