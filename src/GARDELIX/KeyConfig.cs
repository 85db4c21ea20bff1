/*
 * Describes a signing key, built either from an INI config file or from an X.509 certificate. The
 * file constructor reads the user from the "info" section and the key details from the "key"
 * section. For that kind of key, IsUKEP is false and there is no parser. The certificate
 * constructor derives its identifiers from the thumbprint, builds a display name from the parsed
 * name fields and sets IsUKEP. IsUKEP, Parser and ConfigFileName are getter-only, so the
 * parameterless constructor leaves them at false and null. No constructor sets LegacyUserId.
 */
using GARDELIX.CryptoProviders.Common;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace GARDELIX
{
    [ComVisible(false)]
    public class KeyConfig
    {
        public string UserId { get; set; }
        public string LegacyUserId { get; set; }
        public string UserName { get; set; }

        public string KeyId { get; set; }
        public string KeyCryptoProviderType { get; set; }
        public string KeyLocation { get; set; }
        public string KeySerial { get; set; }
        public string KeySlot { get; set; }

        public bool IsUKEP { get; }
        public CertificateParser Parser { get; }

        public string ConfigFileName { get; }

        public KeyConfig(string FileName)
        {
            ConfigFileName = FileName;

            CryptoProviders.IniFile iniFile = new CryptoProviders.IniFile(ConfigFileName);
            UserId = iniFile.IniReadValue("info", "user_id");
            UserName = iniFile.IniReadValue("info", "user_name");
            KeyId = iniFile.IniReadValue("key", "id");
            KeyCryptoProviderType = iniFile.IniReadValue("key", "type");
            KeyLocation = iniFile.IniReadValue("key", "location");
            KeySerial = iniFile.IniReadValue("key", "serial");
            KeySlot = iniFile.IniReadValue("key", "slot");

            IsUKEP = false;
            Parser = null;
        }

        public KeyConfig(X509Certificate2 certificate)
        {
            ConfigFileName = null;

            // Example: thumbprint "ab12cd34…" gives UserId "UAB12CD". KeyId below takes the same
            // six characters without ToUpper.
            UserId = "U" + certificate.Thumbprint.Substring(0, 6).ToUpper();

            CertificateParser certificateParser = new CertificateParser(certificate);

            string userName = "";
            // Both names present gives "F (C)", where F is the full name and C the common name.
            // Only one present gives that one alone. Neither gives an empty string.
            if (certificateParser.CommonName != null && certificateParser.CommonName.Length > 0)
                userName = certificateParser.CommonName;
            if (certificateParser.FIO != null && certificateParser.FIO.Length > 0)
            {
                if (userName.Length > 0)
                    userName = certificateParser.FIO + " (" + userName + ")";
                else
                    userName = certificateParser.FIO;
            }
            UserName = userName;

            Parser = certificateParser;

            KeySerial = certificate.Thumbprint;
            KeyId = "U" + KeySerial.Substring(0, 6);

            IsUKEP = true;
        }

        public KeyConfig()
        {
        }
    }
}
