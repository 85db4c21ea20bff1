/*
 * Finds the first occurrence of a byte pattern in a byte array with the Knuth–Morris–Pratt
 * algorithm: computeFailure builds the prefix table, and each indexOf scans the data once and
 * returns the match's start index or -1.
 */
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders.Common
{
    [ComVisible(false)]
    public class KPMatch
    {
        /// <summary>
        /// Returns -1 for empty data; an empty pattern throws at pattern[j]. For data "xxabab" and
        /// pattern "abab" the match completes at i = 5, giving 5 - 4 + 1 = 2.
        /// </summary>
        public static int indexOf(byte[] data, byte[] pattern)
        {
            int[] failure = computeFailure(pattern);

            int j = 0;

            if (data.Length == 0)
            {
                return -1;
            }

            for (int i = 0; i < data.Length; i++)
            {
                // On a mismatch j falls back to the longest proper prefix of the pattern that is
                // also a suffix of the part matched, so no data byte is read twice.
                while (j > 0 && pattern[j] != data[i])
                    j = failure[j - 1];
                if (pattern[j] == data[i])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i - pattern.Length + 1;
                }
            }
            return -1;
        }

        /**
    * Finds the first occurrence of the pattern in the text.
    */
        public static int indexOf(byte[] data, byte[] pattern, int ofs)
        {
            int[] failure = computeFailure(pattern);

            int j = 0;

            if (data.Length == 0)
            {
                return -1;
            }

            // Scanning starts at ofs, yet the returned index is absolute within data; an ofs at or
            // past the end gives -1.
            for (int i = ofs; i < data.Length; i++)
            {
                while (j > 0 && pattern[j] != data[i])
                    j = failure[j - 1];
                if (pattern[j] == data[i])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i - pattern.Length + 1;
                }
            }
            return -1;
        }

        /**
        * Computes the failure function using a boot-strapping process,
        * where the pattern is matched against itself.
        */
        private static int[] computeFailure(byte[] pattern)
        {
            // failure[i] is the length of the longest proper prefix of pattern[0..i] that is also
            // its suffix; for "abab" it is {0, 0, 1, 2}.
            int[] failure = new int[pattern.Length];

            int j = 0;
            for (int i = 1; i < pattern.Length; i++)
            {
                while (j > 0 && pattern[j] != pattern[i])
                    j = failure[j - 1];
                if (pattern[j] == pattern[i])
                {
                    j++;
                }
                failure[i] = j;
            }

            return failure;
        }
    }
}
