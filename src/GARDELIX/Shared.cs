/*
 * Central shared state and helpers for the host. It holds the registry path, the key, method and
 * message names, the PKCS#11 library names and a password cache period. The static constructor
 * formats the assembly version and decodes the embedded base64 public keys, which CheckSignature
 * then tries one by one with ECDSA. A single static JObject holds the configuration:
 * SetConfiguration replaces it, and the Get methods read from it with fallbacks. GetMac finds the
 * adapter the OS uses to reach a host and caches its address, and the DEBUG-only Log methods
 * append to a file under a shared lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace GARDELIX {
    class Shared {

        public const string RegKeyPath = @"Software\GARDELIX";

        public const string GARDELIX_USER_ID = "GARDELIX_USER_ID";
        public const string GARDELIX_USER_LNAME = "GARDELIX_USER_LNAME";
        public const string GARDELIX_USER_MNAME = "GARDELIX_USER_MNAME";
        public const string GARDELIX_USER_FNAME = "GARDELIX_USER_FNAME";
        public const string GARDELIX_USER_NAME = "GARDELIX_USER_NAME";
        public const string GARDELIX_CRYPTO_PROVIDER = "cryptoProvider";
        public const string GARDELIX_CRYPTO_PROVIDERS = "GARDELIX_CRYPTO_PROVIDERS";
        public const string GARDELIX_CSR_DATA = "GARDELIX_CSR_DATA";
        public const string GARDELIX_LEGACY_USER_ID = "GARDELIX_LEGACY_USER_ID";
        public const string GARDELIX_LEGACY_USER_NAME = "GARDELIX_LEGACY_USER_NAME";
        public const string GARDELIX_RANDOM = "GARDELIX_RANDOM";

        public const string JSON_METHOD_NAME = "methodName";
        public const string JSON_REQUEST_ID = "requestId";
        public const string JSON_ERROR = "error";
        public const string JSON_ERROR_MESSAGE = "message";
        public const string JSON_ERROR_CODE = "code";
        public const string JSON_DATA = "data";
        public const string JSON_HAS_ERROR = "hasError";
        public const string JSON_SESSION_ID = "sessionId";

        public const string METHOD_PRE_OPEN_SESSION = "pre-open-session";
        public const string METHOD_OPEN_SESSION = "open-session";
        public const string METHOD_UPDATE_CA = "update-ca";
        public const string METHOD_UPDATE_CRL = "update-crl";
        public const string METHOD_GET_PROVIDERS = "get-providers";
        public const string METHOD_SELECT_PROVIDER = "select-provider";
        public const string METHOD_GET_MAC_ADDRESS = "get-mac-address";
        public const string METHOD_ENUMERATE_KEYS = "enumerate-keys";
        public const string METHOD_GET_LOADED_KEY = "get-loaded-key";
        public const string METHOD_LOAD_KEY = "load-key";
        public const string METHOD_UNLOAD_KEY = "unload-key";
        public const string METHOD_SIGN = "sign";
        public const string METHOD_SIGN_ASYNC = "sign-async";
        public const string METHOD_GET_INFO = "get-info";
        public const string METHOD_EXIT = "exit";
        public const string METHOD_IMPORT_KEY = "import-legacy-key";
        public const string METHOD_GET_1C_PATH = "get-1c-path";
        public const string METHOD_SET_1C_PATH = "set-1c-path";
        public const string METHOD_READ_1C_FILE = "read-1c-file";
        public const string METHOD_WRITE_1C_FILE = "write-1c-file";
        public const string METHOD_CREATE_CSR = "create-csr";
        public const string METHOD_DELETE_KEY = "delete-key";
        public const string METHOD_FINALIZE_KEY = "finalize-key";
        public const string METHOD_CLOSE_SESSION = "close-session";

        public const string STR_USER_TIMEOUT = "Тайм-аут ожидания действий пользователя";
        public const string STR_USER_REFUSED_PASSWORD = "Пользователь отказался от ввода пароля";
        public const string STR_USER_REFUSED_TO_SELECT = "Пользователь отказался от выбора";
        public const string STR_USER_REFUSED_TO_SIGN = "Пользователь отказался от подписания документа";
        public const string STR_METADATA_IMPORT_REQUIRED = "Неизвестный ключ";

        public const string DLL_JACARTA2 = "jcPKCS11-2.dll";
        public const string DLL_RUTOKEN2 = "rtPKCS11ECP.dll";

        /// <summary>
        /// 30 * 60 * 1000 = 1,800,000, which is 30 minutes when read as milliseconds.
        /// </summary>
        public const int GARDELIX_PASSWORD_CACHE_TIMEOUT = 30 * 60 * 1000;

        /// <summary>
        /// Set once by the static constructor and read-only afterwards.
        /// </summary>
        public static readonly string Version;
        /// <summary>
        /// DER key bytes decoded from strKeys, in the same order. CheckSignature accepts a
        /// signature as soon as any one of them verifies it.
        /// </summary>
        public static readonly List<byte[]> publicKeys;
        /// <summary>
        /// Base64 text decoded once in the static constructor. A malformed entry would make
        /// Convert.FromBase64String throw during type initialization, so the whole class would fail
        /// to load.
        /// </summary>
        private static readonly string[] strKeys = {
            "MFYwEAYHKoZIzj0CAQYFK4EEAAoDQgAEns2WWtiQZu+aCYWrwxvAbYvgl4xdKv9l6DQqCeYiSwEhq6Q6sxmJIzsXx3BbBSNIC31cCvJMVTVV8IE6uVAkLQ==",
            "MFYwEAYHKoZIzj0CAQYFK4EEAAoDQgAEjX+5tS3thdbKhXZetDV1m73UFXgtCwkUIqxr8CYbOXzrQeggN9bF30byPOI2+ZxW4fLi2JZFWny4NiLOozaBfQ==",
            "MFYwEAYHKoZIzj0CAQYFK4EEAAoDQgAEl+X+qLqApEr8GdUHV90SzWEho3gaaR1gTsgblL2PhnxLTymUb7nYEGV0p/tpMl5X6WmXgm40XSXNvC0NGqzrcQ=="
        };

        /// <summary>
        /// Starts as an empty object, so the getters return their defaults until SetConfiguration
        /// succeeds.
        /// </summary>
        static JObject config = new JObject();

        static Shared() {
            Version version = typeof(Shared).Assembly.GetName().Version;
            Version = String.Format("{0:D2}{1:D2}{2:D2}{3:D2}", version.Major, version.Minor, version.Build, version.Revision);

            publicKeys = new List<byte[]>();
            foreach (string strKey in strKeys) {
                publicKeys.Add(Convert.FromBase64String(strKey));
            }
        }

        /// <summary>
        /// The input is decoded as base64, then UTF-8, then JSON. Bad base64, invalid JSON or a
        /// non-object root all throw inside the try, and the previous config is kept. A literal
        /// null payload sets config to null, after which every getter falls into its catch and
        /// returns the default.
        /// </summary>
        public static void SetConfiguration(string strBase64EncodedConfig) {
            try {
                config = (JObject)JsonConvert.DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(strBase64EncodedConfig)));
            } catch { }
        }

        /// <summary>
        /// Returns the value only when the key exists. A missing key, or any exception during
        /// lookup or conversion, yields defaultValue.
        /// </summary>
        public string GetConfigString(string param, string defaultValue = null) {
            try {
                if (config.ContainsKey(param)) {
                    return config.Value<string>(param);
                }
            } catch { }
            return defaultValue;
        }

        /// <summary>
        /// Same lookup as GetConfigString. A present value that cannot be converted to int throws,
        /// is caught, and yields defaultValue.
        /// </summary>
        public int GetConfigInt(string param, int defaultValue = 0) {
            try {
                if (config.ContainsKey(param)) {
                    return config.Value<int>(param);
                }
            } catch { }
            return defaultValue;
        }

        /// <summary>
        /// Shared by all callers. Once set, it is returned by every call with cached=true until a
        /// call with cached=false replaces it.
        /// </summary>
        static public string cachedAddress;
        /// <summary>
        /// Formats the adapter bytes as colon-separated hex, so 00-1A-2B-3C-4D-5E becomes
        /// "00:1A:2B:3C:4D:5E". A failure returns null and leaves the cache unchanged, so the next
        /// call tries again.
        /// </summary>
        static public string GetMac(String hostUri, bool cached = true) {
            if (cached && cachedAddress != null) {
                return cachedAddress;
            }
            String useurl = hostUri;
            if (useurl == null || hostUri.StartsWith("file://") || hostUri.StartsWith("http://localhost")) {
                // Для "пустых" или locahost запросов возвращаем mac-адрес сетевого адаптера подключенного к интернету.
                useurl = "https://www.yandex.ru";
            }
            PhysicalAddress address = null;
            try {
                // Only the first resolved address is used. The port comes from the Uri and
                // defaults to the scheme's port, for example 443 for https. Any DNS, URI or
                // connection error is caught below and gives null.
                IPAddress addr = Dns.GetHostAddresses(new Uri(useurl).Host)[0];
                int port = new Uri(useurl).Port;
                address = GetCurrentMAC(addr, port);
            } catch (Exception) {
                address = null;
            }

            if (address == null) {
                return null;
            }

            cachedAddress = BitConverter.ToString(address.GetAddressBytes()).Replace("-", ":");
            return cachedAddress;
        }

        /// <summary>
        /// Opens a real TCP connection so that the OS picks the local source address. It then
        /// returns the physical address of the interface that owns that address.
        /// </summary>
        private static PhysicalAddress GetCurrentMAC(IPAddress addr, int port) {
            // Этот метод не работает с localhost.
            // Для этих случаев необходимо выбирать mac-адрес адаптера подключенного к интернету.
            const int kWaitTime = 100;

            IPAddress local;
            NetworkInterface[] allNetworkInterfaces;
            using (TcpClient s = new TcpClient()) {
                // Connect is synchronous: it either completes or throws. The loop only waits, in
                // 100 ms steps, until Connected reports true.
                s.Client.Connect(new IPEndPoint(addr, port));
                while (!s.Connected) {
                    Thread.Sleep(kWaitTime);
                }
                // The local endpoint address is the one the routing table picked for this
                // destination. It is what gets matched against the interfaces.
                local = ((IPEndPoint)s.Client.LocalEndPoint).Address;
                s.Client.Disconnect(false);
                allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                s.Close();
            }

            if ((allNetworkInterfaces != null) && (allNetworkInterfaces.Length > 0)) {
                foreach (NetworkInterface networkInterface in allNetworkInterfaces) {
                    UnicastIPAddressInformationCollection unicasts = networkInterface.GetIPProperties().UnicastAddresses;
                    if ((unicasts != null) && (unicasts.Count > 0)) {
                        for (int i = 0; i < unicasts.Count; i++) {
                            // The first interface with a unicast address equal to the local
                            // address wins. If none matches, the method falls through to null.
                            if (unicasts[i].Address.Equals(local)) {
                                return networkInterface.GetPhysicalAddress();
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are removed in other builds,
        /// including the evaluation of their arguments.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Log(string prefix, string what) {
            // Логгирование в файл с указанием префикса декодирует строки кириллицы в Си++ библиотеке.
            // В строке файла вместо кириллицы записываются "?????".
            lock (loggerLock) {
                // Each line holds a millisecond timestamp, the process id, the prefix and the
                // text. The pid tells apart lines from several processes writing the same file.
                string str = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}\n", DateTime.Now, Process.GetCurrentProcess().Id, prefix, what);
                // The file goes under the current working directory, which can differ from
                // GetAppPath(). The lock only serialises threads within this process.
                File.AppendAllText(System.IO.Directory.GetCurrentDirectory() + "\\host.log", str);
            }
        }

        [Conditional("DEBUG")]
        public static void Log(string what) {
            // Builds a thread label, using the managed thread id when the thread has no name. The
            // label is not written anywhere.
            string threadName = ((Thread.CurrentThread.Name == null) || (Thread.CurrentThread.Name.Length == 0)) ? String.Format("systemThread-{0}", Thread.CurrentThread.ManagedThreadId) : Thread.CurrentThread.Name;
        }

        [Conditional("DEBUG")]
        public static void Log(string prefix, Exception e) {
        }

        [Conditional("DEBUG")]
        public static void Log(Exception e) {
            string threadName = ((Thread.CurrentThread.Name == null) || (Thread.CurrentThread.Name.Length == 0)) ? String.Format("systemThread-{0}", Thread.CurrentThread.ManagedThreadId) : Thread.CurrentThread.Name;
        }

        /// <summary>
        /// Shared by every Log overload that writes the file.
        /// </summary>
        private static object loggerLock = new object();


        /// <summary>
        /// Joins the items with ", " inside braces. ["a","b"] gives "{a, b}", an empty list gives
        /// "{}", and null gives null. The separator is added only once the builder is non-empty, so
        /// ["","b"] gives "{b}".
        /// </summary>
        public static string List2Str(List<string> strings) {
            if (null == strings) {
                return null;
            }
            StringBuilder builder = new StringBuilder();
            foreach (string str in strings) {
                if (0 < builder.Length) {
                    builder.Append(", ");
                }
                builder.Append(str);
            }
            return builder.Insert(0, "{").Append("}").ToString();
        }

        static bool ECDSAVerify(byte[] key, byte[] signature, byte[] data) {
            // Parsing the DER key or signature can throw, and the exception reaches
            // CheckSignature's caller.
            EllipticCurve.PublicKey publicKey = EllipticCurve.PublicKey.fromDer(key);
            EllipticCurve.Signature sign = EllipticCurve.Signature.fromDer(signature);
            // The data bytes are turned back into an ASCII string because the verify call takes a
            // string message.
            return EllipticCurve.Ecdsa.verify(Encoding.ASCII.GetString(data), sign, publicKey);
        }

        public static bool CheckSignature(string strSignature, string strData) {
            // Invalid base64 throws FormatException, which is not caught here.
            byte[] signature = Convert.FromBase64String(strSignature);
            // ASCII encoding turns each non-ASCII character into '?', so verification runs over
            // that form of the text.
            byte[] data = Encoding.ASCII.GetBytes(strData);

            // Keys are tried in publicKeys order, and the first success returns true. Returns
            // false only after every key has failed.
            foreach (byte[] key in publicKeys) {
                if (ECDSAVerify(key, signature, data)) {
                    return true;
                }
            }

            return false;
        }

        public static string GetAppPath() {
            // Returns the folder of the executing assembly, not the working directory used by Log.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
