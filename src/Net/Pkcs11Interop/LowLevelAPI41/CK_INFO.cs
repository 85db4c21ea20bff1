using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI41
{
    /// <summary>
    /// CK_INFO
    /// General cryptoki information
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    [ComVisible(false)]
    public struct CK_INFO
    {
        /// <summary>
        /// version of pkcs11
        /// </summary>
        public CK_VERSION CryptokiVersion;

        /// <summary>
        /// blank padded manufacturer name
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;

        /// <summary>
        /// must be zero
        /// </summary>
        public UInt32 Flags;

        /// <summary>
        /// blank padded description of library
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] LibraryDescription;

        /// <summary>
        /// version of library
        /// </summary>
        public CK_VERSION LibraryVersion;
    }
}
