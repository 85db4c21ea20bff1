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
    /// Провайдер СКЗИ "Рутокен ЭЦП 2.0".
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class RutokenECP2 : ICryptoProvider
    {
        /// <summary>
        /// Set by TokenPluggedIn and cleared by TokenRemoved. Session throws while it is null.
        /// </summary>
        PhysicalToken ptoken;

        /// <summary>
        /// Процедура инициализации.
        /// </summary>
        public RutokenECP2()
        {
            // Four slots per device. SearchForLegacyCertificates passes this count to the token
            // search.
            Info = new CryptoProviderInfo()
            {
                Hardware = true, // аппаратное СКЗИ
                SlotCount = 4, // количество слотов
                Type = CryptoProviderType.RutokenECP2, // тип СКЗИ
                Name = "Рутокен ЭЦП 2.0" // название СКЗИ
            };
        }

        /// <summary>
        /// Информация о провайдере.
        /// </summary>
        public CryptoProviderInfo Info { get; private set; }


        /// <summary>
        /// Вспомогательное свойство для упрощения работы с токеном.
        /// </summary>
        private RutokenECP2PKCS11 Token
        {
            get
            {
                // This is null when ptoken.Token holds no RutokenECP2PKCS11.
                return (ptoken?.Token as RutokenECP2PKCS11);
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
                // Unlike the other checks, these two exceptions carry a null code rather than
                // TOKEN_UNPLUGGED.
                throw new GARDELIXException("Токен не подключен", null);
            }

            if (Token == null)
            {
                throw new GARDELIXException("Токен не подключен - 2", null);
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

            // Here the class is set explicitly and CKA_ID is not set. The hash parameters go on
            // the private key, which also allows derivation.
            var publicKeyAttributes = new List<Attribute>()
            {
                new Attribute(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY),
                new Attribute(CKA.CKA_LABEL, label),
                new Attribute(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                new Attribute(CKA.CKA_TOKEN, true),
                new Attribute(CKA.CKA_PRIVATE, false),
                new Attribute(CKA.CKA_GOSTR3410_PARAMS, bGost3410Params),
            };
            var privateKeyAttributes = new List<Attribute>()
            {
                new Attribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                new Attribute(CKA.CKA_LABEL, label + " (закрытый ключ)"),
                new Attribute(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                new Attribute(CKA.CKA_TOKEN, true),
                new Attribute(CKA.CKA_PRIVATE, true),
                new Attribute(CKA.CKA_DERIVE, true),
                new Attribute(CKA.CKA_GOSTR3410_PARAMS, bGost3410Params),
                new Attribute(CKA.CKA_GOSTR3411_PARAMS, bGostR3411_256),
            };

            // For example, slot 2 gives "slot[2][new]". DeleteKey uses the same form.
            string keyId = String.Format("slot[{0}][new]", context.Container.Slot);

            // Очистка связанных объектов
            while (Token.DeletePrivateKey(keyId)) ;
            while (Token.DeletePublicKey(keyId)) ;
            while (Token.DeleteCertificate(keyId)) ;

            Token.GenerateKeyPair(
                    keyGenMechanism,
                    publicKeyAttributes,
                    privateKeyAttributes);

            // Runs after generation, so the tag goes on the new pair.
            Token.SetKeyId(keyId);
        }

        /// <summary>
        /// Процедура инициализации.
        /// </summary>
        public void Init()
        {
            // Проверка версии драйвера.

            IntPtr module = NativeMethods.LoadLibrary("rtPKCS11.dll");
            // LoadLibrary returns zero when the driver DLL cannot be found or loaded.
            if (module == IntPtr.Zero)
            {
                throw new Exception("Драйвер не установлен");
            }
            var fullPath = new System.Text.StringBuilder(512);
            NativeMethods.GetModuleFileName(module, fullPath, fullPath.Capacity);
            var fvi = FileVersionInfo.GetVersionInfo(fullPath.ToString());
            // Parsed from the version string, so the string must have the "a.b[.c[.d]]" numeric
            // form or the Version constructor throws.
            var moduleVersion = new Version(fvi.FileVersion);

            var minVersion = new Version("4.2.5.0");

            // The module is freed before the check, so a failing version does not leave it loaded.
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
            Session(context.Container.Serial, context.Password);

            Dictionary<string, string> attributes = new Dictionary<string, string>();
            Dictionary<string, string> extensions = new Dictionary<string, string>();

            // Extension: {2.5.29.15} Key Usage
            extensions.Add("keyUsage", string.Join(",", context.CertificateRequestData.basicKeyUsage.usages));

            // Extension: {2.5.29.37} Extended Key Usage
            extensions.Add("extendedKeyUsage", string.Join(",", context.CertificateRequestData.extendedKeyUsage.usages));

            // Extension: {2.5.29.32} Certificate Policies
            List<string> policies = new List<string>();
            // Total length of all policy entries, at 4 header bytes plus the OID length for each.
            int extLength = 0;
            foreach (string s in context.CertificateRequestData.certificatePolicies.policies)
            {
                string d = Utils.oid2der(s, false);
                // n bytes in colon-separated hex take 3n-1 characters. For example, 8 characters
                // give 3 bytes.
                int l = (d.Length + 1) / 3;
                extLength += (l + 4);
                // Each entry is SEQUENCE { OID }. For a 3-byte OID this is "30:05:06:03:..."
                // followed by the OID bytes.
                policies.Add("30:" + string.Format("{0:X2}", (l + 2)) + ":06:" + string.Format("{0:X2}", l) + ":" + d);
            }
            string critical = context.CertificateRequestData.certificatePolicies.critical ? "critical," : "";
            // Every length is written as one byte in the short DER form, which holds values up to
            // 127.
            extensions.Add("2.5.29.32", critical + "DER:30:" + string.Format("{0:X2}", extLength) + ":"
                                        + string.Join(":", policies));

            // Extension: {1.3.6.1.4.1.311.21.7} Certificate Template Name v1
            extensions.Add("1.3.6.1.4.1.311.21.7", "DER:30:10:06:08:2A:85:03:02:02:2E:00:08:02:01:01:02:01:00");

            // Extension: {1.2.643.100.111} Subject Sign Tool
            extensions.Add("1.2.643.100.111", "ASN1:UTF8String:СКЗИ \\\"Рутокен ЭЦП 2.0\\\"");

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
            // Writes to the token first, then records the certificate for the user on the physical
            // device object.
            Token.StoreCertificate(context, certificate);
            ptoken.StoreCertificate(context.Container.UserId, certificate);
        }

        /// <summary>
        /// Импорт УКЭП с токена Рутокен ЭЦП 2.0
        /// </summary>
        /// <param name="config">Информация об УКЭП</param>
        /// <returns></returns>
        public bool ImportExistingKey(KeyConfig config)
        {
            if (ptoken == null)
                throw new GARDELIXException("Токен не подключен", "TOKEN_UNPLUGGED");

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
        /// Очистка данных метаинформации на устройстве
        /// </summary>
        public void DeleteMetadata(CryptoContext context)
        {
            Session(context.Container.Serial);

            Token.DeleteMetadata();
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
            // When the same device is reported again, the existing token object and session are
            // kept.
            if (this.ptoken != physicalToken)
            {
                this.ptoken = physicalToken;

                this.ptoken.Token = new RutokenECP2PKCS11();
            }
        }

        /// <summary>
        /// Событие отключения устройства
        /// </summary>
        public void TokenRemoved()
        {
            // Every session calls this for each key of the token: once ptoken is cleared, later calls
            // do nothing.
            Done();

            this.ptoken?.Token = null;
            // Clearing ptoken makes every later call fail as unplugged until TokenPluggedIn runs
            // again.
            this.ptoken = null;
        }

        /// <summary>
        /// Перечислить доступные в системе устройства
        /// </summary>
        /// <returns>список токенов</returns>
        public List<string> Enumerate()
        {
            using (RutokenECP2PKCS11 token = new RutokenECP2PKCS11())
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
            // Containers without a certificate use the "new" tag. Containers with one use
            // "active".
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

        private const string label = "Запрос создан, ожидается выпуск сертификата"; // CKA_LABEL
    }
}
