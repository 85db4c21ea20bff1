/*
 * Binds the PKCS#11 token base class to the vendor library at Shared.DLL_RUTOKEN2 and looks up
 * slots by token serial number. A static map from serial to slot is shared by all instances and
 * guarded by one static lock; Enumerate rebuilds it and FindSlot reads it. Requests and signatures
 * are produced by session extension methods, using the key and certificate handles the base class
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Attribute = Net.Pkcs11Interop.HighLevelAPI80.ObjectAttribute;


namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    internal class RutokenECP2PKCS11 : PKCS11Token
    {

        public RutokenECP2PKCS11() : base(Shared.DLL_RUTOKEN2) { }

        internal override ISlot FindSlot(string Serial)
        {
            ISlot slot = null;

            lock (locker)
            {
                // On a miss, the map is rebuilt once from the present tokens; this covers a token
                // plugged in after the last Enumerate. If the serial is still absent, slot stays
                // null and OpenSession throws TOKEN_UNPLUGGED.
                if (!slots.TryGetValue(Serial, out slot))
                {
                    Enumerate();
                    slots.TryGetValue(Serial, out slot);
                }
            }

            return slot;
        }

        internal List<string> Enumerate()
        {
            List<string> lst = new List<string>();

            lock (locker)
            {
                // Clearing before refilling drops the slots of tokens that have been removed.
                slots.Clear();

                foreach (var slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                {
                    // Серийный номер Рутокен - в сведениях о токене, дополненный пробелами.
                    string serial = slot.GetTokenInfo().SerialNumber.Trim().ToUpper();
                    // Keys are stored trimmed and upper-cased, so FindSlot matches only a serial
                    // given in that form. A second token with the same serial makes Add throw
                    // ArgumentException.
                    slots.Add(serial, slot);
                    lst.Add(serial);
                }
            }

            return lst;
        }

        /// <summary>
        /// The slots may come from another instance's library; OpenSession uses only their SlotId
        /// and matches it against its own library's slot list.
        /// </summary>
        internal static Dictionary<string, ISlot> slots = new Dictionary<string, ISlot>();

        internal override List<Attribute> GetAdditionalAttributes(byte[] bCertificate)
        {
            // CKA_SUBJECT - имя владельца сертификата в DER.
            return new List<Attribute> { new Attribute(CKA.CKA_SUBJECT, new X509Certificate2(bCertificate).SubjectName.RawData) };
        }

        internal override byte[] makeCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts)
        {
            return this.session.CreateCSR_RutokenECP2(dn, attrs, exts, hPrivateKey, hPublicKey);
        }

        internal override byte[] makeSignature(byte[] data, uint flags)
        {
            return this.session.PKCS7Sign_RutokenECP2(data, hCertificate, hPrivateKey, flags);
        }

        private static readonly object locker = new object();
    }
}
