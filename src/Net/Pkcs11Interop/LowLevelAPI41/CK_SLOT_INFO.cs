using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI41
{
    /// <summary>
    /// CK_SLOT_INFO
    /// General slot information
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    [ComVisible(false)]
    public struct CK_SLOT_INFO
    {
        /// <summary>
        /// blank padded slot description
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] SlotDescription;

        /// <summary>
        /// blank padded manufacturer id
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;

        /// <summary>
        /// flags
        /// </summary>
        public UInt32 Flags;

        /// <summary>
        /// token hardware version
        /// </summary>
        public CK_VERSION HardwareVersion;

        /// <summary>
        /// token firmware version
        /// </summary>
        public CK_VERSION FirmwareVersion;
    }
}
