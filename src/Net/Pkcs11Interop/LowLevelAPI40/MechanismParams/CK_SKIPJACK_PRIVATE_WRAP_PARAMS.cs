using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI40.MechanismParams
{
    /// <summary>
    /// CK_SKIPJACK_PRIVATE_WRAP_PARAMS
    /// PKCS #11 v2.20 specific
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [ComVisible(false)]
    public struct CK_SKIPJACK_PRIVATE_WRAP_PARAMS
    {
        /// <summary>
        /// length of password. Must be between 10 and 200 characters long
        /// </summary>
        public uint PasswordLen;

        /// <summary>
        /// password
        /// </summary>
        public IntPtr Password;

        /// <summary>
        /// length of public key data. Must be 128 bytes long
        /// </summary>
        public uint PublicDataLen;

        /// <summary>
        /// public key data
        /// </summary>
        public IntPtr PublicData;

        /// <summary>
        /// length of P&G. Must be between 512 and 1024 bits long
        /// </summary>
        public uint PAndGLen;

        /// <summary>
        /// length of Q. Must be 160 bits long
        /// </summary>
        public uint QLen;

        /// <summary>
        /// length of random. Must be 128 bytes long
        /// </summary>
        public uint RandomLen;

        /// <summary>
        /// pointer to Ra
        /// </summary>
        public IntPtr RandomA;

        /// <summary>
        /// pointer to p
        /// </summary>
        public IntPtr PrimeP;

        /// <summary>
        /// pointer to g
        /// </summary>
        public IntPtr BaseG;

        /// <summary>
        /// pointer to q
        /// </summary>
        public IntPtr SubprimeQ;
    }
}
