/*
 * Exposes the IIS CORS configuration section through typed wrappers built on
 * Microsoft.Web.Administration. CorsSection holds two flags and the collection of origin entries.
 * Each CorsOriginElement holds attributes plus three child collections of header and method
 * entries. Scalar properties read and write attributes by name through the base indexer and cast
 * the result, so those names must match the section's schema. Each typed collection offers a
 * string lookup by linear scan and an Add that creates, keys and appends a child; the parent
 * element fetches each child collection once and caches it in a field.
 */
using System;
using System.Reflection;
using Microsoft.Web.Administration;
using System.Runtime.InteropServices;

namespace vc.cppcli.modopts
{
    class ThisPointer
    {
        //Constructors
        /// <summary>
        /// Initializes a new instance of the ThisPointer class.
        /// </summary>
        public ThisPointer()
        {
        }
    }
}

/// <summary>
/// One entry of an origin's allowHeaders collection; its "header" attribute is the key that the
/// collection's indexer and Add(string) work on.
/// </summary>
[DefaultMember("Item")]
internal sealed class CorsOriginAllowedHeaderElement : ConfigurationElement
{
    public string Header
    {
        get
        {
            return (string)this["header"];
        }
        set
        {
            this["header"] = value;
        }
    }
}
/// <summary>
/// One entry of an origin's allowMethods collection, keyed by its "method" attribute.
/// </summary>
[DefaultMember("Item")]
internal sealed class CorsOriginAllowedMethodElement : ConfigurationElement
{
    public string Method
    {
        get
        {
            return (string)this["method"];
        }
        set
        {
            this["method"] = value;
        }
    }
}
/// <summary>
/// One entry of an origin's exposeHeaders collection, keyed by its "header" attribute.
/// </summary>
[DefaultMember("Item")]
internal sealed class CorsOriginExposedHeaderElement : ConfigurationElement
{
    public string Header
    {
        get
        {
            return (string)this["header"];
        }
        set
        {
            this["header"] = value;
        }
    }
}
/// <summary>
/// One configured origin; the three fields below cache its child collection wrappers after their
/// first fetch, so repeated reads return the same object.
/// </summary>
[DefaultMember("Item")]
internal sealed class CorsOriginElement : ConfigurationElement
{
    private CorsOriginAllowHeadersCollection m_allowHeaders;
    private CorsOriginAllowMethodsCollection m_allowMethods;
    private CorsOriginExposeHeadersCollection m_exposeHeaders;

    public string Origin
    {
        get
        {
            return (string)this["origin"];
        }
        set
        {
            this["origin"] = value;
        }
    }
    /// <summary>
    /// The stored value is unboxed, so a null attribute value makes the getter throw instead of
    /// returning false, and a value of another type does the same.
    /// </summary>
    public bool Allowed
    {
        [return:MarshalAs(UnmanagedType.U1)]
        get
        {
            return (bool)this["allowed"];
        }
        [param:MarshalAs(UnmanagedType.U1)]
        set
        {
            this["allowed"] = value;
        }
    }
    public bool AllowCredentials
    {
        [return:MarshalAs(UnmanagedType.U1)]
        get
        {
            return (bool)this["allowCredentials"];
        }
        [param:MarshalAs(UnmanagedType.U1)]
        set
        {
            this["allowCredentials"] = value;
        }
    }
    /// <summary>
    /// Unboxed as int, so the stored value must be exactly an int; a long or a string makes the
    /// getter throw.
    /// </summary>
    public int MaxAge
    {
        get
        {
            return (int)this["maxAge"];
        }
        set
        {
            this["maxAge"] = value;
        }
    }
    public CorsOriginAllowHeadersCollection AllowHeaders
    {
        get
        {
            // The first read fetches the "allowHeaders" child collection typed as
            // CorsOriginAllowHeadersCollection, and later reads return the cached wrapper without
            // calling GetCollection again.
            if (m_allowHeaders == null)
            {
                m_allowHeaders = (CorsOriginAllowHeadersCollection)GetCollection("allowHeaders", typeof(CorsOriginAllowHeadersCollection));
            }
            // Keeps this element reachable until the collection has been fetched and stored; the
            // other lazy getters do the same.
            GC.KeepAlive(this);
            return m_allowHeaders;
        }
    }
    public CorsOriginAllowMethodsCollection AllowMethods
    {
        get
        {
            if (m_allowMethods == null)
            {
                m_allowMethods = (CorsOriginAllowMethodsCollection)GetCollection("allowMethods", typeof(CorsOriginAllowMethodsCollection));
            }
            GC.KeepAlive(this);
            return m_allowMethods;
        }
    }
    public CorsOriginExposeHeadersCollection ExposeHeaders
    {
        get
        {
            if (m_exposeHeaders == null)
            {
                m_exposeHeaders = (CorsOriginExposeHeadersCollection)GetCollection("exposeHeaders", typeof(CorsOriginExposeHeadersCollection));
            }
            GC.KeepAlive(this);
            return m_exposeHeaders;
        }
    }
}
/// <summary>
/// Allowed-header entries for one origin; the collection itself also carries the
/// allowAllRequestedHeaders attribute, which is read and written on the collection rather than on
/// any child.
/// </summary>
internal sealed class CorsOriginAllowHeadersCollection : ConfigurationElementCollectionBase<CorsOriginAllowedHeaderElement>
{
    public bool AllowAllRequestedHeaders
    {
        [return:MarshalAs(UnmanagedType.U1)]
        get
        {
            return (bool)GetAttributeValue("allowAllRequestedHeaders");
        }
        [param:MarshalAs(UnmanagedType.U1)]
        set
        {
            SetAttributeValue("allowAllRequestedHeaders", value);
        }
    }
    /// <summary>
    /// Scans the entries in order and returns the first whose header matches ignoring case, so
    /// "content-type" finds an entry stored as "Content-Type". It returns null when nothing
    /// matches, including on an empty collection.
    /// </summary>
    public CorsOriginAllowedHeaderElement this[string header]
    {
        get
        {
            foreach (CorsOriginAllowedHeaderElement elem in this)
            {
                if (0 == String.Compare(elem.Header, header, true))
                {
                    {
                        GC.KeepAlive(this);
                        return elem;
                    }
                }
            }
            GC.KeepAlive(this);
            return null;
        }
    }
    /// <summary>
    /// Creates a typed child, sets its key attribute, and hands it to the base Add, returning what
    /// that call returns. The other collections' Add methods follow the same order.
    /// </summary>
    public CorsOriginAllowedHeaderElement Add(string header)
    {
        CorsOriginAllowedHeaderElement elem = CreateElement();
        elem.Header = header;
        GC.KeepAlive(this);
        return Add(elem);
    }
    /// <summary>Creates a custom collection element.</summary>
    /// <param name="elementTagName">The tag name of the element.</param>
    protected sealed override CorsOriginAllowedHeaderElement CreateNewElement(string elementTagName)
    {
        return new CorsOriginAllowedHeaderElement();
    }
}
internal sealed class CorsOriginAllowMethodsCollection : ConfigurationElementCollectionBase<CorsOriginAllowedMethodElement>
{
    /// <summary>
    /// Matches method names ignoring case, so "get" finds an entry stored as "GET"; with duplicates
    /// the first in enumeration order wins, and null means no match.
    /// </summary>
    public CorsOriginAllowedMethodElement this[string method]
    {
        get
        {
            foreach (CorsOriginAllowedMethodElement elem in this)
            {
                if (0 == String.Compare(elem.Method, method, true))
                {
                    {
                        GC.KeepAlive(this);
                        return elem;
                    }
                }
            }
            GC.KeepAlive(this);
            return null;
        }
    }
    public CorsOriginAllowedMethodElement Add(string method)
    {
        CorsOriginAllowedMethodElement elem = CreateElement();
        elem.Method = method;
        GC.KeepAlive(this);
        return Add(elem);
    }
    /// <summary>Creates a custom collection element.</summary>
    /// <param name="elementTagName">The tag name of the element.</param>
    protected sealed override CorsOriginAllowedMethodElement CreateNewElement(string elementTagName)
    {
        return new CorsOriginAllowedMethodElement();
    }
}
internal sealed class CorsOriginExposeHeadersCollection : ConfigurationElementCollectionBase<CorsOriginExposedHeaderElement>
{
    /// <summary>
    /// Case-insensitive first-match lookup over the exposed headers; returns null when no entry
    /// matches.
    /// </summary>
    public CorsOriginExposedHeaderElement this[string header]
    {
        get
        {
            foreach (CorsOriginExposedHeaderElement elem in this)
            {
                if (0 == String.Compare(elem.Header, header, true))
                {
                    {
                        GC.KeepAlive(this);
                        return elem;
                    }
                }
            }
            GC.KeepAlive(this);
            return null;
        }
    }
    public CorsOriginExposedHeaderElement Add(string header)
    {
        CorsOriginExposedHeaderElement elem = CreateElement();
        elem.Header = header;
        GC.KeepAlive(this);
        return Add(elem);
    }
    /// <summary>Creates a custom collection element.</summary>
    /// <param name="elementTagName">The tag name of the element.</param>
    protected sealed override CorsOriginExposedHeaderElement CreateNewElement(string elementTagName)
    {
        return new CorsOriginExposedHeaderElement();
    }
}
/// <summary>
/// The section's list of origin entries, keyed by each entry's origin string.
/// </summary>
internal sealed class CorsOriginCollection : ConfigurationElementCollectionBase<CorsOriginElement>
{
    /// <summary>
    /// Unlike the header and method lookups, this compares with string ==, which is ordinal and
    /// case-sensitive, so "ABC" does not match an entry stored as "abc". A null origin matches only
    /// an entry whose origin attribute is null.
    /// </summary>
    public CorsOriginElement this[string origin]
    {
        get
        {
            foreach (CorsOriginElement elem in this)
            {
                if (elem.Origin == origin)
                {
                    {
                        GC.KeepAlive(this);
                        return elem;
                    }
                }
            }
            GC.KeepAlive(this);
            return null;
        }
    }
    public CorsOriginElement Add(string origin)
    {
        CorsOriginElement elem = CreateElement();
        elem.Origin = origin;
        GC.KeepAlive(this);
        return Add(elem);
    }
    /// <summary>Creates a custom collection element.</summary>
    /// <param name="elementTagName">The tag name of the element.</param>
    protected sealed override CorsOriginElement CreateNewElement(string elementTagName)
    {
        return new CorsOriginElement();
    }
}
/// <summary>
/// Root wrapper of the CORS section; holds the enabled and failUnlistedOrigins flags and lazily
/// exposes the origin list.
/// </summary>
[DefaultMember("Item")]
internal sealed class CorsSection : ConfigurationSection
{
    private CorsOriginCollection m_origins;

    public bool Enabled
    {
        [return:MarshalAs(UnmanagedType.U1)]
        get
        {
            return (bool)this["enabled"];
        }
        [param:MarshalAs(UnmanagedType.U1)]
        set
        {
            this["enabled"] = value;
        }
    }
    public bool FailUnlistedOrigins
    {
        [return:MarshalAs(UnmanagedType.U1)]
        get
        {
            return (bool)this["failUnlistedOrigins"];
        }
        [param:MarshalAs(UnmanagedType.U1)]
        set
        {
            this["failUnlistedOrigins"] = value;
        }
    }
    public CorsOriginCollection Origins
    {
        get
        {
            if (m_origins == null)
            {
                // Uses the GetCollection overload that takes no collection name, unlike the named
                // fetches of an origin's child collections, and caches the result for later reads.
                m_origins = (CorsOriginCollection)GetCollection(typeof(CorsOriginCollection));
            }
            GC.KeepAlive(this);
            return m_origins;
        }
    }
}
