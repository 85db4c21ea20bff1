/*
 * Unit tests for the parts that need no browser session: reading the request template into
 * CSRData, the PEM, DER and OID helpers in Utils, the name values of CertificateParser, saving a
 * container, the KPMatch byte search, MaskedBuffer and the per-user PasswordCache. The Buffer
 * helper builds a MaskedBuffer from the UTF-8 bytes of a text, one Append per byte, and
 * CryptoProTests and MessageProTests use it too. Each test builds its own objects. Only
 * ContainerWithoutAUserIsPersisted writes stored state, and it calls Destroy on the container it
 * saved.
 */
using System;
using System.Linq;
using System.Text;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Passwords;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CSRDataReadsTheRequestTemplate()
        {
            // An unknown Flag is added inside BasicKeyUsage, so the parse must skip it and not
            // fail: only the two known usages are expected below.
            CSRData csr = new CSRData(Samples.CsrXml().Replace("</BasicKeyUsage>", "<Flag>noSuchFlag</Flag></BasicKeyUsage>"));

            // Assert.Equal compares the key sequences in order, so distinguishedName must keep the
            // order the template gives.
            Assert.Equal(new[] { "2.5.4.6", "2.5.4.10", "2.5.4.3", "1.2.643.3.131.1.1" }, csr.distinguishedName.Keys);
            // The Cyrillic value shows that non-ASCII template text is read intact.
            Assert.Equal("Организация", csr.Organization);
            Assert.Equal(new[] { BasicKeyUsages.digitalSignature, BasicKeyUsages.nonRepudiation }, csr.basicKeyUsage.usages.ToArray());
            Assert.True(csr.basicKeyUsage.critical);
            Assert.Equal(new[] { "1.3.6.1.5.5.7.3.2", "1.3.6.1.5.5.7.3.4" }, csr.extendedKeyUsage.usages);
            Assert.False(csr.extendedKeyUsage.critical);
            Assert.Equal(new[] { "1.2.643.100.113.1" }, csr.certificatePolicies.policies);
            Assert.True(csr.basicConstraints.critical);
            Assert.False(csr.basicConstraints.ca);
            Assert.Equal("1.2.643.7.1.2.1.2.1", csr.keyParametersId);
            Assert.Equal("1.2.643.7.1.1.3.3", csr.signatureAlgorithmId);
        }

        [Fact]
        public void CSRDataRefusesATemplateWithoutASection()
        {
            // Removing the whole BasicConstraints section, or renaming the SignAlgorithm element,
            // makes the constructor throw NullReferenceException. A change in how the parser
            // reports a missing section breaks these assertions.
            Assert.Throws<NullReferenceException>(() => new CSRData(Samples.CsrXml().Replace("<BasicConstraints ca='false' critical='true'/>", "")));
            Assert.Throws<NullReferenceException>(() => new CSRData(Samples.CsrXml().Replace("SignAlgorithm", "Other")));
        }

        [Fact]
        public void UtilsConvertsPemAndFingerprints()
        {
            byte[] certificate = Convert.FromBase64String(Samples.Certificate);
            string pem = Utils.der2pem(certificate, "CERTIFICATE", 64);

            // der2pem wraps the base64 at the given width, here 64, uses LF line ends and puts a
            // newline after the END line. The first two 64-character lines are checked literally.
            Assert.StartsWith("-----BEGIN CERTIFICATE-----\n" + Samples.Certificate.Substring(0, 64) + "\n" + Samples.Certificate.Substring(64, 64) + "\n", pem);
            Assert.EndsWith("\n-----END CERTIFICATE-----\n", pem);
            // pem2der must skip text before the BEGIN line and accept CRLF line ends, and still
            // return the original DER bytes.
            Assert.Equal(certificate, Utils.pem2der("garbage\r\n" + pem.Replace("\n", "\r\n"), "CERTIFICATE"));
            // A label that does not match the armour gives FormatException, not null.
            Assert.Throws<FormatException>(() => Utils.pem2der(pem, "CERTIFICATE REQUEST"));
            Assert.Equal(Samples.CertificateId, Utils.Fingerprint(certificate));
            // Base64Decode turns the sample request into DER before it is fingerprinted, and it
            // passes a null through as null.
            Assert.Equal(Samples.RequestId, Utils.Fingerprint(Utils.Base64Decode(Samples.Request)));
            Assert.Null(Utils.Base64Decode(null));
            // TruncateString keeps 2 leading and 2 trailing characters and joins them with "...":
            // "0123456789" becomes "01" + "..." + "89".
            Assert.Equal("01...89", Utils.TruncateString("0123456789", 2, 2));
            Assert.Null(Utils.TruncateString(null, 2, 2));
        }

        [Fact]
        public void UtilsEncodesOidsAsInTheCertificate()
        {
            byte[] certificate = Convert.FromBase64String(Samples.Certificate);
            // The signature algorithm 1.2.643.7.1.1.3.3 and the key algorithm 1.2.643.7.1.1.1.1.
            Assert.True(KPMatch.indexOf(certificate, Utils.oid2bytes("1.2.643.7.1.1.3.3", true)) > 0);
            // indexOf returns -1 when there is no match. An OID can never begin at offset 0 of a
            // certificate, so "> 0" means "found".
            Assert.True(KPMatch.indexOf(certificate, Utils.oid2bytes("1.2.643.7.1.1.1.1", true)) > 0);
            // Without the tag, the first two arcs give 1*40+2 = 42 = 0x2A. 840 = 6*128+72 gives 86
            // 48. 113549 = 6*16384 + 119*128 + 13 gives 86 F7 0D. The last three arcs are single
            // bytes.
            Assert.Equal(new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x09, 0x01 }, Utils.oid2bytes("1.2.840.113549.1.9.1", false));
            // oid2der gives colon-separated uppercase hex. With true it adds the 06 tag and the
            // content length, also 06. Here 643 = 5*128+3 gives 85 03, 100 gives 64 and 113 gives
            // 71.
            Assert.Equal("06:06:2A:85:03:64:71:01", Utils.oid2der("1.2.643.100.113.1", true));
            // Without the tag: 2A, then 85 03 for 643, 02, 02, 23 for 35 and 01.
            Assert.Equal("2A:85:03:02:02:23:01", Utils.oid2der("1.2.643.2.2.35.1", false));
        }

        [Fact]
        public void CertificateParserKeepsEveryNameValue()
        {
            // Subject: CN=C:\keys, OU=Отдел 1, OU=Отдел 2.
            CertificateParser parser = new CertificateParser(Convert.FromBase64String("MIIB2DCCAX2gAwIBAgIUCP9HrFHl/2dXdgvNghKHnIyIqPgwCgYIKoZIzj0EAwIwQDEQMA4GA1UEAwwHQzpca2V5czEVMBMGA1UECwwM0J7RgtC00LXQuyAxMRUwEwYDVQQLDAzQntGC0LTQtdC7IDIwIBcNMjYxMjE0MDYzMTQ1WhgPMjEyNjExMjAwNjMxNDVaMEAxEDAOBgNVBAMMB0M6XGtleXMxFTATBgNVBAsMDNCe0YLQtNC10LsgMTEVMBMGA1UECwwM0J7RgtC00LXQuyAyMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEYqlj8eajcBgbI2iZaZ+hzc6yl17f9VETyFhF3QQOwZLZibBxDhOMgVsYWcSqKcz3tddZI7lA32smE6+1qYOreaNTMFEwHQYDVR0OBBYEFJL317mMxGnY2RaIpL9R9qniqX8CMB8GA1UdIwQYMBaAFJL317mMxGnY2RaIpL9R9qniqX8CMA8GA1UdEwEB/wQFMAMBAf8wCgYIKoZIzj0EAwIDSQAwRgIhAKStWU+gEVg9CqXwxwBd5Fa+az4Kkwenlp5nJQ7KqtppAiEAnOLHPn36kDGebfmAtRN4rbA3g13Q1cKHt62pJHlz450="));
            // LoadKey reads DN as a JSON array.
            JToken[] dn = JObject.Parse("{DN:[" + parser.DN + "]}")["DN"].ToArray();
            // The backslash in the common name must be escaped in DN, or the JSON parse on the
            // line above would fail.
            Assert.Equal("C:\\keys", parser.CommonName);
            Assert.Contains(dn, d => (string)d["OIDCODE"] == "commonName" && (string)d["VALUE"] == "C:\\keys");
            // The two OU values end up in one entry joined with ", ", so a repeated attribute
            // keeps every value, not only the last.
            Assert.Contains(dn, d => (string)d["OIDCODE"] == "organizationalUnitName" && (string)d["VALUE"] == "Отдел 1, Отдел 2");
        }

        [Fact]
        public void ContainerWithoutAUserIsPersisted()
        {
            // The container gets the user id "NOUSER" and slot 0. The test checks that Persist
            // writes the CryptoProviderType item even then.
            CryptoContainer container = new CryptoContainer(CryptoProviderType.MessagePro4, "NOUSER", 0);
            container.Persist();
            Assert.True(container.ItemExists("CryptoProviderType"));
            container.Destroy();
        }

        [Fact]
        public void KPMatchFindsTheFirstMatchFromAnOffset()
        {
            // Offsets: "ABABABC" takes 0–6 and the space 7, the first "-----BEGIN" starts at 8, "
            // X" takes 18–19, and the second "-----BEGIN" starts at 20.
            byte[] data = Encoding.ASCII.GetBytes("ABABABC -----BEGIN X-----BEGIN");
            byte[] begin = Encoding.ASCII.GetBytes("-----BEGIN");

            // The partial match ABAB at offset 0 fails on its fifth byte. The search must fall
            // back to the match at 2 and must not skip past it.
            Assert.Equal(2, KPMatch.indexOf(data, Encoding.ASCII.GetBytes("ABABC")));
            Assert.Equal(8, KPMatch.indexOf(data, begin));
            // The start offset 9 skips the match at 8, and the result 20 counts from the start of
            // data, not from the offset.
            Assert.Equal(20, KPMatch.indexOf(data, begin, 9));
            Assert.Equal(-1, KPMatch.indexOf(data, Encoding.ASCII.GetBytes("ABD")));
            // Empty data gives -1, the same as no match.
            Assert.Equal(-1, KPMatch.indexOf(new byte[0], begin));
        }

        /// <summary>
        /// The UTF-8 bytes of the text in a masked buffer.
        /// </summary>
        internal static MaskedBuffer Buffer(string text)
        {
            MaskedBuffer buffer = new MaskedBuffer();
            // Each byte of the UTF-8 form is appended separately, so a Cyrillic letter adds two
            // bytes and Length counts bytes, not characters.
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                buffer.Append(b);
            }
            return buffer;
        }

        [Fact]
        public void MaskedBufferKeepsTheTypedText()
        {
            // 300 + 6 = 306 bytes. Remove(3) drops "ret" from the end, leaving 303 bytes that end
            // in "xsec".
            MaskedBuffer buffer = Buffer(new string('x', 300) + "secret");
            buffer.Remove(3);
            Assert.Equal(303, buffer.Length());
            Assert.EndsWith("xsec", buffer.CopyText());

            // The copy compares equal at first. After one byte is appended to it, it no longer
            // does, so the two buffers do not share storage.
            MaskedBuffer copy = buffer.Copy();
            Assert.True(copy.Compare(buffer));
            copy.Append((byte)'!');
            Assert.False(copy.Compare(buffer));
            // Buffers of the same length with one different byte compare unequal.
            Assert.False(Buffer("abc").Compare(Buffer("abd")));

            MaskedBuffer part = new MaskedBuffer();
            // Append(source, 3) takes only the first 3 bytes of "12345".
            part.Append(Buffer("12345"), 3);
            Assert.Equal("123", part.CopyText());

            // Removing 4 bytes from a 3-byte buffer throws exactly System.Exception. Assert.Throws
            // needs that exact type, so a subclass would fail this test.
            Assert.Throws<Exception>(() => part.Remove(4));
            // Remove with no count empties the buffer.
            part.Remove();
            Assert.True(part.isEmpty);
        }

        [Fact]
        public void PasswordCacheKeepsTheSamePasswordAndEvictsAnother()
        {
            PasswordCache cache = new PasswordCache();
            cache.StorePassword("u1", Buffer("one"));
            MaskedBuffer stored = cache.GetPassword("u1");
            Assert.Equal("one", stored.CopyText());

            // The same text is stored again after a reader has taken a copy.
            cache.StorePassword("u1", Buffer("one"));
            // Each reader gets its own copy: disposing it leaves the cached password.
            stored.Dispose();
            Assert.Equal("one", cache.GetPassword("u1").CopyText());

            // A different password for the same user replaces the cached one.
            cache.StorePassword("u1", Buffer("two"));
            Assert.Equal("two", cache.GetPassword("u1").CopyText());

            cache.Evict("u1");
            // A user who was never stored also gives null.
            Assert.Null(cache.GetPassword("u1"));
            Assert.Null(cache.GetPassword("u2"));
        }
    }
}
