using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI80
{
    /// <summary>
    /// Fixed-size layout of the native library info block. The text fields are raw bytes rather
    /// than strings, so CharSet does not decode them and the blank padding must be trimmed after
    /// reading. Declaring Flags as ulong makes it eight bytes wide.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [ComVisible(false)]
    public struct CK_INFO
    {
        /// <summary>
        /// Cryptoki version | Cryptoki interface version number, for compatibility with future revisions of this interface
        /// </summary>
        public CK_VERSION CryptokiVersion;

        /// <summary>
        /// ID of the Cryptoki library manufacturer | Must be padded with the blank character
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;

        /// <summary>
        /// Bit flags reserved for future versions. Must be zero
        /// </summary>
        public ulong Flags;

        /// <summary>
        /// Character-string description of the library | Must be padded with the blank character
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] LibraryDescription;

        /// <summary>
        /// Cryptoki library version number
        /// </summary>
        public CK_VERSION LibraryVersion;
    } ;
}
