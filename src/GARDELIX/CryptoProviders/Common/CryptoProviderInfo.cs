/*
 * Settable description of a crypto provider: hardware or not, slot count, type and display name,
 * filled in by the provider that creates it.
 */
using System;
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders.Common
{
    [ComVisible(false)]
    public class CryptoProviderInfo
    {
        public CryptoProviderInfo()
        {
        }

        public bool Hardware
        {
            get; set;
           
        }

        public int SlotCount
        {
            get; set;
        }

        public CryptoProviderType Type
        {
            get; set;
        }

        public string Name
        {
            get; set;
        }

    }
}
