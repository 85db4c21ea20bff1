using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GARDELIX.CryptoProviders
{
    /// <summary>
    /// kernel32 calls of the driver version checks in Jacarta2.Init and RutokenECP2.Init.
    /// </summary>
    static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, int nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
    }
}
