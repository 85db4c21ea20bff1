using GARDELIX.Passwords;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GARDELIX.CryptoProviders.CryptoPro
{
    /// <summary>
    /// Thin P/Invoke wrapper over cpro4.dll. String parameters use the default ANSI marshalling,
    /// and password arrays go across as the password's own bytes, zero-terminated.
    /// </summary>
    [ComVisible(false)]
    public class CryptoProLib
    {
        private const string CPRODLL = "cpro4.dll";

        [DllImport(CPRODLL, EntryPoint = "nmh_generate_key_pair")]
        private static extern void _generateKeyPair(
            String containerName,
            byte[] password,
            String keyParamSet,
            String signAlg
            );

        /// <summary>
        /// The native side allocates out_buf, and its size in bytes comes back in out_len.
        /// </summary>
        [DllImport(CPRODLL, EntryPoint = "make_certificate_request")]
        private static extern void _makeCertificateRequest(
            String containerName,
            String csrData,
            out IntPtr out_buf,
            out Int32 out_len
            );

        [DllImport(CPRODLL, EntryPoint = "free_buffer")]
        private static extern void FreeBuffer(IntPtr ptr);

        [DllImport(CPRODLL, EntryPoint = "nmh_check_password")]
        private static extern int _checkPassword(
            String containerName,
            byte[] password
            );

        [DllImport(CPRODLL, EntryPoint = "check_crypto_pro_version")]
        private static extern void _checkCryptoProVersion();

        [DllImport(CPRODLL, EntryPoint = "nmh_store_certificate")]
        private static extern void _storeCertificate(
            String containerName,
            byte[] cert,
            int certLength
            );

        [DllImport(CPRODLL, EntryPoint = "sign_data")]
        private static extern void _signData(
            String containerName,
            byte[] pass,
            byte[] cert, int certLen,
            byte[] data, int dataLen,
            out IntPtr sign, out int len
            );

        [DllImport(CPRODLL, EntryPoint = "nmh_change_password")]
        private static extern void _changePassword(
            String containerName,
            byte[] oldPasswd,
            byte[] newPasswd
            );

        [DllImport(CPRODLL, EntryPoint = "delete_container")]
        private static extern void _deleteContainer(
            String containerName
            );

        /// <summary>
        /// Container name and algorithm OIDs are marshalled as ANSI strings.
        /// </summary>
        public void GenerateKeyPair(String containerName, byte[] password, String keyParamSet, String signAlg)
        {
            _generateKeyPair(containerName, password, keyParamSet, signAlg);
        }

        /// <summary>
        /// Copies out_len bytes from the native buffer into a managed array and frees the native
        /// buffer. Callers receive only the managed copy.
        /// </summary>
        public byte[] MakeCertificateRequest(String containerName, String csrData)
        {

            IntPtr out_buf = IntPtr.Zero;
            Int32 out_len;

            _makeCertificateRequest(containerName, csrData, out out_buf, out out_len);
            // Copy memory to byte array
            byte[] csrDer = new byte[out_len];
            Marshal.Copy(out_buf, csrDer, 0, out_len);
            FreeBuffer(out_buf);

            return csrDer;
        }


        /// <summary>
        /// The password is Latin-1-encoded here, which gives back its own bytes, matching the
        /// encoding CryptoPro4 uses for generation and signing. A nonzero native result means the
        /// password matched.
        /// </summary>
        public bool CheckPassword(String containerName, MaskedBuffer mbKeyPassword)
        {

            String strPassword = mbKeyPassword.CopyText();

            byte[] bPassword = Encoding.GetEncoding("iso-8859-1").GetBytes(strPassword + "\0");

            return _checkPassword(containerName, bPassword) != 0;
        }

        /// <summary>
        /// Any exception from the native probe yields false, including a missing cpro4.dll or a
        /// missing entry point.
        /// </summary>
        public bool CheckVersion()
        {
            bool available = true;
            try
            {
                _checkCryptoProVersion();
            }
            catch
            {
                available = false;
            }

            return available;
        }

        public void StoreCertificate(String containerName, byte[] cert)
        {
            _storeCertificate(containerName, cert, cert.Length);
        }

        /// <summary>
        /// The signer certificate and the data go in with their lengths. The native signature
        /// buffer is copied into a managed array of siglen bytes and freed.
        /// </summary>
        public byte[] SignData(String containerName, byte[] pass, byte[] cert, byte[] data)
        {
            IntPtr sign = IntPtr.Zero;
            int siglen;
            _signData(containerName, pass, cert, cert.Length, data, data.Length, out sign, out siglen);
            byte[] csig = new byte[siglen];
            Marshal.Copy(sign, csig, 0, siglen);
            FreeBuffer(sign);
            return csig;
        }


        public void ChangePassword(String containerName, byte[] oldPasswd, byte[] newPasswd)
        {
            _changePassword(containerName, oldPasswd, newPasswd);
        }

        public void DeleteContainer(String containerName)
        {
            _deleteContainer(containerName);
        }
    }
}
