/*
 * Orders strings by splitting each one into runs of digits and runs of non-digits, then comparing
 * the runs pairwise so that digit runs compare by value. For example, "file9" sorts before
 * "file10", and "2.4.10" sorts after "2.4.9". InChunk decides where one run ends. Compare walks
 * both strings in step, one run at a time, and returns at the first run that differs.
 */
namespace Zensavo
{
    public class AlphaNumericComparator<T> : System.Collections.Generic.IComparer<T>
    {
        private enum ChunkType { Alphanumeric, Numeric }

        /// <summary>
        /// Returns true when ch is the same kind (digit or non-digit) as otherCh, the first
        /// character of the run being built, so the run continues.
        /// </summary>
        private bool InChunk(char ch, char otherCh)
        {
            var type = ChunkType.Alphanumeric;

            if (char.IsDigit(otherCh))
                type = ChunkType.Numeric;

            if ((type == ChunkType.Alphanumeric && (char.IsDigit(ch)))
                || (type == ChunkType.Numeric && !char.IsDigit(ch)))
            {
                return false;
            }

            return true;
        }

        public int Compare(T x, T y)
        {
            // Any pair that is not two strings compares as equal.
            if (!(x is string s1) || !(y is string s2))
            {
                return 0;
            }

            var thisMarker = 0;
            var thatMarker = 0;
            while ((thisMarker < s1.Length) || (thatMarker < s2.Length))
            {
                // When all earlier runs matched, the string that runs out first sorts first: "a"
                // against "a1" gives -1.
                if (thisMarker >= s1.Length)
                    return -1;
                else if (thatMarker >= s2.Length)
                    return 1;
                var thisCh = s1[thisMarker];
                var thatCh = s2[thatMarker];

                var thisChunk = new System.Text.StringBuilder();
                var thatChunk = new System.Text.StringBuilder();

                // The first character of a run is always taken; after that, characters are added
                // while they match its kind, and thisCh is refreshed only while still in range.
                while ((thisMarker < s1.Length) && (thisChunk.Length == 0 || InChunk(thisCh, thisChunk[0])))
                {
                    thisChunk.Append(thisCh);
                    thisMarker++;

                    if (thisMarker < s1.Length)
                    {
                        thisCh = s1[thisMarker];
                    }
                }

                while ((thatMarker < s2.Length) && (thatChunk.Length == 0 || InChunk(thatCh, thatChunk[0])))
                {
                    thatChunk.Append(thatCh);
                    thatMarker++;

                    if (thatMarker < s2.Length)
                    {
                        thatCh = s2[thatMarker];
                    }
                }

                var result = 0;
                // If both chunks contain numeric characters, sort them numerically
                if (char.IsDigit(thisChunk[0]) && char.IsDigit(thatChunk[0]))
                {
                    // Digit runs are parsed as Int32, so "007" equals "7"; Convert.ToInt32 throws
                    // OverflowException for a run beyond the int range.
                    var thisNumericChunk = System.Convert.ToInt32(thisChunk.ToString());
                    var thatNumericChunk = System.Convert.ToInt32(thatChunk.ToString());

                    if (thisNumericChunk < thatNumericChunk)
                    {
                        result = -1;
                    }

                    if (thisNumericChunk > thatNumericChunk)
                    {
                        result = 1;
                    }
                }
                else
                {
                    // Text runs, and a digit run against a text run, are compared with
                    // string.CompareTo, which is culture-sensitive.
                    result = thisChunk.ToString().CompareTo(thatChunk.ToString());
                }

                if (result != 0)
                    return result;
            }
            return 0;
        }
    }

}
