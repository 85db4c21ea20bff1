/*
 * Reads and writes string values in an INI file through the Windows private profile functions. The
 * file path is kept in a public field that every call uses.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders
{
    class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key,
           string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Write Data to the INI File
        /// </summary>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        /// <summary>
        /// Read Data Value From the Ini File
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            // The buffer holds 16320 characters (255*16*4), and longer values are cut to fit. A
            // missing section or key yields an empty string through the default argument.
            StringBuilder temp = new StringBuilder(255*16*4);
            GetPrivateProfileString(Section, Key, "", temp,
                                    255 * 16 * 4, this.path);
            return temp.ToString();
        }
    }
}
