/*
 * Represents one key container and keeps it in the current user's registry as its own subkey under
 * a fixed Containers path, named by the container's Id. EnumerateAll rebuilds containers from
 * those subkeys. The persist methods write a container back, and the item methods and Destroy work
 * on that same subkey. Assigning Request or Certificate also recomputes RequestId or KeyId as a
 * fingerprint of the bytes, so those ids always follow whichever bytes were set last. Every
 * registry access picks the 64-bit view on a 64-bit OS and the 32-bit view otherwise.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace GARDELIX.CryptoProviders
{
    /// <summary>
    /// The shown code defines no Equals override, so CryptoRegistry's list compares instances by
    /// reference. It is the Id, not the object, that ties a container to its registry subkey.
    /// </summary>
    [ComVisible(false)]
    public class CryptoContainer
    {
        /// <summary>
        /// Raw request bytes, assigned only in the Request setter so that RequestId stays in step.
        /// </summary>
        private byte[] bRequest;
        /// <summary>
        /// Raw certificate bytes, assigned only in the Certificate setter so that KeyId stays in
        /// step.
        /// </summary>
        private byte[] bCertificate;

        /// <summary>
        /// Name of the registry subkey for this container. It is a new GUID string for a fresh
        /// container, or the existing subkey name when EnumerateAll loads it.
        /// </summary>
        public String Id { get; private set; }

        public CryptoProviderType Type { get; private set; }

        public string Serial { get; set; }

        /// <summary>
        /// Persist stores this as an int value and EnumerateAll reads it back with an int cast, so
        /// a slot stored as any other kind makes the load throw.
        /// </summary>
        public int Slot { get; private set; }

        public string Location { get; set; }

        public string UserId { get; set; }

        public string UserName { get; set; }

        public string Organization { get; set; }

        public string KeyId { get; private set; }

        public string RequestId { get; private set; }

        public byte[] Request
        {
            get
            {
                return bRequest;
            }
            set
            {
                bRequest = value;
                // Null clears RequestId; any other value replaces it with a fingerprint of the
                // bytes, overriding any RequestId assigned just before.
                RequestId = value == null ? null : Utils.Fingerprint(value);
            }
        }

        public byte[] Certificate
        {
            get
            {
                return bCertificate;
            }
            set
            {
                bCertificate = value;
                // KeyId is derived from the certificate bytes: null clears it, and a later
                // Certificate assignment overwrites a KeyId set directly before.
                KeyId = value == null ? null : Utils.Fingerprint(value);
            }
        }

        /// <summary>
        /// Used by EnumerateAll, which fills Id and the private setters from the registry instead
        /// of generating a new Id.
        /// </summary>
        private CryptoContainer()
        {
        }

        /// <summary>
        /// Each call gets a fresh GUID Id, so two containers with the same serial and slot still
        /// map to separate registry subkeys.
        /// </summary>
        public CryptoContainer(CryptoProviderType type, string serial, int slot)
        {
            Id = Guid.NewGuid().ToString();
            Type = type;
            Serial = serial;
            Slot = slot;
        }

        /// <summary>
        /// Returns one object per subkey whose CryptoProviderType value parses, ignoring case, to a
        /// type present in CryptoRegistry.CryptoProviders. Other subkeys are skipped silently, and
        /// an empty list comes back when there are no subkeys.
        /// </summary>
        static public List<CryptoContainer> EnumerateAll()
        {
            var res = new List<CryptoContainer>();

            const String REG_PATH = "Software\\GARDELIX\\Containers";
            using (var HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                // CreateSubKey opens the root key, or creates it on first run, so the enumeration
                // never meets a missing key.
                using (var ItemsKey = HKCU.CreateSubKey(REG_PATH))
                {
                    foreach (var key in ItemsKey.GetSubKeyNames())
                    {
                        using (var ItemKey = ItemsKey.OpenSubKey(key))
                        {
                            CryptoProviderType type;
                            // A subkey whose provider is missing from the providers table, for
                            // example because its Init failed, is left out of the result, but its
                            // registry data stays.
                            if (Enum.TryParse((string)ItemKey.GetValue("CryptoProviderType"), ignoreCase: true, result: out type) &&
                               CryptoRegistry.CryptoProviders.ContainsKey(type))
                            {
                                // Slot must exist as an int value, or the cast throws and ends the
                                // whole enumeration. Certificate and Request come after KeyId and
                                // RequestId in this initializer, so their setters replace the
                                // stored ids with fingerprints of the loaded bytes, or with null
                                // when the bytes are missing.
                                var container = new CryptoContainer()
                                {
                                    Id = key,
                                    Type = type,
                                    Serial = (string)ItemKey.GetValue("Serial"),
                                    Slot = (int)ItemKey.GetValue("Slot"),
                                    UserId = (string)ItemKey.GetValue("UserId"),
                                    UserName = (string)ItemKey.GetValue("UserName"),

                                    Organization = (string)ItemKey.GetValue("Organization"),
                                    KeyId = (string)ItemKey.GetValue("KeyId"),
                                    Location = (string)ItemKey.GetValue("Location"),
                                    RequestId = (string)ItemKey.GetValue("RequestId"),

                                    Certificate = (Byte[])ItemKey.GetValue("Certificate"),
                                    Request = (Byte[])ItemKey.GetValue("Request"),
                                };
                                res.Add(container);
                            }
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Keys the result of EnumerateAll by Id. Registry subkey names are unique, so Add never
        /// meets a duplicate key.
        /// </summary>
        static public Dictionary<String, CryptoContainer> EnumerateAllDict()
        {
            var res = new Dictionary<String, CryptoContainer>();
            var list = EnumerateAll();
            foreach (var item in list) res.Add(item.Id, item);

            return res;
        }

        /// <summary>
        /// Writes one extra binary value beside the container's fields, creating the container
        /// subkey if needed, so it also works before Persist has run. The bytes must not be null,
        /// because SetValue rejects null.
        /// </summary>
        public void PersistBytes(string itemName, byte[] bytes)
        {
            const String REG_PATH = "Software\\GARDELIX\\Containers";
            using (var HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (var ItemsKey = HKCU.CreateSubKey(REG_PATH))
                {
                    using (var ItemKey = ItemsKey.CreateSubKey(Id))
                    {
                        ItemKey.SetValue(itemName, bytes);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the container subkey or the named value is absent. A value stored as
        /// anything other than binary makes the cast throw.
        /// </summary>
        public Byte[] ReadBytes(string itemName)
        {
            const String REG_PATH = "Software\\GARDELIX\\Containers";
            using (var HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (var ItemKey = HKCU.OpenSubKey(REG_PATH + "\\" + Id))
                {
                    return ItemKey == null ? null : (byte[])ItemKey.GetValue(itemName);
                }
            }
        }

        /// <summary>
        /// Looks for an exact, case-sensitive match among the value names of the container subkey;
        /// a missing subkey gives false.
        /// </summary>
        public bool ItemExists(string itemName)
        {
            const String REG_PATH = "Software\\GARDELIX\\Containers";
            using (var HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (var ItemKey = HKCU.OpenSubKey(REG_PATH + "\\" + Id, true))
                {
                    return ItemKey == null ? false : Array.IndexOf<String>(ItemKey.GetValueNames(), itemName) > -1;
                }
            }
        }

        /// <summary>
        /// Deletes one value and leaves the rest; a missing subkey or value is ignored.
        /// </summary>
        public void RemoveItem(string itemName)
        {
            const String REG_PATH = "Software\\GARDELIX\\Containers";
            using (var HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (var ItemKey = HKCU.OpenSubKey(REG_PATH + "\\" + Id, true))
                {
                    if (ItemKey != null) ItemKey.DeleteValue(itemName, false);
                }
            }
        }

        /// <summary>
        /// Removes the container's subkey together with all its values. DeleteSubKey throws if the
        /// subkey does not exist or has child subkeys, so call this once per persisted container.
        /// </summary>
        public void Destroy()
        {
            const String REG_PATH = "Software\\GARDELIX\\Containers";
            using (var HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
           Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                HKCU.DeleteSubKey(REG_PATH + "\\" + Id);
            }
        }

        /// <summary>
        /// Writes every field to the container subkey, creating the subkey if needed. Each optional
        /// field that is null has its stored value deleted, so a save fully replaces what an
        /// earlier save stored.
        /// </summary>
        public void Persist()
        {
            const String REG_PATH = "Software\\GARDELIX\\Containers";
            using (var HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (var ItemsKey = HKCU.CreateSubKey(REG_PATH))
                {
                    using (var ItemKey = ItemsKey.CreateSubKey(Id))
                    {
                        if (ItemKey != null)
                        {
                            // Serial is written unconditionally and SetValue rejects null, so
                            // Serial must be set before saving.
                            ItemKey.SetValue("Serial", Serial);
                            ItemKey.SetValue("Slot", Slot);
                            // A container from the public constructor may be saved before its user is set.
                            if (UserId != null) ItemKey.SetValue("UserId", UserId); else ItemKey.DeleteValue("UserId", false);
                            if (UserName != null) ItemKey.SetValue("UserName", UserName); else ItemKey.DeleteValue("UserName", false);
                            // A boxed enum is not an int, so SetValue stores the enum's name as a
                            // string; EnumerateAll parses that name back.
                            ItemKey.SetValue("CryptoProviderType", Type);

                            if (Organization != null) ItemKey.SetValue("Organization", Organization); else ItemKey.DeleteValue("Organization", false);
                            if (KeyId != null) ItemKey.SetValue("KeyId", KeyId); else ItemKey.DeleteValue("KeyId", false);
                            if (Location != null) ItemKey.SetValue("Location", Location); else ItemKey.DeleteValue("Location", false);
                            if (RequestId != null) ItemKey.SetValue("RequestId", RequestId); else ItemKey.DeleteValue("RequestId", false);
                            if (Request != null) ItemKey.SetValue("Request", Request); else ItemKey.DeleteValue("Request", false);
                            if (Certificate != null) ItemKey.SetValue("Certificate", Certificate); else ItemKey.DeleteValue("Certificate", false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves a key configuration rather than this object's own user and key fields. Serial,
        /// Slot and Certificate come from the container, and the rest come from config.
        /// Organization, RequestId and Request keep whatever the registry already holds. UserId,
        /// UserName and KeyId are written unconditionally, so config must supply non-null values
        /// for them.
        /// </summary>
        public void PersistConfig(KeyConfig config)
        {
            const String REG_PATH = "Software\\GARDELIX\\Containers";
            using (var HKCU = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (var ItemsKey = HKCU.CreateSubKey(REG_PATH))
                {
                    using (var ItemKey = ItemsKey.CreateSubKey(Id))
                    {
                        if (ItemKey != null)
                        {
                            ItemKey.SetValue("Serial", Serial);
                            ItemKey.SetValue("Slot", Slot);
                            ItemKey.SetValue("UserId", config.UserId);
                            ItemKey.SetValue("UserName", config.UserName);
                            ItemKey.SetValue("KeyId", config.KeyId);
                            ItemKey.SetValue("CryptoProviderType", config.KeyCryptoProviderType);
                            if (config.KeyLocation != null) ItemKey.SetValue("Location", config.KeyLocation); else ItemKey.DeleteValue("Location", false);
                            if (Certificate != null) ItemKey.SetValue("Certificate", Certificate); else ItemKey.DeleteValue("Certificate", false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies key metadata and saves at once. KeyId and RequestId are assigned first, then the
        /// Request and Certificate setters overwrite both with fingerprints of the decoded bytes,
        /// so those fingerprints are what gets persisted.
        /// </summary>
        public void UpdateFromMetadata(KeyMetadata metadata)
        {
            KeyId = metadata.KeyId;
            RequestId = metadata.Request;
            Request = Utils.Base64Decode(metadata.Request);
            Certificate = Utils.Base64Decode(metadata.Certificate);
            Persist();
        }

        /// <summary>
        /// Location, UserId, UserName and Organization print as empty text when null, because
        /// string concatenation treats null as empty.
        /// </summary>
        public override string ToString()
        {
            var s = new StringBuilder();
            // Key, request and certificate are shortened by TruncateString so the full values do
            // not appear in logs.
            s.AppendFormat("[id={0}, tp={1}, sr={2}, sl={3}, ", Id, Type, Serial, Slot);
            s.Append("loc=" + Location + ", "
            + "uid=" + UserId + ", "
            + "u=" + UserName +", "
            + "o=" + Organization + " "
            + "kid=" + Utils.TruncateString(KeyId,4,4) + ", "
            + "rid=" + Utils.TruncateString(RequestId, 4, 4) + ", "
            + "r=" + Utils.TruncateString(Request != null ? Convert.ToBase64String(Request) : null, 4, 4) + ""
            + "c=" + Utils.TruncateString(Certificate != null ? Convert.ToBase64String(Certificate) : null, 4, 4) + ""
            + "]");
            return s.ToString();
        }
    }
}
