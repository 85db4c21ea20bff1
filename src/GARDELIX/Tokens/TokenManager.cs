/*
 * Keeps the set of plugged hardware tokens, keyed by serial, and tells listeners when tokens
 * appear or go. The monitor created in the constructor is handed this instance as its IUSBEvent.
 * DevicesChanged rescans every hardware crypto provider and compares the result with the stored
 * tokens. The dictionary is changed under locker and read by callers through PluggedTokens and
 * GetPhysicalToken, while listener callbacks run outside the lock. Stop ends the monitor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GARDELIX.Data;

namespace GARDELIX.Tokens
{
    [ComVisible(false)]
    public class TokenManager : IUSBEvent
    {
        private MonitorThread monitor;   
        private Dictionary<string, PhysicalToken> tokens;
        private List<ITokenEvent> tokenEventReceivers;
        private Object locker;

        /// <summary>
        /// Returns a copy taken under the lock, so callers can keep it while tokens change.
        /// </summary>
        public List<PhysicalToken> PluggedTokens
        {
	        get 
	        { 
		        lock(locker)
                {
                    return new List<PhysicalToken>(tokens.Values);            
                }
	        }
        }

        public TokenManager(ITokenEvent tokenEventReceiver = null)
        {
            tokenEventReceivers = new List<ITokenEvent>();
            if (tokenEventReceiver != null)
            {
                tokenEventReceivers.Add(tokenEventReceiver);
            }
            tokens = new Dictionary<string, PhysicalToken>();
            locker = new Object();
            // Created last, once the dictionary and lock it reaches through this instance exist.
            monitor = new MonitorThread(this);
        }

        /// <summary>
        /// The device lists passed in are not used. After a one-second pause all hardware providers
        /// are enumerated, so the result reflects every plugged token rather than just the change.
        /// </summary>
        public void DevicesChanged(List<DeviceEnumerator.DeviceInfo> devicesAdded, List<DeviceEnumerator.DeviceInfo> devicesRemoved)
        {
            Dictionary<String, GARDELIX.CryptoProviders.Common.CryptoProviderType> insertedTokens = new Dictionary<String, GARDELIX.CryptoProviders.Common.CryptoProviderType>();
            System.Threading.Thread.Sleep(1000);
            foreach (var cp in CryptoRegistry.CryptoProviders)
            {
                if (cp.Value.Hardware)
                {
                    var cryptoInstance = CryptoRegistry.GetInstance(cp.Key);
                    foreach (var serialId in cryptoInstance.Enumerate())
                    {
                        // A serial that two providers report stays with the first of them.
                        if (!insertedTokens.ContainsKey(serialId))
                        {
                            insertedTokens.Add(serialId, cp.Key);
                        }
                    }
                }
            }
            {
                // Removals are collected first because the dictionary cannot change while it is
                // being enumerated.
                List<String> removedTokens = new List<String>();
                foreach (var token in tokens)
                {
                    // если вставленное устройство уже иммется в списке вставленных токенов, то пропускаем его
                    if (insertedTokens.ContainsKey(token.Key))
                        continue;
                    // иначе добавляем в список ключей для удаления
                    removedTokens.Add(token.Key);
                }
                foreach (var serial in removedTokens)
                {
                    // The token is fetched before removal so that listeners still receive the
                    // object.
                    var token = tokens[serial];
                    lock (locker)
                    {
                        tokens.Remove(serial);
                    }
                    foreach (var l in tokenEventReceivers)
                    {
                        if (l != null)
                        {
                            l.TokenRemoved(token);
                        }
                    }
                }
                foreach (var kvp in insertedTokens)
                {
                    if (!tokens.ContainsKey(kvp.Key))
                    {
                        var cryptoProvider = CryptoRegistry.GetInstance(kvp.Value);
                        // A serial whose provider gives no instance is not added, and is tried
                        // again on the next change.
                        if (cryptoProvider != null)
                        {
                            var token = new PhysicalToken(cryptoProvider, kvp.Key);
                            lock (locker)
                            {
                                tokens.Add(kvp.Key, token);
                            }
                            foreach (var l in tokenEventReceivers)
                            {
                                if (l != null)
                                {
                                    l.TokenInserted(token);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Duplicates and null are ignored, so each listener gets one event per change. The list is
        /// replaced rather than changed, so the monitor thread can go through it meanwhile.
        /// </summary>
        public void AddTokenEventListener(ITokenEvent listener)
        {
            if (listener != null && !tokenEventReceivers.Contains(listener))
            {
                tokenEventReceivers = new List<ITokenEvent>(tokenEventReceivers) { listener };
            }
        }

        /// <summary>
        /// Like AddTokenEventListener, builds a new list instead of changing the current one.
        /// </summary>
        public void RemoveTokenEventListener(ITokenEvent listener)
        {
            if (listener != null && tokenEventReceivers.Contains(listener))
            {
                tokenEventReceivers = tokenEventReceivers.Where(l => l != listener).ToList();
            }
        }

        /// <summary>
        /// Returns null for a serial that is not plugged in.
        /// </summary>
        public PhysicalToken GetPhysicalToken(String serial)
        {
            lock (locker)
            {
                PhysicalToken token;
                if (tokens.TryGetValue(serial, out token))
                {
                    return token;
                }
            }
            return null;
        }

        public void Stop()
        {
            monitor.Stop();
        }
    }    
}
