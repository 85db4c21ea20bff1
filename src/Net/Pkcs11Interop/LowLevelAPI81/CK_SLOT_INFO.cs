using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI81
{
    /// <summary>
    /// Provides information about a slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
    [ComVisible(false)]
    public struct CK_SLOT_INFO
    {
        /// <summary>
        /// blank padded
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] SlotDescription;

        /// <summary>
        /// blank padded
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;

        /// <summary>
        /// bit flags providing capabilities of the slot
        /// </summary>
        public ulong Flags;

        /// <summary>
        /// version number of the slot's hardware
        /// </summary>
        public CK_VERSION HardwareVersion;

        /// <summary>
        /// version number of the slot's firmware
        /// </summary>
        public CK_VERSION FirmwareVersion;
    }
}
