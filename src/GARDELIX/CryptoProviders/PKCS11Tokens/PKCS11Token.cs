using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Passwords;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Attribute = Net.Pkcs11Interop.HighLevelAPI80.ObjectAttribute;

namespace GARDELIX.CryptoProviders.PKCS11Tokens
{
    /// <summary>
    /// Токен, доступный через библиотеку PKCS#11 производителя. Объекты ключа слота N носят CKA_ID
    /// "slot[N][new]", пока сертификат не записан, и "slot[N][active]" после записи; метаданные
    /// токена - один объект данных.
    /// </summary>
    [ComVisible(false)]
    public abstract class PKCS11Token : IDisposable
    {
        protected IPkcs11Library pkcs11;
        protected ISession session;
        protected IObjectHandle hPrivateKey;
        protected IObjectHandle hPublicKey;
        protected IObjectHandle hCertificate;

        /// <summary>
        /// CKA_LABEL объекта данных с метаданными.
        /// </summary>
        private const string metadataLabel = "GARDELIX";

        protected PKCS11Token(string libraryPath)
        {
            var factories = new Pkcs11InteropFactories();
            pkcs11 = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
        }

        internal abstract ISlot FindSlot(string serial);

        internal abstract List<Attribute> GetAdditionalAttributes(byte[] bCertificate);

        internal abstract byte[] makeCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts);

        internal abstract byte[] makeSignature(byte[] data, uint flags);

        internal bool HasSession
        {
            get { return session != null; }
        }

        internal bool LoggedIn
        {
            get
            {
                CKS state = session.GetSessionInfo().State;
                return state == CKS.CKS_RW_USER_FUNCTIONS || state == CKS.CKS_RO_USER_FUNCTIONS;
            }
        }

        /// <summary>
        /// The session goes through this object's own library, so Dispose ends it with the library.
        /// </summary>
        internal void OpenSession(string serial)
        {
            ISlot found = FindSlot(serial);
            ISlot slot = found == null ? null : pkcs11.GetSlotList(SlotsType.WithTokenPresent).Find(s => s.SlotId == found.SlotId);
            if (slot == null)
                throw new GARDELIXException("Токен не подключен", "TOKEN_UNPLUGGED");
            session = slot.OpenSession(SessionType.ReadWrite);
        }

        /// <summary>
        /// A session the library has already dropped (the token was pulled out) counts as closed.
        /// </summary>
        internal void CloseSession()
        {
            try
            {
                session.CloseSession();
            }
            catch (Pkcs11Exception)
            {
            }
            finally
            {
                session = null;
                hPrivateKey = hPublicKey = hCertificate = null;
            }
        }

        public void Dispose()
        {
            if (session != null)
                CloseSession();
            pkcs11?.Dispose();
            pkcs11 = null;
        }

        /// <summary>
        /// The plain PIN exists only in a pinned array for the length of the call, then is wiped.
        /// </summary>
        private static void WithPin(MaskedBuffer pin, Action<byte[]> call)
        {
            byte[] bytes = new byte[pin.Length()];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                pin.CopyTo(handle.AddrOfPinnedObject(), bytes.Length);
                call(bytes);
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
                handle.Free();
            }
        }

        /// <summary>
        /// Returns false on a wrong PIN; other failures throw.
        /// </summary>
        internal bool Login(MaskedBuffer pin)
        {
            try
            {
                WithPin(pin, p => session.Login(CKU.CKU_USER, p));
                return true;
            }
            catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_INCORRECT)
            {
                return false;
            }
        }

        internal void Logout()
        {
            session.Logout();
        }

        internal void ChangePIN(MaskedBuffer oldPin, MaskedBuffer newPin)
        {
            WithPin(oldPin, o => WithPin(newPin, n => session.SetPin(o, n)));
        }

        private static string KeyId(int slot, string state)
        {
            return String.Format("slot[{0}][{1}]", slot, state);
        }

        private List<IObjectHandle> Find(CKO objectClass, CKA attribute, string value)
        {
            return session.FindAllObjects(new List<IObjectAttribute> { new Attribute(CKA.CKA_CLASS, objectClass), new Attribute(attribute, value) });
        }

        private byte[] GetValue(IObjectHandle handle)
        {
            return session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
        }

        /// <summary>
        /// Deletes one object of the class with this CKA_ID; false when there is none.
        /// </summary>
        private bool Delete(CKO objectClass, string keyId)
        {
            var found = Find(objectClass, CKA.CKA_ID, keyId);
            if (found.Count > 0)
                session.DestroyObject(found[0]);
            return found.Count > 0;
        }

        internal bool DeletePrivateKey(string keyId)
        {
            return Delete(CKO.CKO_PRIVATE_KEY, keyId);
        }

        internal bool DeletePublicKey(string keyId)
        {
            return Delete(CKO.CKO_PUBLIC_KEY, keyId);
        }

        internal bool DeleteCertificate(string keyId)
        {
            return Delete(CKO.CKO_CERTIFICATE, keyId);
        }

        /// <summary>
        /// Deletes the key pair and certificate with this CKA_ID; false when the token refuses.
        /// </summary>
        internal bool DeleteAll(string keyId)
        {
            try
            {
                while (DeletePrivateKey(keyId) | DeletePublicKey(keyId) | DeleteCertificate(keyId)) ;
                return true;
            }
            catch (Pkcs11Exception)
            {
                return false;
            }
        }

        internal void GenerateKeyPair(IMechanism mechanism, List<Attribute> publicKeyAttributes, List<Attribute> privateKeyAttributes)
        {
            session.GenerateKeyPair(mechanism, publicKeyAttributes.ConvertAll<IObjectAttribute>(a => a),
                privateKeyAttributes.ConvertAll<IObjectAttribute>(a => a), out hPublicKey, out hPrivateKey);
        }

        /// <summary>
        /// Tags the pair GenerateKeyPair made in this session.
        /// </summary>
        internal void SetKeyId(string keyId)
        {
            foreach (IObjectHandle handle in new[] { hPublicKey, hPrivateKey })
                session.SetAttributeValue(handle, new List<IObjectAttribute> { new Attribute(CKA.CKA_ID, keyId) });
        }

        /// <summary>
        /// Request for the pair GenerateKeyPair made in this session.
        /// </summary>
        internal byte[] CreateCSR(Dictionary<string, string> dn, Dictionary<string, string> attrs, Dictionary<string, string> exts)
        {
            if (hPrivateKey == null)
                throw new GARDELIXException("Ключевая пара не создана");
            return makeCSR(dn, attrs, exts);
        }

        internal byte[] Pkcs7Sign(CryptoContext context, byte[] data, uint flags)
        {
            string keyId = KeyId(context.Container.Slot, "active");
            hPrivateKey = Find(CKO.CKO_PRIVATE_KEY, CKA.CKA_ID, keyId).FirstOrDefault();
            hCertificate = Find(CKO.CKO_CERTIFICATE, CKA.CKA_ID, keyId).FirstOrDefault();
            if (hPrivateKey == null || hCertificate == null)
                throw new GARDELIXException("Ключ ЭП не найден на токене", "KEY_NOT_FOUND");
            return makeSignature(data, flags);
        }

        /// <summary>
        /// The certificate goes to the slot's key: a new pair (tagged "new") replaces the slot's
        /// former active pair and becomes "active"; the certificate is stored as "active".
        /// </summary>
        internal void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            string newId = KeyId(context.Container.Slot, "new"), activeId = KeyId(context.Container.Slot, "active");
            var newKeys = Find(CKO.CKO_PRIVATE_KEY, CKA.CKA_ID, newId).Concat(Find(CKO.CKO_PUBLIC_KEY, CKA.CKA_ID, newId)).ToList();
            if (newKeys.Count > 0)
            {
                while (DeletePrivateKey(activeId) | DeletePublicKey(activeId)) ;
                foreach (IObjectHandle handle in newKeys)
                    session.SetAttributeValue(handle, new List<IObjectAttribute> { new Attribute(CKA.CKA_ID, activeId) });
            }
            while (DeleteCertificate(activeId) | DeleteCertificate(newId)) ;

            var attributes = new List<Attribute>
            {
                new Attribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                new Attribute(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                new Attribute(CKA.CKA_TOKEN, true),
                new Attribute(CKA.CKA_PRIVATE, false),
                new Attribute(CKA.CKA_ID, activeId),
                new Attribute(CKA.CKA_VALUE, certificate)
            };
            attributes.AddRange(GetAdditionalAttributes(certificate));
            hCertificate = session.CreateObject(attributes.ConvertAll<IObjectAttribute>(a => a));

            // The key's container record gets the certificate, as for keys on disk.
            context.Container.Request = null;
            context.Container.Certificate = certificate;
            context.Container.Persist();
        }

        /// <summary>
        /// Certificates of slots 0..slotCount-1 that are not in knownCerts, with their slot.
        /// </summary>
        internal List<KeyValuePair<int, byte[]>> SearchForCertificates(int slotCount, List<int> knownCerts)
        {
            var result = new List<KeyValuePair<int, byte[]>>();
            for (int slot = 0; slot < slotCount; slot++)
            {
                IObjectHandle certificate = knownCerts.Contains(slot) ? null : Find(CKO.CKO_CERTIFICATE, CKA.CKA_ID, KeyId(slot, "active")).FirstOrDefault();
                if (certificate != null)
                    result.Add(new KeyValuePair<int, byte[]>(slot, GetValue(certificate)));
            }
            return result;
        }

        /// <summary>
        /// Public data object, readable before login; null when the token holds none.
        /// </summary>
        internal byte[] LoadMetadata()
        {
            IObjectHandle metadata = Find(CKO.CKO_DATA, CKA.CKA_LABEL, metadataLabel).FirstOrDefault();
            return metadata == null ? null : GetValue(metadata);
        }

        internal void SaveMetadata(byte[] data)
        {
            IObjectHandle metadata = Find(CKO.CKO_DATA, CKA.CKA_LABEL, metadataLabel).FirstOrDefault();
            if (metadata != null)
            {
                session.SetAttributeValue(metadata, new List<IObjectAttribute> { new Attribute(CKA.CKA_VALUE, data) });
                return;
            }
            session.CreateObject(new List<IObjectAttribute>
            {
                new Attribute(CKA.CKA_CLASS, CKO.CKO_DATA),
                new Attribute(CKA.CKA_TOKEN, true),
                new Attribute(CKA.CKA_PRIVATE, false),
                new Attribute(CKA.CKA_LABEL, metadataLabel),
                new Attribute(CKA.CKA_VALUE, data)
            });
        }

        internal void DeleteMetadata()
        {
            foreach (IObjectHandle metadata in Find(CKO.CKO_DATA, CKA.CKA_LABEL, metadataLabel))
                session.DestroyObject(metadata);
        }
    }
}
