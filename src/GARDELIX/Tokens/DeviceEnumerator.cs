/*
 * Lists devices found under the USB enumerator through SetupAPI. For each device, GetInfo reads
 * the instance id and the bus-reported description, and keeps the device when the optional filter
 * contains that exact description. The native device information set is destroyed in a finally
 * block even if reading a device throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;



namespace GARDELIX.Tokens
{
    /// <summary>
    /// Wraps the SetupAPI methods sequence to enumerate devices.
    /// </summary>
    [ComVisible(false)]
    public class DeviceEnumerator
    {
        /// <summary>
        /// Managed copy of the native property key: a GUID plus a property id.
        /// </summary>
        struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        }
        /// <summary>
        /// Sequential layout so the fields marshal in the native order. cbSize must hold the
        /// marshalled size before each enumeration call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public Int32 cbSize;
            public Guid ClassGuid;
            public Int32 DevInst;
            public UIntPtr Reserved;
        };
        /// <summary>
        /// Combined in GetInfo so that only present devices of every class are returned.
        /// </summary>
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_PRESENT = 0x00000002;
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW([InAttribute] IntPtr gClass, [InAttribute] IntPtr iEnumerator, [InAttribute] IntPtr hParent, [InAttribute] UInt32 nFlags);
        [DllImport("setupapi.dll")]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInterfaceData);
        [DllImport("setupapi.dll")]
        private static extern Int32 SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);
        [DllImport("kernel32.dll")]
        static extern Int32 GetLastError();
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDevicePropertyW(IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA DeviceInfoData, [In] ref DEVPROPKEY propertyKey,
            out UInt32 propertyType, [Out] Byte[] propertyBuffer,
            UInt32 propertyBufferSize, out UInt32 requiredSize, UInt32 flags);
        [DllImport("setupapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceIdA(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA DeviceInfoData, [In] IntPtr DeviceInstanceId, [In] uint DeviceInstanceIdSize, out uint RequiredSize);

        public  struct DeviceInfo
        {
            public string instanceId;
            public string busDescription;
        }

        /// <summary>
        /// The GUID and pid together select the property read by GetDeviceBusDescription.
        /// </summary>
        private static DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc = new DEVPROPKEY() {
            fmtid = new Guid(0x540b947e, 0x8b40, 0x45bc, 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2), 
            pid = 4 };

        /// <summary>
        /// Subtracted from the byte count SetupAPI reports, so the decoded string does not end with
        /// a null character.
        /// </summary>
        private const int utf16terminatorSize_bytes = 2;    //The number of bytes of the UTF-16 terminator "\0\0". For ANSI-strings, this is '1'
        /// <summary>
        /// 1024 bytes is 512 UTF-16 units, terminator included. A longer property makes the call
        /// fail, which gives "&lt;unknown&gt;".
        /// </summary>
        private const int BUFFER_SIZE = 1024;


        /// <summary>
        /// Обёртка для SetupAPI. Возвращает подключённые USB-устройства.
        /// </summary>
        /// <param name="filter">Фильтр для устройств. Если null, браться будут все устройства.</param>
        public static List<DeviceInfo> GetInfo(List<string> filter)
        {
            // Stays empty when the device information set cannot be obtained.
            List<DeviceInfo> devices = new List<DeviceInfo>();

            // Получить список USB-устройств.
            IntPtr usb = System.Runtime.InteropServices.Marshal.StringToHGlobalUni("USB");
            // "USB" is passed as a wide string that names the enumerator. The buffer is freed
            // right after the call because it is only needed for that call.
            IntPtr hInfoSet = SetupDiGetClassDevsW(IntPtr.Zero, usb, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(usb);
            // Both zero and -1 (INVALID_HANDLE_VALUE) are treated as failure, and an empty list is
            // returned.
            if (hInfoSet == IntPtr.Zero || hInfoSet == new IntPtr(-1))
                return devices;

            try {
                // Пробежать по устройствам.
                Int32 iDeviceIndex = 0;
                // The index rises from 0 until SetupDiEnumDeviceInfo returns false, which ends the
                // loop for both "no more items" and any other error.
                while (true) {
                    SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                    // SetupAPI checks this size, so a fresh struct with cbSize set is used for
                    // each index.
                    devInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

                    // Вытащить информацию о текущем устройстве.
                    bool ret = SetupDiEnumDeviceInfo(hInfoSet, iDeviceIndex, ref devInfoData);
                    if (!ret) {
                        break;
                    }

                    string instanceId = GetDeviceInstanceId(hInfoSet, devInfoData);
                    string busDescription = GetDeviceBusDescription(hInfoSet, devInfoData);
                    // The match is exact and case-sensitive. Devices whose description could not
                    // be read ("<unknown>") are kept only when filter is null or contains that
                    // text.
                    if ((filter == null) || (filter.Contains(busDescription))) {
                        DeviceInfo devInfo = new DeviceInfo();
                        devInfo.instanceId = instanceId;
                        devInfo.busDescription = busDescription;
                        devices.Add(devInfo);
                    }

                    iDeviceIndex++;
                }
                return devices;
            } finally {
                // Frees the native set on the normal return and on any exception.
                SetupDiDestroyDeviceInfoList(hInfoSet);
            }
        }


        private static string GetDeviceBusDescription(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData) {
            Byte[] busDescription = new Byte[BUFFER_SIZE];
            UInt32 dataType, requiredSize;
            // requiredSize comes back in bytes and includes the terminator. For "JaCarta" that is
            // 7 × 2 + 2 = 16 bytes, so 14 bytes are decoded.
            bool ret = SetupDiGetDevicePropertyW(hDeviceInfoSet, ref deviceInfoData, ref DEVPKEY_Device_BusReportedDeviceDesc, out dataType, busDescription, BUFFER_SIZE, out requiredSize, 0);
            if (!ret) {
                return "<unknown>";
            }
            return Encoding.Unicode.GetString(busDescription, 0, (Int32)requiredSize - utf16terminatorSize_bytes);
        }


        /// <summary>
        /// Uses two calls: the first, with no buffer, only reports the needed size, and its return
        /// value is ignored. The second fills an ANSI buffer of that size.
        /// </summary>
        private static string GetDeviceInstanceId(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData) {
            string instanceId = "<unknown>";
            UInt32 sizeNeeded = 0;
            bool ret = SetupDiGetDeviceInstanceIdA(hDeviceInfoSet, ref deviceInfoData, IntPtr.Zero, 0, out sizeNeeded);
            if (sizeNeeded > 0) {
                IntPtr pszInstanceId = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)sizeNeeded);
                ret = SetupDiGetDeviceInstanceIdA(hDeviceInfoSet, ref deviceInfoData, pszInstanceId, sizeNeeded, out sizeNeeded);
                if (ret) {
                    instanceId = Marshal.PtrToStringAnsi(pszInstanceId);
                }
                // Freed whether or not the second call succeeded. On failure the result stays
                // "<unknown>".
                Marshal.FreeHGlobal(pszInstanceId);
            }
            return instanceId;
        }
    }
}
