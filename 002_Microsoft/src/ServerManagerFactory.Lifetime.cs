using System;

/// <summary>
/// The other half of ServerManagerFactory: how callers get one and give it back. Each caller gets
/// its own instance over the shared state; the last one disposed drops the manager and the cache.
/// </summary>
internal sealed partial class ServerManagerFactory
{
    public static ServerManagerFactory create()
    {
        return new ServerManagerFactory();
    }

    private void destroy()
    {
        --m_refCount;
        ProviderHelpers.logmsg("ServerManagerFactory::destroy() called, current count: " + m_refCount);
        if (m_refCount == 0)
            invalidate();
    }
}
