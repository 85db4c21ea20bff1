/*
 * Holds a private copy of one password and a stopwatch started at creation. The password is
 * disposed and reported as null once the stopwatch passes the cache timeout, or after Kill is
 * called.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GARDELIX.Passwords
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class PasswordCacheEntry
    {
        Stopwatch timer;
        MaskedBuffer password;
        public PasswordCacheEntry(MaskedBuffer Password)
        {
            password = Password.Copy();
            timer = new Stopwatch();
            timer.Start();
        }
        public MaskedBuffer Password
        {
            get
            {
                // A stopped timer means the entry was killed or has already expired.
                if (!timer.IsRunning || password == null)
                    return null;
                else
                {
                    // Thirty minutes, in milliseconds. Expiry is checked lazily, only when the
                    // password is read.
                    if (timer.ElapsedMilliseconds > Shared.GARDELIX_PASSWORD_CACHE_TIMEOUT)
                    {
                        timer.Stop();
                        if (password != null)
                            password.Dispose();
                        password = null;
                    }
                    return password;
                }
            }
        }

        /// <summary>
        /// Disposes the password but leaves the field set; the stopped timer is what makes Password
        /// return null from then on.
        /// </summary>
        public void Kill()
        {
            timer.Stop();
            if (password != null)
            {
                password.Dispose();
            }
        }
    }
}
