using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders.Common
{
    /// <summary>
    /// Тип криптопровайдера. Unknown - значение по умолчанию.
    /// </summary>
    [ComVisible(false)]
    public enum CryptoProviderType
    {
        Unknown,
        CryptoPro_40,
        MessagePro4,
        RutokenECP2,
        JaCarta2,
        Demo
    }

    /// <summary>
    /// Флаги расширения "Использование ключа" (2.5.29.15), по именам из шаблона запроса.
    /// </summary>
    [ComVisible(false)]
    public enum BasicKeyUsages
    {
        digitalSignature,
        nonRepudiation,
        keyEncipherment,
        dataEncipherment,
        keyAgreement,
        keyCertSign,
        cRLSign,
        encipherOnly,
        decipherOnly
    }
}
