/*
 * Exception type raised for crypto provider errors; it carries only a message.
 */
using System;
using System.Runtime.InteropServices;


namespace GARDELIX.CryptoProviders
{
    [ComVisible(false)]
    public class CryptoProviderException : Exception
    {
        public CryptoProviderException(string message) : base(message) { }
    }
}
