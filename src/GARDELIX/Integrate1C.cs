/*
 * Moves data between the plugin and 1C through a per-user exchange folder. The folder path lives
 * in the current user's registry under a fixed subkey, as a value named by the userId. Set1CPath
 * is the only method that writes that value: it shows a folder browser with the stored path
 * preselected. Read1CFile and Write1CFile both look the path up with Get1CPath and throw if none
 * is stored. They read and write fixed file names in that folder, one for each direction. The read
 * returns the file's bytes as Base64, and the write takes raw bytes. The registry view matches the
 * bitness of the OS, so a 32-bit process on 64-bit Windows reads the 64-bit view rather than the
 * redirected one.
 */
using GARDELIX.Forms;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GARDELIX
{
    [ComVisible(false)]
    public class Integrate1C
    {
        private const string GARDELIX_1C_REG_KEY = @"Software\GARDELIX\1CExchange";

        private const string READ_FILE_NAME = "1c_to_kl.txt";
        private const string WRITE_FILE_NAME = "kl_to_1c.txt";

        public static string Get1CPath(string userId)
        {
            using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey gardelixKey = hkcu.OpenSubKey(GARDELIX_1C_REG_KEY))
                return (string)gardelixKey?.GetValue(userId);
        }

        public static string Set1CPath(string userId)
        {
            using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            using (RegistryKey gardelixKey = hkcu.CreateSubKey(GARDELIX_1C_REG_KEY))
            {
                // CreateSubKey opens the subkey, or creates it if it is missing, so a first call
                // still gets a key to write into.
                string path = (string)gardelixKey?.GetValue(userId);

                path = UI.BrowseForFolder(path, "Каталог для обмена с 1С", "Выберите или укажите каталог для обмена с 1С");

                // When the browser returns null, the stored value stays unchanged and null is
                // returned.
                if (path != null)
                    gardelixKey.SetValue(userId, path);

                return path;
            }
        }

        public static string Read1CFile(string userId)
        {
            string path = Get1CPath(userId);

            if (path == null)
            {
                throw new GARDELIXException("Не установлен каталог обмена с 1С");
            }
            else {
                // A missing file, or a folder that no longer exists, yields an empty string rather
                // than an error, because File.Exists is then false.
                string data = "";
                string dataFile = Path.Combine(path, READ_FILE_NAME);
                if (File.Exists(dataFile))
                {
                    data = Convert.ToBase64String(File.ReadAllBytes(dataFile));
                }

                return data;
            }
        }

        public static void Write1CFile(string userId, byte[] data)
        {
            string path = Get1CPath(userId);

            if (path == null)
            {
                throw new GARDELIXException("Не установлен каталог обмена с 1С");
            }
            else if (!Directory.Exists(path))
            {
                throw new GARDELIXException("Каталог обмена с 1С не существует");
            }
            else {
                string dataFile = Path.Combine(path, WRITE_FILE_NAME);
                File.WriteAllBytes(dataFile, data);
            }
        }
    }
}
