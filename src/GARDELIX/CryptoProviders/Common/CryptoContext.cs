/*
 * Carries what a crypto provider needs for one operation: the container, the certificate request
 * data, CA certificates and CRLs, and the current and new passwords. The password setters store
 * value.Copy() and dispose the buffer held before, so the caller keeps ownership of what it
 * passed; Destroy disposes both held buffers.
 */
using GARDELIX.Passwords;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders.Common
{
    [ComVisible(false)]
    public class CryptoContext
    {

        MaskedBuffer mbPassword;
        MaskedBuffer mbNewPassword;

        public CSRData CertificateRequestData { get; set; }
        public List<byte[]> lstCACertificates { get; set; }
        public List<byte[]> lstCRLs { get; set; }

        public CryptoContainer Container
        {
            get;
        }

        public CryptoContext(CryptoContainer container)
        {
            Container = container;
        }

        /// <summary>
        /// Assigning null disposes the held buffer and leaves null. The getter hands out the held
        /// instance itself, which Destroy or a later set will dispose.
        /// </summary>
        public MaskedBuffer Password
        {
            get
            {
                return mbPassword;
            }
            set
            {
                if (mbPassword != null)
                {
                    mbPassword.Dispose();
                }

                if (value != null)
                {
                    mbPassword = value.Copy();
                }
                else
                {
                    mbPassword = null;
                }
            }
        }

        public MaskedBuffer NewPassword
        {
            get
            {
                return mbNewPassword;
            }
            set
            {
                if (mbNewPassword != null)
                {
                    mbNewPassword.Dispose();
                }
                mbNewPassword = value != null ? value.Copy() : null;
            }
        }

        /// <summary>
        /// Both fields stay set after disposal, so the getters still return the disposed instances.
        /// </summary>
        public void Destroy()
        {
            if (mbPassword != null)
            {
                mbPassword.Dispose();
            }

            if (mbNewPassword != null)
            {
                mbNewPassword.Dispose();
            }
        }
    }
}
