using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.PKCS11Tokens;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Attribute = Net.Pkcs11Interop.HighLevelAPI80.ObjectAttribute;
using Mechanism = Net.Pkcs11Interop.HighLevelAPI80.Mechanism;

namespace GARDELIX.CryptoProviders
{
    /// <summary>
    /// Провайдер СКЗИ "JaCarta-2 ГОСТ".
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class Jacarta2 : ICryptoProvider
    {
        /// <summary>
        /// Set by TokenPluggedIn and cleared by TokenRemoved. Every method that opens a session
        /// throws TOKEN_UNPLUGGED while this is null.
        /// </summary>
        PhysicalToken ptoken;

        /// <summary>
        /// Процедура инициализации.
        /// </summary>
        public Jacarta2()
        {
            // Four slots per device. SearchForLegacyCertificates passes this count to the token
            // search.
            Info = new CryptoProviderInfo()
            {
                Hardware = true, // аппаратное СКЗИ
                SlotCount = 4, // количество слотов
                Type = CryptoProviderType.JaCarta2, // тип СКЗИ
                Name = "JaCarta-2 ГОСТ" // название СКЗИ
            };
        }

        /// <summary>
        /// Информация о провайдере.
        /// </summary>
        public CryptoProviderInfo Info { get; private set; }


        /// <summary>
        /// Вспомогательное свойство для упрощения работы с токеном.
        /// </summary>
        private Jacarta2PKCS11 Token
        {
            get
            {
                // This is null when no token is plugged or ptoken.Token holds no Jacarta2PKCS11.
                // Session reports that case as an unplugged token.
                return (ptoken?.Token as Jacarta2PKCS11);
            }
        }
        
        
        /// <summary>
        /// Открывает сессию работы с токеном.
        /// </summary>
        /// <param name="password">Пароль токен (PIN), если != null</param>
        /// <param name="serial">Серийный номер токена</param>
        private void Session(string serial, MaskedBuffer password = null)
        {
            if (ptoken == null)
            {
                throw new GARDELIXException("Токен не подключен", "TOKEN_UNPLUGGED");
            }

            if (Token == null)
            {
                throw new GARDELIXException("Токен не подключен", "TOKEN_UNPLUGGED");
            }

            if (!Token.HasSession)
            {
                Token.OpenSession(serial);
            }

            if ((password != null) && !Token.LoggedIn)
            {
                Token.Login(password);
            }
        }

        /// <summary>
        /// Изменение парольной фразы доступа к закрытому ключу.
        /// </summary>
        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            // No password is passed, so the session may stay unauthenticated. ChangePIN receives
            // both the old and new PIN itself.
            Session(context.Container.Serial);

            Token.ChangePIN(context.Password, context.NewPassword);
        }
        
        /// <summary>
        /// Проверка введенного пароля защиты закрытого ключа.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="newKey">Проверить новый или старый пароль (актуально для провайдеров, поддерживающих разные ключевые контейнеры с разным паролем)</param>
        /// <returns></returns>
        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            // The session is opened without a password so that the login below is the one actually
            // tested.
            Session(context.Container.Serial);

            // разлогиниться, если уже залогинились
            if (Token.LoggedIn)
            {
                // Logging out first makes Login check context.Password instead of reporting an
                // earlier login.
                Token.Logout();
            }

            // вход по паролю
            return Token.Login(context.Password);
        }

        /// <summary>
        /// Процедура освобождения ресурсов.
        /// </summary>
        public void Done()
        {
            // Dispose runs in finally, so the token is released even when CloseSession throws.
            // Nothing is done when no token object is attached.
            if (Token != null)
                try
                {
                    if (Token.HasSession)
                    {
                        Token.CloseSession();
                    }
                }
                finally
                {
                    Token.Dispose();
                }
        }

        /// <summary>
        /// Генерация пары ключей.
        /// </summary>
        public void GenerateKeyPair(CryptoContext context)
        {
            // Logs in with the PIN, because the private key below is created with CKA_PRIVATE =
            // true.
            Session(context.Container.Serial, context.Password);

            Mechanism keyGenMechanism = new Mechanism(CKM.CKM_GOSTR3410_KEY_PAIR_GEN);

            // Both keys get the same CKA_ID and the same parameter set. The labels differ only by
            // the "(закрытый ключ)" suffix on the private key.
            var publicKeyAttributes = new List<Attribute>()
            {
                new Attribute(CKA.CKA_TOKEN, true),
                new Attribute(CKA.CKA_LABEL, label),
                new Attribute(CKA.CKA_GOSTR3410_PARAMS, bGost3410Params),
                new Attribute(CKA.CKA_GOSTR3411_PARAMS, bGostR3411_256),
                new Attribute(CKA.CKA_PRIVATE, false),
                new Attribute(CKA.CKA_SIGN, true),
                new Attribute(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                new Attribute(CKA.CKA_ID, "gardelix")
            };
            var privateKeyAttributes = new List<Attribute>()
            {
                new Attribute(CKA.CKA_TOKEN, true),
                new Attribute(CKA.CKA_LABEL, label + " (закрытый ключ)"),
                new Attribute(CKA.CKA_GOSTR3410_PARAMS, bGost3410Params),
                new Attribute(CKA.CKA_PRIVATE, true),
                new Attribute(CKA.CKA_SIGN, true),
                new Attribute(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                new Attribute(CKA.CKA_ID, "gardelix")
            };

            // Objects awaiting a certificate are tagged "new". For example, slot 2 gives
            // "slot[2][new]". DeleteKey builds the same form and uses "active" once a certificate
            // is present.
            string keyId = String.Format("slot[{0}][new]", context.Container.Slot);

            // Очистка связанных объектов
            while (Token.DeletePrivateKey(keyId));
            while (Token.DeletePublicKey(keyId));
            while (Token.DeleteCertificate(keyId));

            Token.GenerateKeyPair(
                    keyGenMechanism,
                    publicKeyAttributes,
                    privateKeyAttributes);

            // Runs after generation, so the tag is attached to the freshly created pair.
            Token.SetKeyId(keyId);
        }

        /// <summary>
        /// Процедура инициализации.
        /// </summary>
        public void Init()
        {
            // Проверка версии драйвера.

            IntPtr module = NativeMethods.LoadLibrary(Shared.DLL_JACARTA2);
            // LoadLibrary returns zero when the driver DLL cannot be found or loaded.
            if (module == IntPtr.Zero)
            {
                throw new Exception("Драйвер не установлен");
            }
            var fullPath = new System.Text.StringBuilder(512);
            // The full path of the loaded module is needed, so the version is read from the DLL
            // that Windows actually resolved.
            NativeMethods.GetModuleFileName(module, fullPath, fullPath.Capacity);
            var fvi = FileVersionInfo.GetVersionInfo(fullPath.ToString());
            // Built from the four numeric file-version parts, so text suffixes in the version
            // string do not affect parsing.
            var moduleVersion = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);

            // Comparison is component by component. For example, 2.4.0.3000 passes and 2.3.9.9999
            // fails.
            var minVersion = new Version("2.4.0.2923");

            // The module is freed before the check, so a too-old driver is not left loaded when
            // the exception is thrown.
            NativeMethods.FreeLibrary(module);

            if (moduleVersion.CompareTo(minVersion) < 0)
            {
                throw new Exception("Версия драйвера " + moduleVersion.ToString() + " меньше чем " + minVersion.ToString());
            }
        }

        /// <summary>
        /// Создание запроса на сертификат ключа проверки электронной подписи.
        /// </summary>
        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            // The request is built and signed with the key pair on the token, so a PIN login is
            // required.
            Session(context.Container.Serial, context.Password);

            Dictionary<string, string> attributes = new Dictionary<string, string>();
            Dictionary<string, string> extensions = new Dictionary<string, string>();

            // Extension: {2.5.29.15} Key Usage
            extensions.Add("keyUsage", string.Join(",", context.CertificateRequestData.basicKeyUsage.usages));

            // Extension: {2.5.29.37} Extended Key Usage
            extensions.Add("extendedKeyUsage", string.Join(",", context.CertificateRequestData.extendedKeyUsage.usages));

            // Extension: {2.5.29.32} Certificate Policies
            List<string> policies = new List<string>();
            int extLength = 0;
            foreach (string s in context.CertificateRequestData.certificatePolicies.policies)
            {
                string d = Utils.oid2der(s, false);
                // oid2der yields colon-separated hex pairs, so n bytes take 3n-1 characters. For
                // example, "2A:85:03" has 8 characters, which gives (8+1)/3 = 3 bytes.
                int l = (d.Length + 1) / 3;
                // Each policy adds 4 header bytes: SEQUENCE tag and length, then OID tag and
                // length. A 3-byte OID therefore adds 7.
                extLength += (l + 4);
                // Each entry is written as SEQUENCE { OID }. For a 3-byte OID this is
                // "30:05:06:03:..." followed by the OID bytes.
                policies.Add("30:" + string.Format("{0:X2}", (l + 2)) + ":06:" + string.Format("{0:X2}", l) + ":" + d);
            }
            string critical = context.CertificateRequestData.certificatePolicies.critical ? "critical," : "";
            // Every length is written as one byte in the short DER form, which holds values up to
            // 127. With no policies, the value is "DER:30:00:" followed by an empty list.
            extensions.Add("2.5.29.32", critical + "DER:30:" + string.Format("{0:X2}", extLength) + ":"
                                        + string.Join(":", policies));

            // Extension: {1.3.6.1.4.1.311.21.7} Certificate Template Name v1
            extensions.Add("1.3.6.1.4.1.311.21.7", "DER:30:10:06:08:2A:85:03:02:02:2E:00:08:02:01:01:02:01:00");

            // Extension: {1.2.643.100.111} Subject Sign Tool
            extensions.Add("1.2.643.100.111", "DER:0C:5A:D0:A1:D0:9A:D0:97:D0:98:20:22:D0:9A:D1:80:D0:B8:D0:BF:D1:82:D0:BE:D1:82:D0:BE:D0:BA:D0:B5:D0:BD:20:32:20:D0:AD:D0:9F:22:20:D0:B2:20:D1:81:D0:BE:D1:81:D1:82:D0:B0:D0:B2:D0:B5:20:D0:B8:D0:B7:D0:B4:D0:B5:D0:BB:D0:B8:D1:8F:20:4A:61:43:61:72:74:61:20:D0:93:D0:9E:D0:A1:D0:A2");

            // attributes stays empty, so the request carries only the extensions and the subject
            // name.
            return Token.CreateCSR(context.CertificateRequestData.distinguishedName, attributes, extensions);
        }

        /// <summary>
        /// Формирование электронной подписи BES формата.
        /// </summary>
        /// <param name="context">Контекст СКЗИ.</param>
        /// <param name="data">Данные для вычисления электронной подписи.</param>
        /// <returns></returns>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            Session(context.Container.Serial, context.Password);

            // The flag value 1 is passed unchanged to the token signing call.
            return Token.Pkcs7Sign(context, data, 1u);
        }

        /// <summary>
        /// Сохранение сертификата ключа проверки электронной подписи в хранилище.
        /// </summary>
        /// <param name="context">Контекст СКЗИ.</param>
        /// <param name="certificate">Сертификат в формате DER.</param>
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            Session(context.Container.Serial);
            // Writes to the token, then records the certificate in the token's metadata.
            Token.StoreCertificate(context, certificate);
            ptoken.StoreCertificate(context.Container.UserId, certificate);
        }

        /// <summary>
        /// Импорт УКЭП с токена JaCarta-2 ГОСТ
        /// </summary>
        /// <param name="config">Информация об УКЭП</param>
        /// <returns></returns>
        public bool ImportExistingKey(KeyConfig config)
        {
            if (ptoken == null)
                throw new GARDELIXException("Токен не подключен", "TOKEN_UNPLUGGED");

            // Returns true whenever no exception is thrown.
            ptoken.ImportLegacyKey(config);

            return true;
        }

        /// <summary>
        /// Reports only whether a device is attached. The context is not inspected.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            if (ptoken == null)
                return false;

            return true;
        }

        /// <summary>
        /// Поиск сертификатов ключей подписи на токене
        /// </summary>
        /// <param name="context"></param>
        /// <param name="knownCerts">Список контейнеров", не входящих в резльтирующую строку</param>
        /// <returns></returns>
        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            Session(context.Container.Serial);

            // Slots whose numbers are in knownCerts are left out of the result.
            return Token.SearchForCertificates(Info.SlotCount, knownCerts);
        }

        /// <summary>
        /// Запись данных метаинформации на устройство
        /// </summary>
        public void SaveMetadata(CryptoContext context, byte[] data)
        {
            Session(context.Container.Serial);

            Token.SaveMetadata(data);
        }

        /// <summary>
        /// Чтение данных метаинформации с устройства
        /// </summary>
        public byte[] LoadMetadata(CryptoContext context)
        {
            Session(context.Container.Serial);

            return Token.LoadMetadata();
        }

        /// <summary>
        /// Событие подключения устройства
        /// </summary>
        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
            // When the same device is reported again, the existing token object and its open
            // session are kept.
            if (this.ptoken != physicalToken)
            {
                this.ptoken = physicalToken;

                this.ptoken.Token = new Jacarta2PKCS11();
            }
        }

        /// <summary>
        /// Событие отключения устройства
        /// </summary>
        public void TokenRemoved()
        {
            // Done closes and disposes the token first. Every session calls this for each key of
            // the token: once ptoken is cleared, later calls do nothing.
            Done();

            this.ptoken?.Token = null;
            // Clearing ptoken makes a later plug-in, even of the same device object, create a new
            // token.
            this.ptoken = null;
        }

        /// <summary>
        /// Перечислить доступные в системе устройства
        /// </summary>
        /// <returns>список токенов</returns>
        public List<string> Enumerate()
        {
            // Uses a temporary token object, released afterwards. The slot map it fills is static,
            // so FindSlot in every instance sees the result.
            using (Jacarta2PKCS11 token = new Jacarta2PKCS11())
            {
                return token.Enumerate();
            }
        }

        /// <summary>
        /// Удаление закрытого ключа (контейнера), сопутствующих данных, запрошенного сертификата и сертификата ключа проверки электронной подписи
        /// </summary>
        public void DeleteKey(CryptoContext context)
        {
            // The private key is deleted too, so a PIN login is required.
            Session(context.Container.Serial, context.Password);

            int slot = context.Container.Slot;
            // Containers without a certificate use the "new" tag set by GenerateKeyPair.
            // Containers with one use "active".
            string type = (context.Container.Certificate == null) ? "new" : "active";
            string keyId = String.Format("slot[{0}][{1}]", slot, type);

            // Key metadata is removed only when DeleteAll reports success.
            if (Token.DeleteAll(keyId))
                ptoken.RemoveKeyMetadata(context.Container);
        }

        // 1.2.643.2.2.35.1 - Параметры алгоритма формирования подписи ГОСТ Р 34.10–2001 Алгоритм формирования подписи с 256-битным ключом
        private static readonly byte[] bGost3410Params = Utils.oid2bytes("1.2.643.2.2.35.1", true);

        // 1.2.643.7.1.1.2.2 - Функция хэширования ГОСТ Р 34.11-2012 256 бит
        private static readonly byte[] bGostR3411_256 = Utils.oid2bytes("1.2.643.7.1.1.2.2", true);

        /// <summary>
        /// Also the visible label of the pair until a certificate is stored.
        /// </summary>
        private const string label = "Запрос создан, ожидается выпуск сертификата"; // CKA_LABEL
    }
}
