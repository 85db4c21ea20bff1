using System.IO;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// A throw-away GOST certification authority and CMS check, through the openssl command line
    /// with Debian's GOST engine.
    /// </summary>
    static class TestCA
    {
        private static readonly string dir = Host.TempDir();
        private static int serial;

        static TestCA()
        {
            Host.Run("openssl", $"req -x509 -engine gost -newkey gost2012_256 -pkeyopt paramset:A -nodes -days 30 -subj /CN=TestCA -keyout {dir}/ca.key -out {dir}/ca.pem");
        }

        public static string Issue(string requestPem)
        {
            string name = Path.Combine(dir, "r" + (++serial));
            File.WriteAllText(name + ".req", requestPem);
            Host.Run("openssl", $"x509 -req -engine gost -days 30 -set_serial {serial} -in {name}.req -CA {dir}/ca.pem -CAkey {dir}/ca.key -out {name}.pem");
            return File.ReadAllText(name + ".pem");
        }

        /// <summary>
        /// The subject of a PEM request, after checking its self-signature.
        /// </summary>
        public static string RequestSubject(string requestPem)
        {
            return Host.Run("openssl", "req -engine gost -verify -noout -subject -nameopt utf8,sep_comma_plus", requestPem);
        }

        /// <summary>
        /// Passes when the detached DER CMS signature verifies over the data; returns the
        /// thumbprint of the signer's certificate.
        /// </summary>
        public static string Verify(byte[] signature, byte[] data)
        {
            string name = Path.Combine(dir, "s" + (++serial));
            File.WriteAllBytes(name + ".sig", signature);
            File.WriteAllBytes(name + ".dat", data);
            Host.Run("openssl", $"cms -verify -engine gost -binary -noverify -inform DER -in {name}.sig -content {name}.dat -out /dev/null -signer {name}.pem");
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(name + ".pem").Thumbprint;
        }
    }
}
