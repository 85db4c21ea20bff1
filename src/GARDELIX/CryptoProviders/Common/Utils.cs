/*
 * Converts between PEM text and DER bytes, encodes dotted OIDs as DER, and builds hex SHA-1
 * fingerprints and random strings. der2pem wraps base64 at a given width, and pem2der reads it
 * back because Convert.FromBase64String skips the line breaks. oid2bytes packs each arc into
 * base-128 groups, and oid2der only reformats those bytes as hex. Fingerprint reuses
 * ByteArrayToString for its upper-case hex. The methods share no state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GARDELIX.CryptoProviders.Common
{
    /// <summary>
    /// Общие преобразования: PEM и DER, OID, отпечатки, случайные строки.
    /// </summary>
    [ComVisible(false)]
    public static class Utils
    {
        /// <summary>
        /// Decodes the base64 between "-----BEGIN label-----" and "-----END label-----".
        /// </summary>
        public static byte[] pem2der(string pem, string label)
        {
            string begin = "-----BEGIN " + label + "-----";
            string end = "-----END " + label + "-----";
            int start = pem.IndexOf(begin);
            // The end marker is searched from the BEGIN position, so an END that comes before
            // BEGIN is not matched. A missing BEGIN gives -1, and both cases reach the throw.
            int stop = start < 0 ? -1 : pem.IndexOf(end, start);
            if (stop < 0)
            {
                throw new FormatException("Нет блока PEM " + label);
            }
            start += begin.Length;
            // FromBase64String ignores white space inside the block, so the line-wrapped output of
            // der2pem decodes as it is.
            return Convert.FromBase64String(pem.Substring(start, stop - start));
        }

        public static string der2pem(byte[] der, string label, int lineLength)
        {
            string b64 = Convert.ToBase64String(der);
            StringBuilder sb = new StringBuilder("-----BEGIN " + label + "-----\n");
            // Each pass adds up to lineLength characters. For example, 136 base64 characters at
            // width 64 give lines of 64, 64 and 8.
            for (int i = 0; i < b64.Length; i += lineLength)
            {
                sb.Append(b64.Substring(i, Math.Min(lineLength, b64.Length - i))).Append('\n');
            }
            return sb.Append("-----END " + label + "-----\n").ToString();
        }

        /// <summary>
        /// Upper-case hex SHA-1 with no separators, 40 characters.
        /// </summary>
        public static string Fingerprint(byte[] data)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return ByteArrayToString(sha1.ComputeHash(data));
            }
        }

        public static byte[] Base64Decode(string s)
        {
            return s == null ? null : Convert.FromBase64String(s);
        }

        public static string ByteArrayToString(byte[] bytes)
        {
            // BitConverter gives "2A-85-03", and removing the dashes leaves "2A8503".
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public static string GenerateRandomString(int length, string alphabet)
        {
            byte[] random = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            StringBuilder sb = new StringBuilder(length);
            foreach (byte b in random)
            {
                // Each random byte picks one character by its remainder. With a 10-character
                // alphabet, byte 237 picks index 7.
                sb.Append(alphabet[b % alphabet.Length]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Раздел реестра компьютера с сертификатами и списками отзыва УЦ.
        /// </summary>
        public static RegistryKey GetCARegistryKey()
        {
            // CreateSubKey opens the key, or creates it when it is absent. The returned key stays
            // open and is the caller's to dispose.
            return Registry.LocalMachine.CreateSubKey(Shared.RegKeyPath + "\\CA");
        }

        /// <summary>
        /// Keeps head characters and tail characters around "...", so "0123456789" with 2 and 2
        /// gives "01...89". Null stays null.
        /// </summary>
        public static string TruncateString(string s, int head, int tail)
        {
            if (s == null || s.Length <= head + tail)
            {
                return s;
            }
            return s.Substring(0, head) + "..." + s.Substring(s.Length - tail);
        }

        /// <summary>
        /// DER encoding of an OID: "1.2.643" gives 2A 85 03, and 06 03 2A 85 03 with the tag.
        /// </summary>
        public static byte[] oid2bytes(string oid, bool withTag)
        {
            string[] parts = oid.Split('.');
            List<byte> body = new List<byte>();
            for (int i = 1; i < parts.Length; i++)
            {
                ulong arc = ulong.Parse(parts[i]);
                if (i == 1)
                {
                    // The first two arcs are merged into one value, 40*X+Y. For "1.2.643" the
                    // first byte is 40+2 = 42 = 0x2A.
                    arc += 40 * ulong.Parse(parts[0]);
                }
                List<byte> septets = new List<byte> { (byte)(arc & 0x7F) };
                for (arc >>= 7; arc > 0; arc >>= 7)
                {
                    // Higher 7-bit groups are put in front, with bit 8 set on every group but the
                    // last. For example, 643 = 5*128+3 gives 85 03.
                    septets.Insert(0, (byte)(0x80 | (arc & 0x7F)));
                }
                body.AddRange(septets);
            }
            if (withTag)
            {
                // Tag 06 and one length byte equal to the body's byte count are put before the
                // body.
                body.InsertRange(0, new byte[] { 0x06, (byte)body.Count });
            }
            return body.ToArray();
        }

        /// <summary>
        /// The bytes of oid2bytes as colon-separated hex pairs, e.g. "2A:85:03".
        /// </summary>
        public static string oid2der(string oid, bool withTag)
        {
            return BitConverter.ToString(oid2bytes(oid, withTag)).Replace("-", ":");
        }
    }
}
