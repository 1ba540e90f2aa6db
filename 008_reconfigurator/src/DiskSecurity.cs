/*
 * Makes DiskSecurityImpl disposable; Dispose only suppresses finalization.
 */
using System;
using psaobsolete;

namespace reconfigurator
{
    public class DiskSecurity : DiskSecurityImpl, IDisposable
    {
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
