/*
 * Exception with a user-facing message and an optional code, which is null unless one is given.
 */
using System;
using System.Runtime.InteropServices;

namespace GARDELIX
{
    [ComVisible(false)]
    class GARDELIXException : Exception
    {
        public string Code { get; }

        public GARDELIXException(string message, string code = null) : base(message)
        {
            Code = code;
        }
    }
}
