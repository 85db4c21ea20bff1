/*
 * Manages file-based key containers through a native library wrapper, where each container is a
 * directory holding key, certificate, request and "serial" files. location2path resolves a
 * container to its directory, and LoadPSE accepts that directory only when its serial file matches
 * the container. Each operation wraps its library calls in PKCS7Init and PKCS7Final.
 * GenerateKeyPair writes a pending keyn.der, MakeCertificateRequest builds req.pem from it, and
 * StoreCertificate checks the issued certificate against it and promotes it to key.der and
 * cert.pem, which SignData and ChangePrivateKeyPassword then use. Library password callbacks read
 * the newPassword and currentPassword fields, so these must be filled before the call that
 * triggers them.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;

namespace GARDELIX.CryptoProviders.MessagePro
{
    [ComVisible(false)]
    public class MessagePro : ICryptoProvider
    {
        /// <summary>
        /// Describes a software provider with a single slot.
        /// </summary>
        public CryptoProviderInfo Info { get; }

        public MessagePro()
        {
            Info = new CryptoProviderInfo{
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.MessagePro4,
                Name = "Message-PRO 4"
            };

            // Init checks the library signature in the application path, whatever the current
            // working directory.
            dll = new Library();
            dllLibraryPath = Shared.GetAppPath();
            Init();
            // The delegates are kept in fields so the native library can still call them after
            // the calls that register them return. Each instance registers its own, bound to
            // itself.
            keysNewPasswordCallbackFun = new Library.KeysNewPasswordCallbackFun(KeysNewPasswordCallbackFun);
            keysPasswordCallbackFun = new Library.KeysPasswordCallbackFun(KeysPasswordCallbackFun);
        }

        /// <summary>
        /// Does nothing; each public operation already pairs PKCS7Init with PKCS7Final in its own
        /// finally block.
        /// </summary>
        public void Done()
        {
        }

        /// <summary>
        /// One library wrapper shared by every operation of this instance. dllLibraryPath is the
        /// application directory, where Init looks for mespro.dll and mespro.sig.
        /// </summary>
        private Library dll;
        private string dllLibraryPath;

        private Library.KeysNewPasswordCallbackFun keysNewPasswordCallbackFun;
        private Library.KeysPasswordCallbackFun keysPasswordCallbackFun;
        /// <summary>
        /// The core PSE files. In move mode PersistPSE carries them over one by one, and in copy
        /// mode it leaves them to PSE_Copy; in both cases a target file missing in the source is
        /// deleted.
        /// </summary>
        private static readonly string[] strFileNames = new string[] {
            "rand.opq", "kek.opq", "masks.db3", "mk.db3"
        };
        /// <summary>
        /// Key, certificate and request files that PersistPSE carries over one by one in both move
        /// and copy mode.
        /// </summary>
        private static readonly string[] strOtherFiles = new string[] {
            "keyn.der", "key.der", "cert.pem", "req.pem"
        };
        /// <summary>
        /// keyn.der holds the pending key from GenerateKeyPair until StoreCertificate promotes it
        /// to key.der, the active key that SignData, CheckPassword and ChangePrivateKeyPassword
        /// open.
        /// </summary>
        private const string strNewKeyFilename = "keyn.der";
        private const string strOldKeyFilename = "key.der";
        private const string strCertificateFilename = "cert.pem";
        /// <summary>
        /// certn.pem only exists during StoreCertificate, as a staging file for the issued
        /// certificate.
        /// </summary>
        private const string strNewCertificateFilename = "certn.pem";
        private const string strCertificateRequestFilename = "req.pem";
        /// <summary>
        /// Copies of the context password that the callbacks hand to the library. newPassword is
        /// disposed in GenerateKeyPair's finally block, while currentPassword is disposed only when
        /// the next copy replaces it.
        /// </summary>
        private MaskedBuffer newPassword = null;
        private MaskedBuffer currentPassword = null;

        /// <summary>
        /// Copies newPassword into the library's buffer of maxLength and returns its full Length,
        /// not the number of bytes copied. newPassOrAccess and reserved are ignored. newPassword
        /// must be set before the library calls this, which GenerateKeyPair does just before
        /// registering it.
        /// </summary>
        private int KeysNewPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess, IntPtr reserved)
        {
            newPassword.CopyTo(password, maxLength);
            return newPassword.Length();
        }

        /// <summary>
        /// Same as the new-password callback, but reads currentPassword, which
        /// MakeCertificateRequest and StoreCertificate set before registering it.
        /// </summary>
        private int KeysPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess, IntPtr reserved)
        {
            currentPassword.CopyTo(password, maxLength);
            return currentPassword.Length();
        }

        /// <summary>
        /// Key parameter OIDs mapped to the parameter-set names that GenerateKeyPair passes to
        /// SetNewKeysAlgorithm.
        /// </summary>
        private static readonly Dictionary<string, string> gost256Params = new Dictionary<string, string> {
            { "1.2.643.2.2.35.1", "GOST3410-2012-256-A-ParamSet" },
            { "1.2.643.2.2.36.0", "GOST3410-2012-256-XchA-ParamSet" },
        };

        private static readonly Dictionary<string, string> gost512Params = new Dictionary<string, string> {
            { "1.2.643.7.1.2.1.2.1", "GOST3410-2012-512-A-ParamSet" },
            { "1.2.643.7.1.2.1.2.2", "GOST3410-2012-512-B-ParamSet" },
        };

        /// <summary>
        /// Two-level lookup: the signature algorithm OID selects the table of key parameter OIDs
        /// allowed with it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> signatureAlgorithms = new Dictionary<string, Dictionary<string, string>> {
            { "1.2.643.7.1.1.3.2", gost256Params },
            { "1.2.643.7.1.1.3.3", gost512Params },
        };

        /// <summary>
        /// Bit values OR'ed into one mask by PrepareCertificateFields; for example,
        /// digitalSignature plus keyEncipherment gives 1 | 4 = 5.
        /// </summary>
        private static readonly Dictionary<BasicKeyUsages, int> keyUsages = new Dictionary<BasicKeyUsages, int> {
            { BasicKeyUsages.digitalSignature,  1 },
            { BasicKeyUsages.nonRepudiation,    2 },
            { BasicKeyUsages.keyEncipherment,   4 },
            { BasicKeyUsages.dataEncipherment,  8 },
            { BasicKeyUsages.keyAgreement,     16 },
            { BasicKeyUsages.keyCertSign,      32 },
            { BasicKeyUsages.cRLSign,          64 },
            { BasicKeyUsages.encipherOnly,    128 },
            { BasicKeyUsages.decipherOnly,    256 },
        };

        /// <summary>
        /// Returns null for an unknown algorithm or for a parameter set that is not listed under
        /// that algorithm. For example, "1.2.643.7.1.1.3.2" with "1.2.643.7.1.2.1.2.1" gives null,
        /// because that set is only in the 512-bit table. A null sigAlgId throws
        /// ArgumentNullException from Dictionary.
        /// </summary>
        private string getKeyParametersId(string sigAlgId, string keyParamId)
        {
            string keyParamValue = null;
            Dictionary<string, string> keyParameters;

            if (signatureAlgorithms.TryGetValue(sigAlgId, out keyParameters))
            {
                keyParameters.TryGetValue(keyParamId, out keyParamValue);
            }

            return keyParamValue;
        }

        /// <summary>
        /// An empty location, null or "." means the application directory. A bare drive such as
        /// "E:" means that drive's root. In both cases gardelix\containers\&lt;Id&gt; is appended.
        /// Any other location is used as given.
        /// </summary>
        private string location2path(CryptoContainer container)
        {

            string path = container.Location;
            string applicationDirectory = Shared.GetAppPath();

            if (path == null || path.Length == 0 || path == ".")
            {
                // For example, an application directory C:\App and Id 42 give
                // C:\App\gardelix\containers\42.
                path = Path.Combine(applicationDirectory, "gardelix", "containers", container.Id);
            }
            else if (Regex.IsMatch(path, @"^[A-z]:$"))
            {
                path = Path.Combine(path, "gardelix", "containers", container.Id);
            }

            return path;
        }

        /// <summary>
        /// When the container directory is missing, a new PSE is built in a temporary folder and
        /// moved into place by PersistPSE only after key generation succeeded. An existing
        /// directory is used in place, without the serial check that LoadPSE does.
        /// </summary>
        public void GenerateKeyPair(CryptoContext context)
        {
            try
            {
                // Initialises without a PSE path, since PSE_Generation and NewKeysGenerationEx
                // receive the path explicitly.
                dll.PKCS7Init(null);

                string psePath = location2path(context.Container);
                bool bNewPSE = false;
                string tempPSE;

                if (!Directory.Exists(psePath))
                {
                    bNewPSE = true;
                    tempPSE = CreateTempDir();
                }
                else
                {
                    tempPSE = psePath;
                }


                try
                {
                    if (bNewPSE)
                    {
                        dll.PSE_Generation(tempPSE, 0, null, 0);
                    }

                    
                    string sigAlgId = context.CertificateRequestData.signatureAlgorithmId;
                    string keyParamsId = context.CertificateRequestData.keyParametersId;
                    string keyAlgIdentifier = getKeyParametersId(sigAlgId, keyParamsId);

                    // Thrown inside the inner try, so the finally block still deletes a temporary
                    // PSE.
                    if (keyAlgIdentifier == null)
                    {
                        throw new CryptoProviderException("Недопустимая комбинация параметров алгоритма ключа");
                    }

                    dll.SetNewKeysAlgorithm(keyAlgIdentifier);

                    // Any leftover copy from an earlier call is released before it is replaced.
                    newPassword?.Dispose();
                    newPassword = context.Password.Copy();

                    dll.SetKeysNewPasswordCallbackFun(keysNewPasswordCallbackFun);
                    // The key is written to keyn.der, not key.der, so an existing active key keeps
                    // working until StoreCertificate promotes the new one.
                    dll.NewKeysGenerationEx(tempPSE, null, Path.Combine(tempPSE, strNewKeyFilename), "", null);

                    // Writes the serial file that LoadPSE checks later; for a new PSE, PersistPSE
                    // writes it again in the target.
                    File.WriteAllText(Path.Combine(tempPSE, "serial"), context.Container.Serial);

                    if (bNewPSE)
                    {
                        // PersistPSE moves the files and deletes tempPSE, so the cleanup below
                        // finds no directory after success.
                        PersistPSE(context, tempPSE);
                    }
                }
                finally
                {
                    // The field keeps pointing at the disposed copy until the next call replaces
                    // it.
                    newPassword?.Dispose();
                    // A new PSE that failed is not left behind in the temporary folder.
                    if (bNewPSE && Directory.Exists(tempPSE))
                    {
                        Directory.Delete(tempPSE, true);
                    }
                }
            }
            finally
            {
                // Runs even if deleting the temporary folder throws.
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// Called by the constructor, so a failed signature check there means no instance is
        /// created. It resets the library, runs one PKCS7Init/PKCS7Final pair, then verifies
        /// mespro.dll against mespro.sig in the application directory.
        /// </summary>
        public void Init()
        {
            dll.ClearBuffer("F752AA41");
            dll.PKCS7Init(null);
            dll.PKCS7Final();

            if (!dll.VerifyDevelopersSign(Path.Combine(dllLibraryPath, "mespro.dll"), Path.Combine(dllLibraryPath, "mespro.sig")))
            {
                throw new CryptoProviderException("Цифровая подпись СКЗИ Message-PRO не подтверждена");
            }
        }

        /// <summary>
        /// Loads the request fields into the library's request state; it must run after PKCS7Init
        /// and before MakePSECertificateRequest. The name and extensions are reset first, so values
        /// from an earlier request don't carry over.
        /// </summary>
        private void PrepareCertificateFields(CSRData csrData)
        {
            dll.SetInputCodePage(1);
            dll.SetOutputCodePage(1);
            dll.SetCertificateRequestFlags(8);
            dll.ResetDistinguishedName();
            dll.ResetExtensions();


            // Attributes are set in the dictionary's enumeration order.
            foreach (KeyValuePair<string, string> nameValue in csrData.distinguishedName)
            {
                dll.SetDistinguishedNameAttribute(nameValue.Key, nameValue.Value);
            }

            {
                int keyUsageValue = 0;

                // Usages missing from keyUsages are skipped silently. An empty list gives a mask
                // of 0, which is still passed to SetKeyUsage.
                foreach (BasicKeyUsages bku in csrData.basicKeyUsage.usages)
                {
                    int bkuValue;

                    if (keyUsages.TryGetValue(bku, out bkuValue))
                    {
                        keyUsageValue |= bkuValue;
                    }
                }

                dll.SetKeyUsage(keyUsageValue, csrData.basicKeyUsage.critical ? 1 : 0);

                // Every extended key usage and policy in a group gets that group's single critical
                // flag.
                foreach (string s in csrData.extendedKeyUsage.usages)
                {
                    dll.AddExtendedKeyUsage(s, csrData.extendedKeyUsage.critical ? 1 : 0);
                }

                foreach (string s in csrData.certificatePolicies.policies)
                {
                    dll.AddCertificatePolicy(s, csrData.certificatePolicies.critical ? 1 : 0);
                }

                // Basic constraints are always set, with ca as 0 or 1.
                dll.SetBasicConstraints(csrData.basicConstraints.ca ? 1 : 0, csrData.basicConstraints.critical ? 1 : 0);
                dll.SetSubjectSignTool();
            }
        }

        /// <summary>
        /// Drops any bytes before the first "-----BEGIN" marker in req.pem, then decodes the PEM
        /// block to DER. For example, a marker at offset 12 in a 500-byte file leaves 488 bytes to
        /// decode.
        /// </summary>
        private byte[] GetDEREncodedCSR(string strPSEPath)
        {
            byte[] buffer = File.ReadAllBytes(Path.Combine(strPSEPath, strCertificateRequestFilename));
            byte[] toBeSearched = Encoding.ASCII.GetBytes("-----BEGIN");

            int pemEncStart = Common.KPMatch.indexOf(buffer, toBeSearched);
            byte[] pemBytes = new byte[buffer.Length - pemEncStart];

            Array.Copy(buffer, pemEncStart, pemBytes, 0, buffer.Length - pemEncStart);

            return Utils.pem2der(Encoding.ASCII.GetString(pemBytes), "CERTIFICATE REQUEST");
        }

        /// <summary>
        /// LoadPSE runs before the try, so a missing or mismatched medium throws before PKCS7Init.
        /// The request is signed with the pending keyn.der, with the password supplied through the
        /// callback. req.pem stays on disk until StoreCertificate deletes it.
        /// </summary>
        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            byte[] result = null;

            string strPSEPath = LoadPSE(context);

            try
            {
                dll.PKCS7Init(strPSEPath);
                PrepareCertificateFields(context.CertificateRequestData);

                currentPassword?.Dispose();
                currentPassword = context.Password.Copy();

                dll.SetKeysPasswordCallbackFun(keysPasswordCallbackFun);
                string strReqPath = Path.Combine(strPSEPath, strCertificateRequestFilename);
                dll.MakePSECertificateRequest(strReqPath, strPSEPath, Path.Combine(strPSEPath, strNewKeyFilename), null, null);
                result = GetDEREncodedCSR(strPSEPath);
            }
            finally
            {
                dll.PKCS7Final();
            }
            
            return result;
        }

        /// <summary>
        /// Opens the active key.der with the password, loads CA certificates and CRLs into the
        /// library, adds cert.pem as signer, includes the certificate and signing time, and signs
        /// the buffer.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            byte[] result = null;

            string strPSEPath = LoadPSE(context);

            try
            {
                dll.PKCS7Init(strPSEPath);
                dll.AddPSEPrivateKeyEx(strPSEPath, null, Path.Combine(strPSEPath, strOldKeyFilename) , context.Password);
                IntPtr pSignContext = IntPtr.Zero;

                try
                {
                    // If GetSignCTX throws, pSignContext is still IntPtr.Zero when FreeSignCTX
                    // runs.
                    pSignContext = dll.GetSignCTX();

                    // The first call for a context reads the registry and caches the results in
                    // the context; later calls reuse that cache and don't see registry changes.
                    // lstCRLs is filled alongside, so only lstCACertificates is tested.
                    if (context.lstCACertificates == null)
                    {
                        context.lstCACertificates = new List<byte[]>();
                        context.lstCRLs = new List<byte[]>();

                        RegistryKey CAkey = Utils.GetCARegistryKey();

                        foreach (string valueName in CAkey.GetValueNames())
                        {
                            // Values named *.pem are loaded as CA certificates and *.crl as CRLs;
                            // other values are ignored. A value that is not binary becomes null
                            // through the as cast.
                            if (valueName.EndsWith(".pem"))
                            {
                                byte[] cert = CAkey.GetValue(valueName) as byte[];

                                dll.AddCAFromBuffer(cert);
                                context.lstCACertificates.Add(cert);
                            }

                            if (valueName.EndsWith(".crl"))
                            {
                                byte[] crl = CAkey.GetValue(valueName) as byte[];

                                dll.AddCRLFromBuffer(crl);
                                context.lstCRLs.Add(crl);
                            }
                        }
                        CAkey.Close();
                    }
                    else
                    {
                        foreach (byte[] cert in context.lstCACertificates)
                        {
                            dll.AddCAFromBuffer(cert);
                        }

                        foreach (byte[] crl in context.lstCRLs)
                        {
                            dll.AddCRLFromBuffer(crl);
                        }
                    }

                    dll.AddSignerByFile(pSignContext, Path.Combine(strPSEPath, strCertificateFilename));
                    dll.InsertCertificateToSign(true);
                    dll.InsertSigningTimeToSign(true);
                    result = dll.SignBufferEx(pSignContext, data, true);
                }
                finally
                {
                    dll.FreeSignCTX(pSignContext);
                }
            }
            finally
            {
                dll.PKCS7Final();
            }

            return result;
        }

        /// <summary>
        /// Returns true when the library opens the key with the given password and false for any
        /// exception in the try. LoadPSE sits outside the try, so a missing medium throws instead
        /// of returning false. With newKey set, the pending keyn.der is checked.
        /// </summary>
        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            bool result = false;
            string strPSEPath = LoadPSE(context);

            try
            {
                dll.PKCS7Init(strPSEPath);
                string strKeyFileName = newKey ? strNewKeyFilename : strOldKeyFilename;
                dll.AddPSEPrivateKeyEx(strPSEPath, null, Path.Combine(strPSEPath, strKeyFileName), context.Password);
                result = true;
            }
            catch
            {

            }
            finally
            {
                dll.PKCS7Final();
            }

            return result;
        }

        /// <summary>
        /// Changes the password of key.der only; a pending keyn.der keeps its old password.
        /// </summary>
        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            string strPSEPath = LoadPSE(context);

            try
            {
                dll.PKCS7Init(strPSEPath);
                dll.ChangePrivateKeyPasswordEx(strPSEPath, null, Path.Combine(strPSEPath, strOldKeyFilename), context.Password, context.NewPassword);
            }
            finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// Installs an issued certificate. It is written as certn.pem and checked against the
        /// pending keyn.der; only then keyn.der replaces key.der and the certificate cert.pem.
        /// </summary>
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            string strPSEPath = LoadPSE(context);

            try
            {
                dll.PKCS7Init(strPSEPath);

                string strCertificatePath = Path.Combine(strPSEPath, strCertificateFilename);
                string strNewCertificatePath = Path.Combine(strPSEPath, strNewCertificateFilename);

                File.WriteAllText(strNewCertificatePath, Utils.der2pem(certificate, "CERTIFICATE", 64));

                currentPassword?.Dispose();
                currentPassword = context.Password.Copy();

                // The callback supplies the password that the library needs to open keyn.der for
                // the match check.
                dll.SetKeysPasswordCallbackFun(keysPasswordCallbackFun);
                
                if (!dll.CertAndPSEPrivateKeyMatch(strNewCertificatePath, strPSEPath, Path.Combine(strPSEPath, strNewKeyFilename)))
                {
                    // A mismatching certificate is removed, and cert.pem stays with the active
                    // key.
                    File.Delete(strNewCertificatePath);
                    throw new CryptoProviderException("Сертификат и закрытый ключ не подходят друг к другу");
                }

                try
                {
                    // Removing the request is best effort, and a failure is ignored.
                    File.Delete(Path.Combine(strPSEPath, strCertificateRequestFilename));
                }
                catch
                {
                }

                // The pending key takes key.der's place in one step. A failure stops the install
                // here, so key.der, cert.pem and the container stay as they were.
                if (File.Exists(Path.Combine(strPSEPath, strOldKeyFilename)))
                {
                    File.Replace(Path.Combine(strPSEPath, strNewKeyFilename), Path.Combine(strPSEPath, strOldKeyFilename), null);
                }
                else
                {
                    File.Move(Path.Combine(strPSEPath, strNewKeyFilename), Path.Combine(strPSEPath, strOldKeyFilename));
                }
                // Copies with overwrite onto any existing cert.pem, then removes the staging file.
                File.Copy(strNewCertificatePath, strCertificatePath, true);
                File.Delete(strNewCertificatePath);

                // Container data is updated only after the files are in place.
                context.Container.Request = null;
                context.Container.Certificate = certificate;
                context.Container.Persist();
            }
            finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// Creates a uniquely named folder under the user's temporary path.
        /// </summary>
        private string CreateTempDir()
        {
            string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            Directory.CreateDirectory(tempPath);

            return tempPath;
        }

        /// <summary>
        /// Carries a PSE directory over to the container's resolved location. Move mode, used by
        /// GenerateKeyPair, moves every file and then deletes the source. Copy mode, used by
        /// ImportExistingKey, uses PSE_Copy for the core files and File.Copy for the rest, and
        /// keeps the source. The early return compares the two paths as plain strings.
        /// </summary>
        private void PersistPSE(CryptoContext context, string psePath, bool bCopyPSE = false)
        {
            if (psePath == null || !Directory.Exists(psePath))
            {
                throw new Exception("Каталог ключевого контейнера не задан или не доступен");
            }

            string persistentPSE = location2path(context.Container);

            if (psePath.Equals(persistentPSE))
            {
                return;
            }

            // CreateDirectory doesn't fail if the directory already exists.
            Directory.CreateDirectory(persistentPSE);

            if (!Directory.Exists(persistentPSE))
            {
                throw new Exception("Каталог ключевого контейнера не доступен");
            }

            if (bCopyPSE)
            {
                dll.PSE_Copy(psePath, null, persistentPSE, 0);
            }
            else
            {
                foreach (string strFileName in strFileNames)
                {
                    string source = Path.Combine(psePath, strFileName);
                    string target = Path.Combine(persistentPSE, strFileName);

                    if (File.Exists(source))
                    {
                        File.Move(source, target);
                    }
                    else if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                }
            }

            foreach (string strFileName in strOtherFiles)
            {
                string source = Path.Combine(psePath, strFileName);
                string target = Path.Combine(persistentPSE, strFileName);

                if (File.Exists(source))
                {
                    if (bCopyPSE)
                    {
                        // File.Copy without overwrite throws if the target already exists.
                        File.Copy(source, target);
                    }
                    else
                    {
                        File.Move(source, target);
                    }
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }

            // The serial file is always rewritten in the target, which makes it pass LoadPSE.
            File.WriteAllText(Path.Combine(persistentPSE, "serial"), context.Container.Serial);

            if (!bCopyPSE)
            {
                Directory.Delete(psePath, true);
            }
        }

        /// <summary>
        /// Returns the container directory only when its serial file equals the container's Serial
        /// exactly, with no trimming. For example, a file holding "123" followed by a newline does
        /// not match "123". A missing file, a read error or a mismatch all become the same
        /// CryptoProviderException.
        /// </summary>
        private string LoadPSE(CryptoContext context)
        {
            string path = location2path(context.Container);

            try
            {
                string text = File.ReadAllText(Path.Combine(path, "serial"));

                if (context.Container.Serial != text)
                {
                    throw new Exception();
                }

                return path;
            }
            catch
            {
                throw new CryptoProviderException("Ключевой носитель с серийным номером " + context.Container.Serial + " не подключен к ПК");
            }
        }

        /// <summary>
        /// A location must start with "disk:", and the rest is the device path, for example
        /// "disk:E:\keys\k1" gives E:\keys\k1; an empty rest means the config file's folder. An
        /// unparsable KeySlot leaves slotIndex at 0. The key is copied, not moved, into the
        /// container's location, and the container is then saved and registered.
        /// </summary>
        public bool ImportExistingKey(KeyConfig config)
        {
            if (!config.KeyLocation.StartsWith("disk:"))
            {
                throw new CryptoProviderException("У выбранного ключа неподдерживаемый способ хранения");
            }

            try
            {
                string associatedDevice = config.KeyLocation.Substring(5);
                string sourceLocation = associatedDevice.Length == 0 ?
                    Path.GetDirectoryName(config.ConfigFileName) :
                    associatedDevice
                ;

                int slotIndex;
                int.TryParse(config.KeySlot, out slotIndex);

                CryptoContainer newContainer = new CryptoContainer(CryptoProviderType.MessagePro4, config.KeySerial, slotIndex);

                newContainer.UserId = config.UserId;
                newContainer.UserName = config.UserName;

                CryptoContext context = new CryptoContext(newContainer);


                // Finds the drive whose root starts the device path. A removable drive, or a drive
                // letter of no present drive, makes the container keep the removable drive letter
                // as its location. Any other path, such as a network share, is copied like a fixed
                // disk.
                var driveInfo = Array.Find(DriveInfo.GetDrives(), info => associatedDevice.StartsWith(info.Name));
                bool bNeedToChangeLocation = false;
                if (associatedDevice.Length > 0)
                {
                    // With no matching drive, the test is whether the path starts with a letter
                    // and a colon; with a matching drive, it is whether that drive is removable.
                    if (driveInfo == null ? Regex.IsMatch(associatedDevice, @"^[A-z]:") : driveInfo.DriveType == DriveType.Removable)
                    {
                        bNeedToChangeLocation = true;
                        newContainer.Location = associatedDevice;
                        KeyInstance keyInstance = new KeyInstance(newContainer);
                        // Asks the user through the UI to present the medium, giving up after 30
                        // minutes.
                        if (!Forms.UI.MediaPresent(keyInstance, DateTime.Now.AddMinutes(30)))
                        {
                            throw new GARDELIXException("Ключевой носитель не подключен к компьютеру", null);
                        }

                        // Keeps only the drive letter and colon, for example "E:", so
                        // location2path later resolves it to E:\gardelix\containers\<Id>.
                        newContainer.Location = associatedDevice.Substring(0, 2);
                    }
                }

                // Initialises the library on the source so that PSE_Copy inside PersistPSE can
                // read it.
                dll.PKCS7Init(sourceLocation);
                PersistPSE(context, sourceLocation, true);
                // The config keeps the container's new location instead of the "disk:" source.
                config.KeyLocation = newContainer.Location;
                string pemCert = File.ReadAllText(Path.Combine(sourceLocation, strCertificateFilename));
                newContainer.Certificate = Utils.pem2der(pemCert, "CERTIFICATE");
                newContainer.PersistConfig(config);
                CryptoRegistry.AddCryptoContainer(newContainer);

                if (bNeedToChangeLocation)
                {
                    // Only asked after a location change; Yes deletes the whole source directory
                    // recursively.
                    System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show("Удалить старый ключ?", "Импорт ключа ЭП", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.None, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                    if (result == System.Windows.Forms.DialogResult.Yes)
                    {
                        Directory.Delete(associatedDevice, true);
                    }
                }
            }
            catch (Exception ex) when (!(ex is GARDELIXException))
            {
                throw new GARDELIXException("Не удалось импортировать ключ", "IMPORT_FAILED");
            }
            finally
            {
                dll.PKCS7Final();
            }

            // Failures throw, so this method never returns false.
            return true;
        }

        /// <summary>
        /// True when LoadPSE finds the directory with a matching serial, false for any failure.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            try
            {
                LoadPSE(context);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The whole directory is deleted recursively, but only after its serial matches the
        /// container.
        /// </summary>
        public void DeleteKey(CryptoContext context)
        {
            string psePath = LoadPSE(context);
            Directory.Delete(psePath, true);
        }

        /// <summary>
        /// This and the remaining operations throw NotSupportedException for this provider.
        /// </summary>
        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            throw new NotSupportedException();
        }

        public void SaveMetadata(CryptoContext context, byte[] data)
        {
            throw new NotSupportedException();
        }

        public byte[] LoadMetadata(CryptoContext context)
        {
            throw new NotSupportedException();
        }

        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
            throw new NotSupportedException();
        }

        public void TokenRemoved()
        {
            throw new NotSupportedException();
        }

        public List<string> Enumerate()
        {
            throw new NotSupportedException();
        }
    }
}
