/*
 * Keeps process-wide tables of crypto providers and key containers. The static constructor first
 * creates and initialises one instance per entry in Types and records the Info of each one that
 * starts. Only then does it load the persisted containers, so EnumerateAll's provider check sees
 * just the providers that started. GetInstance caches instances per type. CryptoContainers is
 * changed under one lock by adding, removing and offering containers, and an offer either
 * refreshes a matching container or creates and saves a new one.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using GARDELIX.CryptoProviders;
using GARDELIX.Tokens;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.Data
{
    [ComVisible(false)]
    public class CryptoRegistry
    {
        /// <summary>
        /// The static constructor fills this with the Info of each provider whose Init succeeded.
        /// </summary>
        public static Dictionary<CryptoProviderType, CryptoProviderInfo> CryptoProviders = new Dictionary<CryptoProviderType, CryptoProviderInfo>();

        public static List<CryptoContainer> CryptoContainers;

        /// <summary>
        /// Maps text names to provider types; lookups are case-sensitive, as in any default
        /// Dictionary.
        /// </summary>
        public static Dictionary<String, CryptoProviderType> Aliases = new Dictionary<String, CryptoProviderType>()
        {
            {"CryptoPro_40",    CryptoProviderType.CryptoPro_40 },
		    {"MessagePro4",     CryptoProviderType.MessagePro4 },
            {"RT_ECP2",         CryptoProviderType.RutokenECP2 },
            {"JACARTA2",        CryptoProviderType.JaCarta2 },
            {"DEMO",            CryptoProviderType.Demo },
        };

        /// <summary>
        /// The concrete class for each provider type. CreateInstance throws for any type not listed
        /// here, Demo included.
        /// </summary>
        static private Dictionary<CryptoProviderType, Type> Types = new Dictionary<CryptoProviderType, Type>()
        {
            { CryptoProviderType.CryptoPro_40,     typeof(CryptoProviders.CryptoPro.CryptoPro4) },
            { CryptoProviderType.MessagePro4,      typeof(CryptoProviders.MessagePro.MessagePro) },
            { CryptoProviderType.JaCarta2,         typeof(CryptoProviders.Jacarta2) },
            { CryptoProviderType.RutokenECP2,      typeof(CryptoProviders.RutokenECP2) },
        };

        static private Dictionary<CryptoProviderType, ICryptoProvider> Instances = new Dictionary<CryptoProviderType, ICryptoProvider>();

        /// <summary>
        /// Guards CryptoContainers in the add, remove and offer methods.
        /// </summary>
        static private object locker = new Object();

        static CryptoRegistry()
        {
            foreach (var cpt in Types)
            {
                var inst = GetInstance(cpt.Key);

                if (inst != null)
                {
                    CryptoProviders.Add(cpt.Key, inst.Info);
                }
            }

            CryptoContainers = CryptoContainer.EnumerateAll();
        }

        /// <summary>
        /// The duplicate check is by reference, so a second object with the same Id is still added.
        /// Nothing is written to the registry here.
        /// </summary>
        static public void AddCryptoContainer(CryptoContainer container)
        {
            lock(locker)
            {
                if (!CryptoContainers.Contains(container))
                {
                    CryptoContainers.Add(container);
                }
            }
        }

        /// <summary>
        /// The registry subkey is deleted only when the object was in the list; a container that
        /// was never added keeps its stored data.
        /// </summary>
        static public void RemoveCryptoContainer(CryptoContainer container)
        {
            lock (locker)
            {
                if (CryptoContainers.Contains(container))
                {
                    CryptoContainers.Remove(container);
                    container.Destroy();
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Info.Name among the initialised providers; returns
        /// Unknown when none matches.
        /// </summary>
        static public CryptoProviderType ByName(String name)
        {
            foreach(var pair in CryptoProviders)
            {
                if (pair.Value.Name.Equals(name)) return pair.Key;
            }
            return CryptoProviderType.Unknown;
        }

        /// <summary>
        /// Containers are matched by token serial and metadata slot. A match is refreshed and saved
        /// only when the metadata carries a KeyId that differs from the container's; otherwise the
        /// call does nothing. With no match, a new container is built from the token's provider
        /// type, persisted and added, and only in that case is the UserId argument used.
        /// </summary>
        static public void OfferContainer(PhysicalToken token, String UserId, KeyMetadata metadata)
        {
            lock(locker)
            {
                foreach(var container in CryptoContainers)
                {
                    if (container.Serial == token.Serial && container.Slot == metadata.Slot)
                    {
                        if (metadata.KeyId != null && metadata.KeyId != container.KeyId)
                        {
                            container.UpdateFromMetadata(metadata);
                        }
                        return;
                    }
                }

                var c = new CryptoContainer(token.CryptoProvider.Info.Type, token.Serial, metadata.Slot)
                {
                    Certificate = Utils.Base64Decode(metadata.Certificate),
                    Request = Utils.Base64Decode(metadata.Request),
                    UserId = UserId,
                    UserName = metadata.UserName
                };

                c.Persist();

                CryptoContainers.Add(c);
            }
        }

        /// <summary>
        /// Uses the type's parameterless constructor; an exception thrown by that constructor
        /// reaches the caller wrapped in a TargetInvocationException.
        /// </summary>
        static private ICryptoProvider CreateInstance(CryptoProviderType Type)
        {
            Type t = null;
            Types.TryGetValue(Type, out t);
            if (t == null) throw new CryptoProviderException(String.Format("Неизвестный тип криптопровайдера {0}",Type));
            return (ICryptoProvider)Activator.CreateInstance(t);
        }

        /// <summary>
        /// Returns the cached instance for the type, or else creates one and caches it only if Init
        /// succeeds. When Init throws, it returns null and caches nothing, so the next call tries
        /// again with a new object. Errors during creation are not caught and reach the caller.
        /// </summary>
        static public ICryptoProvider GetInstance(CryptoProviderType Type)
        {
            ICryptoProvider inst = null;
            Instances.TryGetValue(Type, out inst);
            if (inst == null)
            {
                inst = CreateInstance(Type);
                try
                {
                    inst.Init();
                    Instances.Add(Type, inst);
                }
                catch
                {
                    inst = null;
                }
            }

            return inst;
        }
    }
}
