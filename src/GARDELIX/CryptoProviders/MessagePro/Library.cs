/*
 * Wraps the mespro.dll entry points as instance methods that throw on a nonzero status, except two
 * checks that return false for one specific status. A session runs from PKCS7Init to PKCS7Final.
 * Within it the library holds the password callbacks, the private key opened by AddPSEPrivateKeyEx
 * and the settings made by the Set/Add calls. Keys, requests and signer certificates are passed as
 * file paths. Signatures come back through a sign context that GetSignCTX creates, SignBufferEx
 * fills and FreeSignCTX releases. Passwords reach native code only as short-lived unmanaged copies
 * made by WithPassword.
 */
using GARDELIX.Passwords;
using System;
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders.MessagePro
{
    /// <summary>
    /// P/Invoke wrapper over mespro.dll. Every native call returns a status, zero on success, and
    /// any other status becomes a CryptoProviderException. Strings use the default ANSI
    /// marshalling, which is UTF-8 under Mono: the code page SetInputCodePage(1) selects.
    /// </summary>
    [ComVisible(false)]
    public class Library
    {
        /// <summary>
        /// The DLL is resolved at the first call into Native, not when Library is created. A
        /// missing DLL therefore surfaces as DllNotFoundException at that first call, not as
        /// CryptoProviderException.
        /// </summary>
        private const string MESPRODLL = "mespro.dll";

        /// <summary>
        /// Statuses that answer "no" to a check instead of failing.
        /// </summary>
        private const int STATUS_MISMATCH = 7;
        /// <summary>
        /// Each status is accepted by one check only: 8 by VerifyDevelopersSign and 7 by
        /// CertAndPSEPrivateKeyMatch. A 7 from VerifyDevelopersSign still throws.
        /// </summary>
        private const int STATUS_BAD_SIGNATURE = 8;

        /// <summary>
        /// The library asks for a password: the callback copies at most maxLength bytes, with no
        /// terminating zero, and returns the full length. newPassOrAccess is 1 for a new key's
        /// password and 0 for access to an existing key.
        /// </summary>
        public delegate int KeysNewPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess, IntPtr reserved);
        /// <summary>
        /// Has the same signature as KeysNewPasswordCallbackFun, but it is a separate delegate
        /// type, so an instance of one cannot be passed to the other's setter.
        /// </summary>
        public delegate int KeysPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess, IntPtr reserved);

        /// <summary>
        /// The raw entry points. They return the status unchecked, so code outside this class goes
        /// through the public wrappers, which pass every status to Check.
        /// </summary>
        private static class Native
        {
            [DllImport(MESPRODLL)] public static extern int ClearBuffer(string reserved);
            [DllImport(MESPRODLL)] public static extern int PKCS7Init(string psePath);
            [DllImport(MESPRODLL)] public static extern int PKCS7Final();
            [DllImport(MESPRODLL)] public static extern int VerifyDevelopersSign(string fileName, string signatureFileName);
            [DllImport(MESPRODLL)] public static extern int PSE_Generation(string psePath, int flags, byte[] seed, int seedLength);
            [DllImport(MESPRODLL)] public static extern int PSE_Copy(string sourcePath, string reserved, string targetPath, int flags);
            [DllImport(MESPRODLL)] public static extern int SetNewKeysAlgorithm(string parameterSet);
            [DllImport(MESPRODLL)] public static extern int SetKeysNewPasswordCallbackFun(KeysNewPasswordCallbackFun callback);
            [DllImport(MESPRODLL)] public static extern int SetKeysPasswordCallbackFun(KeysPasswordCallbackFun callback);
            [DllImport(MESPRODLL)] public static extern int NewKeysGenerationEx(string psePath, string reserved1, string keyFileName, string reserved2, string reserved3);
            [DllImport(MESPRODLL)] public static extern int SetInputCodePage(int codePage);
            [DllImport(MESPRODLL)] public static extern int SetOutputCodePage(int codePage);
            [DllImport(MESPRODLL)] public static extern int SetCertificateRequestFlags(int flags);
            [DllImport(MESPRODLL)] public static extern int ResetDistinguishedName();
            [DllImport(MESPRODLL)] public static extern int ResetExtensions();
            [DllImport(MESPRODLL)] public static extern int SetDistinguishedNameAttribute(string oid, string value);
            [DllImport(MESPRODLL)] public static extern int SetKeyUsage(int usage, int critical);
            [DllImport(MESPRODLL)] public static extern int AddExtendedKeyUsage(string oid, int critical);
            [DllImport(MESPRODLL)] public static extern int AddCertificatePolicy(string oid, int critical);
            [DllImport(MESPRODLL)] public static extern int SetBasicConstraints(int ca, int critical);
            [DllImport(MESPRODLL)] public static extern int SetSubjectSignTool();
            [DllImport(MESPRODLL)] public static extern int MakePSECertificateRequest(string requestFileName, string psePath, string keyFileName, string reserved1, string reserved2);
            [DllImport(MESPRODLL)] public static extern int AddPSEPrivateKeyEx(string psePath, string reserved, string keyFileName, IntPtr password);
            [DllImport(MESPRODLL)] public static extern int ChangePrivateKeyPasswordEx(string psePath, string reserved, string keyFileName, IntPtr password, IntPtr newPassword);
            [DllImport(MESPRODLL)] public static extern int CertAndPSEPrivateKeyMatch(string certificateFileName, string psePath, string keyFileName);
            [DllImport(MESPRODLL)] public static extern int AddCAFromBuffer(byte[] certificate, int length);
            [DllImport(MESPRODLL)] public static extern int AddCRLFromBuffer(byte[] crl, int length);
            [DllImport(MESPRODLL)] public static extern int GetSignCTX(out IntPtr signContext);
            [DllImport(MESPRODLL)] public static extern int FreeSignCTX(IntPtr signContext);
            [DllImport(MESPRODLL)] public static extern int AddSignerByFile(IntPtr signContext, string certificateFileName);
            /// <summary>
            /// A bool parameter marshals by default as a 4-byte Win32 BOOL, 0 or 1, which is what
            /// an int-sized native flag expects.
            /// </summary>
            [DllImport(MESPRODLL)] public static extern int InsertCertificateToSign(bool insert);
            [DllImport(MESPRODLL)] public static extern int InsertSigningTimeToSign(bool insert);
            /// <summary>
            /// signature and signatureLength are written by the library; the buffer stays valid
            /// only while signContext is alive.
            /// </summary>
            [DllImport(MESPRODLL)] public static extern int SignBufferEx(IntPtr signContext, byte[] data, int length, bool detached, out IntPtr signature, out int signatureLength);
        }

        /// <summary>
        /// Turns any nonzero status into an exception that names the function. For example,
        /// PKCS7Init returning 3 throws "Ошибка СКЗИ Message-PRO: PKCS7Init вернула код 3".
        /// </summary>
        private static void Check(string function, int status)
        {
            if (status != 0)
            {
                throw new CryptoProviderException("Ошибка СКЗИ Message-PRO: " + function + " вернула код " + status);
            }
        }

        /// <summary>
        /// The password goes native as a zero-terminated copy in unmanaged memory, wiped and freed
        /// as soon as the call returns.
        /// </summary>
        private static int WithPassword(MaskedBuffer password, Func<IntPtr, int> call)
        {
            // One extra byte for the terminator: an 8-byte password gets a 9-byte block, with
            // bytes 0..7 holding the password and byte 8 set to zero.
            int size = password.Length() + 1;
            IntPtr copy = Marshal.AllocHGlobal(size);

            try
            {
                password.CopyTo(copy, size);
                // The zero is written into the last byte after the copy, so the string is
                // terminated whatever CopyTo leaves in the rest of the block.
                Marshal.WriteByte(copy, size - 1, 0);
                // The native call runs inside the try, so the copy is wiped and freed even when
                // call throws.
                return call(copy);
            }
            finally
            {
                MaskedBuffer.Destroy(copy, size);
            }
        }

        public void ClearBuffer(string reserved) => Check(nameof(ClearBuffer), Native.ClearBuffer(reserved));

        /// <summary>
        /// Starts a session over the PSE folder, or over none when psePath is null.
        /// </summary>
        public void PKCS7Init(string psePath) => Check(nameof(PKCS7Init), Native.PKCS7Init(psePath));

        /// <summary>
        /// Ends the session. The key opened by AddPSEPrivateKeyEx is no longer held, and the
        /// callback delegates must stay referenced until this returns.
        /// </summary>
        public void PKCS7Final() => Check(nameof(PKCS7Final), Native.PKCS7Final());

        /// <summary>
        /// Returns true for status 0 and false for status 8. Any other status throws through Check.
        /// </summary>
        public bool VerifyDevelopersSign(string fileName, string signatureFileName)
        {
            int status = Native.VerifyDevelopersSign(fileName, signatureFileName);

            if (status != STATUS_BAD_SIGNATURE)
            {
                Check(nameof(VerifyDevelopersSign), status);
            }
            // Reached only with status 0 or 8, because Check has already thrown on any other
            // value.
            return status == 0;
        }

        public void PSE_Generation(string psePath, int flags, byte[] seed, int seedLength) => Check(nameof(PSE_Generation), Native.PSE_Generation(psePath, flags, seed, seedLength));

        public void PSE_Copy(string sourcePath, string reserved, string targetPath, int flags) => Check(nameof(PSE_Copy), Native.PSE_Copy(sourcePath, reserved, targetPath, flags));

        public void SetNewKeysAlgorithm(string parameterSet) => Check(nameof(SetNewKeysAlgorithm), Native.SetNewKeysAlgorithm(parameterSet));

        /// <summary>
        /// The library keeps the callback until PKCS7Final, so the caller keeps the delegate alive.
        /// </summary>
        public void SetKeysNewPasswordCallbackFun(KeysNewPasswordCallbackFun callback) => Check(nameof(SetKeysNewPasswordCallbackFun), Native.SetKeysNewPasswordCallbackFun(callback));

        public void SetKeysPasswordCallbackFun(KeysPasswordCallbackFun callback) => Check(nameof(SetKeysPasswordCallbackFun), Native.SetKeysPasswordCallbackFun(callback));

        public void NewKeysGenerationEx(string psePath, string reserved1, string keyFileName, string reserved2, string reserved3) => Check(nameof(NewKeysGenerationEx), Native.NewKeysGenerationEx(psePath, reserved1, keyFileName, reserved2, reserved3));

        public void SetInputCodePage(int codePage) => Check(nameof(SetInputCodePage), Native.SetInputCodePage(codePage));

        public void SetOutputCodePage(int codePage) => Check(nameof(SetOutputCodePage), Native.SetOutputCodePage(codePage));

        public void SetCertificateRequestFlags(int flags) => Check(nameof(SetCertificateRequestFlags), Native.SetCertificateRequestFlags(flags));

        /// <summary>
        /// The Set/Add calls below build state inside the library for the next
        /// MakePSECertificateRequest; this call and ResetExtensions clear it before a new request
        /// is built.
        /// </summary>
        public void ResetDistinguishedName() => Check(nameof(ResetDistinguishedName), Native.ResetDistinguishedName());

        public void ResetExtensions() => Check(nameof(ResetExtensions), Native.ResetExtensions());

        public void SetDistinguishedNameAttribute(string oid, string value) => Check(nameof(SetDistinguishedNameAttribute), Native.SetDistinguishedNameAttribute(oid, value));

        public void SetKeyUsage(int usage, int critical) => Check(nameof(SetKeyUsage), Native.SetKeyUsage(usage, critical));

        public void AddExtendedKeyUsage(string oid, int critical) => Check(nameof(AddExtendedKeyUsage), Native.AddExtendedKeyUsage(oid, critical));

        public void AddCertificatePolicy(string oid, int critical) => Check(nameof(AddCertificatePolicy), Native.AddCertificatePolicy(oid, critical));

        public void SetBasicConstraints(int ca, int critical) => Check(nameof(SetBasicConstraints), Native.SetBasicConstraints(ca, critical));

        public void SetSubjectSignTool() => Check(nameof(SetSubjectSignTool), Native.SetSubjectSignTool());

        /// <summary>
        /// The request is written to requestFileName, so the caller reads the result from that
        /// file.
        /// </summary>
        public void MakePSECertificateRequest(string requestFileName, string psePath, string keyFileName, string reserved1, string reserved2) => Check(nameof(MakePSECertificateRequest), Native.MakePSECertificateRequest(requestFileName, psePath, keyFileName, reserved1, reserved2));

        /// <summary>
        /// Opens the key that signs until PKCS7Final. A wrong password throws.
        /// </summary>
        public void AddPSEPrivateKeyEx(string psePath, string reserved, string keyFileName, MaskedBuffer password)
        {
            // Check runs after WithPassword has returned. The password copy is therefore already
            // wiped when a wrong password turns into an exception.
            Check(nameof(AddPSEPrivateKeyEx), WithPassword(password, p => Native.AddPSEPrivateKeyEx(psePath, reserved, keyFileName, p)));
        }

        public void ChangePrivateKeyPasswordEx(string psePath, string reserved, string keyFileName, MaskedBuffer password, MaskedBuffer newPassword)
        {
            // The calls nest: the old password's block is allocated first and the new one inside
            // it, so both exist during the native call. The inner block is wiped first and the
            // outer one after it, even when the call throws.
            Check(nameof(ChangePrivateKeyPasswordEx), WithPassword(password, p => WithPassword(newPassword, n => Native.ChangePrivateKeyPasswordEx(psePath, reserved, keyFileName, p, n))));
        }

        /// <summary>
        /// The key is opened through the password callback. False when the certificate is not the
        /// key's; a key or certificate that cannot be read throws.
        /// </summary>
        public bool CertAndPSEPrivateKeyMatch(string certificateFileName, string psePath, string keyFileName)
        {
            // Returns true for status 0 and false for status 7. Any other status, such as an
            // unreadable key or certificate, throws.
            int status = Native.CertAndPSEPrivateKeyMatch(certificateFileName, psePath, keyFileName);

            if (status != STATUS_MISMATCH)
            {
                Check(nameof(CertAndPSEPrivateKeyMatch), status);
            }
            return status == 0;
        }

        /// <summary>
        /// A null array is passed as a null pointer with length 0; the library's status for that
        /// case then goes through Check like any other.
        /// </summary>
        public void AddCAFromBuffer(byte[] certificate) => Check(nameof(AddCAFromBuffer), Native.AddCAFromBuffer(certificate, certificate?.Length ?? 0));

        public void AddCRLFromBuffer(byte[] crl) => Check(nameof(AddCRLFromBuffer), Native.AddCRLFromBuffer(crl, crl?.Length ?? 0));

        /// <summary>
        /// Each context obtained here is paired with FreeSignCTX, which also releases the signature
        /// buffers that SignBufferEx produced with it.
        /// </summary>
        public IntPtr GetSignCTX()
        {
            IntPtr signContext;

            Check(nameof(GetSignCTX), Native.GetSignCTX(out signContext));
            return signContext;
        }

        public void FreeSignCTX(IntPtr signContext) => Check(nameof(FreeSignCTX), Native.FreeSignCTX(signContext));

        public void AddSignerByFile(IntPtr signContext, string certificateFileName) => Check(nameof(AddSignerByFile), Native.AddSignerByFile(signContext, certificateFileName));

        /// <summary>
        /// This takes no sign context, so the setting applies library-wide to later signatures, not
        /// to one context. The same holds for InsertSigningTimeToSign.
        /// </summary>
        public void InsertCertificateToSign(bool insert) => Check(nameof(InsertCertificateToSign), Native.InsertCertificateToSign(insert));

        public void InsertSigningTimeToSign(bool insert) => Check(nameof(InsertSigningTimeToSign), Native.InsertSigningTimeToSign(insert));

        /// <summary>
        /// A DER CMS signature of data, without the data when detached. The native buffer belongs
        /// to the sign context until FreeSignCTX, so a managed copy is returned.
        /// </summary>
        public byte[] SignBufferEx(IntPtr signContext, byte[] data, bool detached)
        {
            IntPtr signature;
            int length;

            // data.Length is read before the native call, so a null data throws
            // NullReferenceException, unlike the null handling in AddCAFromBuffer.
            Check(nameof(SignBufferEx), Native.SignBufferEx(signContext, data, data.Length, detached, out signature, out length));

            byte[] result = new byte[length];
            // The copy is taken before the caller can free the sign context that owns the native
            // buffer; a zero length gives an empty array.
            Marshal.Copy(signature, result, 0, length);
            return result;
        }
    }
}
