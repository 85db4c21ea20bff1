/*
 * Keeps one masked password per user id, each inside an entry that expires by itself after a
 * timeout. All access goes through one lock, so lookups, stores and evictions from different
 * threads are serialized. Stored and returned passwords are copies, so callers keep the buffers
 * they pass in and own the ones they get back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GARDELIX.Passwords
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class PasswordCache
    {
        object locker = new object();
        Dictionary<String, PasswordCacheEntry> cache = new Dictionary<string, PasswordCacheEntry>(); //кеш паролей, по userId

        public PasswordCache()
        {

        }

        public MaskedBuffer GetPassword(String UserId)
        {
            lock (locker)
            {
                PasswordCacheEntry entry;
                if (cache.TryGetValue(UserId, out entry))
                {
                    // Returns a copy taken under the lock, which the caller owns. It is null once
                    // the entry has expired.
                    return entry.Password?.Copy();
                }
                else return null;
            }
        }

        public void StorePassword(String UserId, MaskedBuffer Password)
        {
            lock (locker)
            {
                // A different password for the same user evicts and replaces the entry, while an
                // equal one leaves the entry and its timer untouched. An expired entry reads as
                // null, Compare returns false, and so it is replaced too.
                if (cache.ContainsKey(UserId))
                {
                    MaskedBuffer existingPassword = this.cache[UserId].Password;
                    if (!Password.Compare(existingPassword))
                    {
                        Evict(UserId);
                    }
                    else
                    {
                        return;
                    }
                }
                cache.Add(UserId, new PasswordCacheEntry(Password));
            }
        }

        /// <summary>
        /// Reading Password is what triggers expiry, so this pass also disposes any password past
        /// its timeout before dropping its entry. Keys are collected first because a dictionary
        /// cannot be changed while it is being enumerated.
        /// </summary>
        public void CheckEntries()
        {
            lock (locker)
            {
                List<string> ForRemoval = new List<string>();

                foreach (KeyValuePair<string, PasswordCacheEntry> kv in cache)
                {
                    if (kv.Value.Password == null)
                        ForRemoval.Add(kv.Key);
                }

                foreach (string UserId in ForRemoval)
                {
                    cache.Remove(UserId);
                }
            }
        }

        public void Evict(String UserId)
        {
            // C# locks are re-entrant, so StorePassword can call this while already holding the
            // lock.
            lock (locker)
            {
                if (cache.ContainsKey(UserId))
                {
                    cache[UserId].Kill();
                    cache.Remove(UserId);
                }
            }
        }
    }
}
