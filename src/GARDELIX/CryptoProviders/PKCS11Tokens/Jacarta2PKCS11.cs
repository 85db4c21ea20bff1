/*
 * Binds the shared PKCS#11 token logic to the JaCarta-2 driver library. A static, lock-guarded map
 * from upper-cased reader serial to slot is rebuilt by Enumerate and read by FindSlot, which
 * rescans once when a serial is missing. Because the map and its lock are static, every instance
 * sees the same slots. Certificate storage adds a subject attribute, and CSR creation and signing
 * go to JaCarta-2 session calls.
 */
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Attribute = Net.Pkcs11Interop.HighLevelAPI80.ObjectAttribute;
using Slot = Net.Pkcs11Interop.HighLevelAPI.ISlot;
using SlotInfo = Net.Pkcs11Interop.HighLevelAPI.ISlotInfo;
using GARDELIX.CryptoProviders.Common;


namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    internal class Jacarta2PKCS11 :PKCS11Token
    {

        public Jacarta2PKCS11() : base(Shared.DLL_JACARTA2) { }

        internal override Slot FindSlot(string Serial)
        {
            Slot slot = null;

            // Monitor locks are reentrant, so calling Enumerate while this lock is held does not
            // deadlock.
            lock (locker)
            {
                // Keys are stored upper-cased and the default comparer is case-sensitive, so only
                // an upper-case serial can match. On a miss, one full rescan runs; if the serial
                // is still absent, null is returned.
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
                // Clearing first drops slots whose token has gone since the last scan.
                slots.Clear();

                foreach (var slot in pkcs11.GetSlotList(SlotsType.WithTokenPresent))
                {
                    SlotInfo slotInfo = slot.GetSlotInfo();
                    // Slots whose reader serial reads as null are left out of both the map and the
                    // returned list.
                    string serial = slot.Jacarta2_GetReaderSerial(slotInfo.SlotDescription)?.ToUpper();
                    if (serial != null)
                    {
                        slots.Add(serial, slot);
                        lst.Add(serial);
                    }
                }
            }

            return lst;
        }


        /// <summary>
        /// Static, so a scan by one instance, even a temporary one, is seen by all others.
        /// </summary>
        internal static Dictionary<string, Slot> slots = new Dictionary<string, Slot>();

        internal override List<Attribute> GetAdditionalAttributes(byte[] bCertificate)
        {
            List<Attribute> attrs = new List<Attribute>();

            CertificateParser certData = new CertificateParser(bCertificate);

            // Only the subject is added, set to the certificate's common name.
            attrs.Add(new Attribute(CKA.CKA_SUBJECT, certData.CommonName));

            return attrs;
        }

        internal override byte[] makeCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts)
        {
            return this.session.CreateCSR_Jacarta2(dn, attrs, exts, hPrivateKey, hPublicKey);
        }

        internal override byte[] makeSignature(byte[] data, uint flags)
        {
            return this.session.PKCS7Sign_Jacarta2(data, hCertificate, hPrivateKey, flags);
        }

        /// <summary>
        /// Static so that it guards the static slot map across all instances.
        /// </summary>
        private static readonly object locker = new object();
    }
}
