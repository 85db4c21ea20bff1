using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI80.MechanismParams
{
    /// <summary>
    /// CK_SKIPJACK_PRIVATE_WRAP_PARAMS provides the parameters to the CKM_SKIPJACK_PRIVATE_WRAP mechanism.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [ComVisible(false)]
    public struct CK_SKIPJACK_PRIVATE_WRAP_PARAMS
    {
        /// <summary>
        /// length of password in bytes
        /// </summary>
        public ulong PasswordLen;

        /// <summary>
        /// password from which encryption key is generated
        /// </summary>
        public IntPtr Password;

        /// <summary>
        /// length of public data in bytes
        /// </summary>
        public ulong PublicDataLen;

        /// <summary>
        /// public data for recipient
        /// </summary>
        public IntPtr PublicData;

        /// <summary>
        /// length of prime_p and base_g
        /// </summary>
        public ulong PAndGLen;

        /// <summary>
        /// length of subprime_q in bytes
        /// </summary>
        public ulong QLen;

        /// <summary>
        /// length of random data and random_a
        /// </summary>
        public ulong RandomLen;

        /// <summary>
        /// private data
        /// </summary>
        public IntPtr RandomA;

        /// <summary>
        /// prime value
        /// </summary>
        public IntPtr PrimeP;

        /// <summary>
        /// base value
        /// </summary>
        public IntPtr BaseG;

        /// <summary>
        /// subprime value
        /// </summary>
        public IntPtr SubprimeQ;
    }
}
