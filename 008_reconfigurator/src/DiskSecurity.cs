using System;
using psaobsolete;
using PSACommon;

namespace reconfigurator
{
    /// <summary>
    /// Dispose only suppresses finalization; it releases nothing of its own.
    /// </summary>
    public class DiskSecurity : DiskSecurityImpl, IDisposable
    {
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
