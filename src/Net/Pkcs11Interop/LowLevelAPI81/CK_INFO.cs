using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI81
{
    /// <summary>
    /// Provides general information about Cryptoki.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    [ComVisible(false)]
    public struct CK_INFO
    {
        /// <summary>
        /// Cryptoki interface version number
        /// </summary>
        public CK_VERSION CryptokiVersion;

        /// <summary>
        /// ID of the Cryptoki library manufacturer.
        /// Must be padded with the blank character (' ')
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;

        /// <summary>
        /// should be set to 0; reserved for future use
        /// </summary>
        public ulong Flags;

        /// <summary>
        /// Character-string description of the library.
        /// Must be padded with the blank character (' ')
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] LibraryDescription;

        /// <summary>
        /// library's version number (bcd)
        /// </summary>
        public CK_VERSION LibraryVersion;
    }
}
