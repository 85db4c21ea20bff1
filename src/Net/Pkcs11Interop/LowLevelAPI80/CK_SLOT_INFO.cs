using System;
using System.Runtime.InteropServices;

namespace Net.Pkcs11Interop.LowLevelAPI80
{
    /// <summary>
    /// SlotDescription is 64 bytes and ManufacturerId is 32, both blank padded with no terminator,
    /// so trailing spaces must be trimmed. Declaring Flags as ulong fixes an eight-byte field, and
    /// a narrower type would shift both version fields.
    /// </summary>
    [ComVisible(false)]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CK_SLOT_INFO
    {
        /// <summary>
        /// Character-string description of the slot | Must be padded with the blank character
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] SlotDescription;

        /// <summary>
        /// ID of the slot manufacturer | Must be padded with the blank character
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ManufacturerId;

        /// <summary>
        /// Bits flags that provide capabilities of the slot
        /// </summary>
        public ulong Flags;

        /// <summary>
        /// Version number of the slot's hardware
        /// </summary>
        public CK_VERSION HardwareVersion;

        /// <summary>
        /// Version number of the slot's firmware
        /// </summary>
        public CK_VERSION FirmwareVersion;
    }
}
