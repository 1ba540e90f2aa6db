/*
 * Caches and hands out IIS configuration objects read through one static ServerManager from
 * Microsoft.Web.Administration, and writes changes back to applicationHost.config. Most getters
 * build a string key and look it up in the shared static m_objectMap. On a miss they fetch the
 * object through getManager(), which creates the manager lazily and, when useExclusiveTask was
 * called, first takes a machine-wide named mutex. Path helpers map between virtual paths,
 * applications, virtual directories and physical folders by trying path segments from deepest to
 * shallowest. commit() saves with retries, can back up and check the XML file, and then calls
 * invalidate(), which disposes the manager, releases the mutex and empties the cache, so objects
 * obtained earlier are stale after commit or invalidate. All state is static, so every instance
 * shares one manager, one cache and one mutex.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Xml;

using Microsoft.Web.Administration;

internal sealed partial class ServerManagerFactory : IDisposable
{
    #region Public methods

    /// <summary>
    /// Cached under a fixed key, so repeated calls return the same object until the cache is
    /// cleared or the manager is invalidated.
    /// </summary>
    public ApplicationPoolDefaults getApplicationPoolDefaults()
    {
        string objectKey = "ApplicationPoolDefaults";
        // Each cached getter follows this lookup-then-fill pattern, so only a cache miss touches
        // the ServerManager.
        if (!m_objectMap.ContainsKey(objectKey))
        {
            ConfigurationElement el = getManager().ApplicationPoolDefaults;
            m_objectMap[objectKey] = el;
        }
        return (ApplicationPoolDefaults)m_objectMap[objectKey];
    }

    public ApplicationPoolCollection getApplicationPools()
    {
        string objectKey = "ApplicationPoolCollection";
        if (!m_objectMap.ContainsKey(objectKey))
        {
            ConfigurationElement el = getManager().ApplicationPools;
            m_objectMap[objectKey] = el;
        }
        return (ApplicationPoolCollection)m_objectMap[objectKey];
    }

    /// <summary>
    /// Looks the pool up by name in the cached pool collection; for a name such as DefaultAppPool
    /// the key is "ApplicationPool:DefaultAppPool". A null result is returned without being cached,
    /// so a pool added later is found on the next call.
    /// </summary>
    public ApplicationPool getApplicationPool(string name)
    {
        string objectKey = string.Format("ApplicationPool:{0}", name);
        if (!m_objectMap.ContainsKey(objectKey))
        {
            ApplicationPool el = getApplicationPools()[name];
            if (el == null)
                return el;
            m_objectMap[objectKey] = el;
        }
        return (ApplicationPool)m_objectMap[objectKey];
    }

    /// <summary>
    /// Global getters read applicationHost without a location and throw, rather than return null,
    /// when the section is missing; see getGlobalSectionInternal.
    /// </summary>
    public ApplicationPoolsSection getApplicationPoolsSection()
    {
        string sectionPath = "system.applicationHost/applicationPools";
        return (ApplicationPoolsSection)getGlobalSectionInternal(sectionPath, typeof(ApplicationPoolsSection));
    }

    public WebLimitsSection getWebLimitsSection()
    {
        string sectionPath = "system.applicationHost/webLimits";
        return (WebLimitsSection)getGlobalSectionInternal(sectionPath, typeof(WebLimitsSection));
    }

    public ProxySection getProxySection()
    {
        string sectionPath = "system.webServer/proxy";
        return (ProxySection)getGlobalSectionInternal(sectionPath, typeof(ProxySection));
    }

    public SiteCollection getSites()
    {
        string objectKey = "Sites";
        if (!m_objectMap.ContainsKey(objectKey))
        {
            ConfigurationElement el = getManager().Sites;
            m_objectMap[objectKey] = el;
        }
        return (SiteCollection)m_objectMap[objectKey];
    }

    /// <summary>
    /// Same scheme as getApplicationPool: key "Site:" plus the name, and a missing site gives null
    /// that is not cached, so a later call looks it up again.
    /// </summary>
    public Site getSite(string name)
    {
        string objectKey = string.Format("Site:{0}", name);
        if (!m_objectMap.ContainsKey(objectKey))
        {
            Site el = getSites()[name];
            if (el == null)
                return el;
            m_objectMap[objectKey] = el;
        }
        return (Site)m_objectMap[objectKey];
    }

    public SiteDefaults getSiteDefaults()
    {
        string objectKey = "SiteDefaults";
        if (!m_objectMap.ContainsKey(objectKey))
        {
            ConfigurationElement el = getManager().SiteDefaults;
            m_objectMap[objectKey] = el;
        }
        return (SiteDefaults)m_objectMap[objectKey];
    }

    /// <summary>
    /// The path is normalized before the key is built, so the cache entry and the Applications
    /// lookup use the same form; if path normalizes to /app on site Site1 the key is
    /// "Application:Site1:/app". Returns null without caching when the site or the application is
    /// missing.
    /// </summary>
    public Application getApplication(string siteName, string path)
    {
        string appPath = ProviderHelpers.normalizeVirtualPath(path);

        string objectKey = string.Format("Application:{0}:{1}", siteName, appPath);
        if (m_objectMap.ContainsKey(objectKey))
            return (Application)m_objectMap[objectKey];

        Site site = getSite(siteName);
        if (site == null)
            return null;

        Application el = site.Applications[appPath];
        if (el == null)
            return null;

        m_objectMap[objectKey] = el;
        return el;
    }

    /// <summary>
    /// Finds the deepest application whose path is a prefix of path by shortening the path one
    /// segment at a time; for a/b/c it tries a/b/c, then a/b, then a, and falls back to the site
    /// root "/".
    /// </summary>
    public Application getParentApplicationForPath(string siteName, string path, bool ignoreSelf)
    {
        // Leading and trailing separators are trimmed before splitting, so the segment count is
        // not inflated by empty entries at either end.
        string[] parts = path.Trim(ProviderHelpers.pathSeparatorChars()).Split( ProviderHelpers.pathSeparatorChars() ); 
        Application found = null;
        // ignoreSelf drops the last segment so the search starts at the parent: for a/b/c with
        // ignoreSelf true the first candidate is a/b.
        int count = (ignoreSelf) ? (parts.Length - 1) : (parts.Length);
        if (count > 0)
        {
            do
            {
                // The candidate has the first count segments joined with "/" and no leading slash;
                // getApplication normalizes it before the lookup.
                string appPath = String.Join("/", parts, 0, count);
                Application app = getApplication(siteName, appPath);
                if (app != null)
                {
                    found = app;
                    break;
                }
                --count;
            } while (count > 0);
        }

        // When no prefix matched, or count started at zero (a single segment with ignoreSelf), the
        // root application "/" is used; the result is still null when the site itself does not
        // exist.
        if (found == null)
        {
            found = getApplication(siteName, "/");
        }
        return found;
    }

    /// <summary>
    /// Resolves a virtual directory in two steps: find the deepest application containing the path,
    /// then look the path up, relative to that application, in its VirtualDirectories collection.
    /// </summary>
    public VirtualDirectory getVirtualDirectory(string siteName, string path)
    {
        string virtPath = ProviderHelpers.normalizeVirtualPath(path);

        string objectKey = string.Format("VirtualDirectory:{0}:{1}", siteName, virtPath);
        if (m_objectMap.ContainsKey(objectKey))
            return (VirtualDirectory)m_objectMap[objectKey];

        Application app = getParentApplicationForPath(siteName, virtPath, false);
        if (app == null)
            return null;

        // VirtualDirectories is looked up by an application-relative path, so the site-level path
        // is converted first; a null result means the path could not be made relative to this
        // application and ends the lookup.
        string relPath = ProviderHelpers.getRelativeVirtualDirectoryPath(app.Path, virtPath);
        if (relPath == null)
            return null;

        VirtualDirectory el = app.VirtualDirectories[relPath];
        if (el == null)
            return null;

        // Only successful lookups are cached, keyed by the normalized path.
        m_objectMap[objectKey] = el;
        return el;
    }

    /// <summary>
    /// Returns the site-level path of the nearest virtual directory above path, or the containing
    /// application's path when no directory lies between them.
    /// </summary>
    public string getParentVirtualDirectoryPath(string siteName, string path)
    {
        string parentPath = ProviderHelpers.getVirtualDirectoryParentPath(path);
        if (parentPath == null)
            return null;

        Application app = getParentApplicationForPath(siteName, parentPath, false);
        if (app == null)
            return null;

        string relPath2 = ProviderHelpers.getRelativeVirtualDirectoryPath(app.Path, parentPath);
        // Walks relPath2 up one level at a time until it is empty or reaches "/"; reaching "/"
        // ends the loop and the method falls through to app.Path.
        if (!String.IsNullOrEmpty(relPath2))
        {
            do
            {
                if (relPath2 == "/")
                    break;

                VirtualDirectory dir = app.VirtualDirectories[relPath2];
                if (dir != null)
                    return ProviderHelpers.getChildVirtualDirectoryPath(app.Path, dir.Path);

                relPath2 = ProviderHelpers.getVirtualDirectoryParentPath(relPath2);
            } while (!String.IsNullOrEmpty(relPath2));
        }
        return app.Path;
    }

    /// <summary>
    /// Converts virtual path to the physical one
    /// </summary>
    public string getPhysicalDirPathFromVirtual(string siteName, string virtualPath)
    {
        // The trimmed path is kept whole for the root fallback below, where it is combined with
        // the root directory's physical folder.
        string path = virtualPath.Trim(ProviderHelpers.pathSeparatorChars());
        string[] parts = path.Split(ProviderHelpers.pathSeparatorChars());

        string physical = null;
        int count = parts.Length;
        if (count > 0)
        {
            // Longest prefix first (a/b/c, then a/b, then a), so the deepest virtual directory on
            // the path wins and the rest of the segments are appended to its physical folder.
            do
            {
                string virtPath = String.Join("/", parts, 0, count);

                VirtualDirectory dir1 = getVirtualDirectory(siteName, virtPath);
                if (dir1 != null)
                {
                    // Path.Combine returns its second argument alone when that argument is rooted,
                    // so relPath must not start with a separator here; trimDirectoryPath is
                    // applied to the helper's result before combining.
                    string relPath = ProviderHelpers.trimDirectoryPath(ProviderHelpers.getRelativeVirtualDirectoryPath(virtPath, path));
                    physical = System.IO.Path.Combine(dir1.PhysicalPath, relPath);
                    break;
                }
                --count;
            } while (count > 0);
        }

        if (physical == null)
        {
            // Without any matching deeper directory the site's root virtual directory is used; if
            // even that is missing the method returns null.
            VirtualDirectory dir2 = getVirtualDirectory(siteName, "/");
            if (dir2 == null)
                return null;
            physical = System.IO.Path.Combine(dir2.PhysicalPath, path);
        }
        // Only folders that exist on disk are returned; a virtual path that maps to a missing
        // directory gives null.
        return (Directory.Exists(physical)) ? ProviderHelpers.normalizePhysicalPath(physical) : null;
    }

    /// <summary>
    /// Converts phisical path to the virtual
    /// </summary>
    public string getVirtualDirPathFromPhysical(string siteName, string physicalPath)
    {
        Site site = getSite(siteName);
        // Normalized first so the Directory.Exists check and the comparisons below use the same
        // form; a folder that does not exist returns null before the site's directories are
        // enumerated.
        string absPath = ProviderHelpers.normalizePhysicalPath(physicalPath);
        if (!Directory.Exists(absPath))
            return null;

        //Search under physical application root
        foreach (StringPair pair in ProviderHelpers.getAllVirtualDirectoryPaths(site))
        {
            // Each pair holds a virtual path in First and its physical folder in Second; relPath
            // is absPath relative to that folder, and null means absPath lies outside it, so the
            // pair is skipped.
            string relPath = ProviderHelpers.getRelativePhysicalDirectoryPath(ProviderHelpers.normalizePhysicalPath(pair.Second), absPath);
            if (relPath == null)
                continue;

            // An empty relPath means absPath is exactly this directory's physical folder, so its
            // virtual path is returned unchanged.
            if (string.IsNullOrEmpty(relPath))
            {
                return pair.First;
            }

            VirtualDirectory dir = null;
            
            string[] parts = relPath.Split(ProviderHelpers.pathSeparatorChars());
            int count = parts.Length;
            if (count > 0)
            {
                do
                {
                    //Try to find deepest virtual directory first
                    string virtPath = String.Join("/", parts, 0, count);
                    // Joins pair.First with the leading relPath segments, deepest first: with
                    // relPath x/y the candidates are the child paths for x/y and then x.
                    string fullPath = ProviderHelpers.getChildVirtualDirectoryPath(pair.First, virtPath);
                    dir = getVirtualDirectory(siteName, fullPath);
                    if (dir != null)
                        break;
                    --count;
                } while (count > 0);
            }

            // Only when no virtual directory lies below pair.First along relPath is the folder
            // treated as a plain subfolder of this pair; if one does, this pair is passed over and
            // the loop goes on to the remaining pairs.
            if (dir == null)
            {
                return ProviderHelpers.normalizeVirtualPath(ProviderHelpers.getChildVirtualDirectoryPath(pair.First, relPath));
            }
        }
        //Can't find
        return null;
    }

    /// <summary>
    /// Location getters read applicationHost for one location path, cache one object per section
    /// and location, and throw when the section is missing.
    /// </summary>
    public AnonymousAuthenticationSection getAnonymousAuthenticationSection(string location)
    {
        string sectionPath = "system.webServer/security/authentication/anonymousAuthentication";
        return (AnonymousAuthenticationSection)getSectionInternal(sectionPath, typeof(AnonymousAuthenticationSection), location);
    }

    public WindowsAuthenticationSection getWindowsAuthenticationSection(string location)
    {
        string sectionPath = "system.webServer/security/authentication/windowsAuthentication";
        return (WindowsAuthenticationSection)getSectionInternal(sectionPath, typeof(WindowsAuthenticationSection), location);
    }

    public BasicAuthenticationSection getBasicAuthenticationSection(string location)
    {
        string sectionPath = "system.webServer/security/authentication/basicAuthentication";
        return (BasicAuthenticationSection)getSectionInternal(sectionPath, typeof(BasicAuthenticationSection), location);
    }

    public HttpRedirectSection getHttpRedirectSection(string location)
    {
        string sectionPath = "system.webServer/httpRedirect";
        return (HttpRedirectSection)getSectionInternal(sectionPath, typeof(HttpRedirectSection), location);
    }

    public DefaultDocumentSection getDefaultDocumentSection(string location)
    {
        string sectionPath = "system.webServer/defaultDocument";
        return (DefaultDocumentSection)getSectionInternal(sectionPath, typeof(DefaultDocumentSection), location);
    }

    /// <summary>
    /// Same section path as getDefaultDocumentSection, but cached under a "globalSection:" key, so
    /// the global and per-location objects are kept apart.
    /// </summary>
    public DefaultDocumentSection getGlobalDefaultDocumentSection()
    {
        string sectionPath = "system.webServer/defaultDocument";
        return (DefaultDocumentSection) getGlobalSectionInternal(sectionPath, typeof(DefaultDocumentSection));
    }

    public HttpErrorSection getGlobalHttpErrorSection()
    {
        string sectionPath = "system.webServer/httpErrors";
        return (HttpErrorSection)getGlobalSectionInternal(sectionPath, typeof(HttpErrorSection));
    }

    public HttpErrorSection getHttpErrorSection(string location)
    {
        string sectionPath = "system.webServer/httpErrors";
        return (HttpErrorSection)getSectionInternal(sectionPath, typeof(HttpErrorSection), location);
    }

    /// <summary>
    /// Reads the section from the web configuration of siteName and virtualPath instead of
    /// applicationHost, cached under a key that includes both.
    /// </summary>
    public HttpErrorSection getHttpErrorSectionWebconfig(string siteName, string virtualPath, string location)
    {
        string sectionPath = "system.webServer/httpErrors";
        return (HttpErrorSection)getSectionInternalWebconfig(siteName, virtualPath, sectionPath, typeof(HttpErrorSection), location);
    }

    public StaticContentSection getStaticContentSection(string location)
    {
        string sectionPath = "system.webServer/staticContent";
        return (StaticContentSection)getSectionInternal(sectionPath, typeof(StaticContentSection), location);
    }

    public SecurityAccessSection getSecurityAccessSection(string location)
    {
        string sectionPath = "system.webServer/security/access";
        return (SecurityAccessSection)getSectionInternal(sectionPath, typeof(SecurityAccessSection), location);
    }

    public AspSection getAspSection(string location)
    {
        string sectionPath = "system.webServer/asp";
        return (AspSection)getSectionInternal(sectionPath, typeof(AspSection), location);
    }

    public HttpLoggingSection getHttpLoggingSection(string location)
    {
        string sectionPath = "system.webServer/httpLogging";
        return (HttpLoggingSection)getSectionInternal(sectionPath, typeof(HttpLoggingSection), location);
    }

    public DirectoryBrowseSection getDirectoryBrowseSection(string location)
    {
        string sectionPath = "system.webServer/directoryBrowse";
        return (DirectoryBrowseSection)getSectionInternal(sectionPath, typeof(DirectoryBrowseSection), location);
    }

    public IsapiFilterSection getIsapiFilterSection(string location)
    {
        string sectionPath = "system.webServer/isapiFilters";
        return (IsapiFilterSection)getSectionInternal(sectionPath, typeof(IsapiFilterSection), location);
    }

    public HttpProtocolSection getHttpProtocolSection(string location)
    {
        string sectionPath = "system.webServer/httpProtocol";
        return (HttpProtocolSection)getSectionInternal(sectionPath, typeof(HttpProtocolSection), location);
    }

    public HttpProtocolSection getGlobalHttpProtocolSection()
    {
        string sectionPath = "system.webServer/httpProtocol";
        return (HttpProtocolSection)getGlobalSectionInternal(sectionPath, typeof(HttpProtocolSection));
    }

    public WebDavAuthoringSection getWebDavAuthoringSection(string location)
    {
        string sectionPath = "system.webServer/webdav/authoring";
        return (WebDavAuthoringSection)getSectionInternal(sectionPath, typeof(WebDavAuthoringSection), location);
    }

    public WebDavAuthoringRulesSection getWebDavAuthoringRulesSection(string location)
    {
        string sectionPath = "system.webServer/webdav/authoringRules";
        return (WebDavAuthoringRulesSection)getSectionInternal(sectionPath, typeof(WebDavAuthoringRulesSection), location);
    }

    public RequestFilteringSection getRequestFilteringSection(string location)
    {
        string sectionPath = "system.webServer/security/requestFiltering";
        return (RequestFilteringSection)getSectionInternal(sectionPath, typeof(RequestFilteringSection), location);
    }

    public IpSecuritySection getIpSecuritySection(string location)
    {
        string sectionPath = "system.webServer/security/ipSecurity";
        return (IpSecuritySection)getSectionInternal(sectionPath, typeof(IpSecuritySection), location);
    }

    public DynamicIpSecuritySection getDynamicIpSecuritySection(string location)
    {
        string sectionPath = "system.webServer/security/dynamicIpSecurity";
        return (DynamicIpSecuritySection)getSectionInternal(sectionPath, typeof(DynamicIpSecuritySection), location);
    }

    public ModulesSection getModulesSection(string location)
    {
        string sectionPath = "system.webServer/modules";
        return (ModulesSection) getSectionInternal(sectionPath, typeof(ModulesSection), location);
    }

    public DirectoryBrowseSection getDirectoryBrowseSectionWebconfig(string siteName, string virtualPath, string location)
    {
        string sectionPath = "system.webServer/directoryBrowse";
        return (DirectoryBrowseSection)getSectionInternalWebconfig(siteName, virtualPath, sectionPath, typeof(DirectoryBrowseSection), location);
    }

    public RewriteRuleSection getRewriteRuleSectionWebconfig(string siteName, string virtualPath, string location)
    {
        string sectionPath = "system.webServer/rewrite/rules";
        return (RewriteRuleSection)getSectionInternalWebconfig(siteName, virtualPath, sectionPath, typeof(RewriteRuleSection), location);
    }

    public RewriteOutboundRuleSection getRewriteOutboundRuleSectionWebconfig(string siteName, string virtualPath, string location)
    {
        string sectionPath = "system.webServer/rewrite/outboundRules";
        return (RewriteOutboundRuleSection)getSectionInternalWebconfig(siteName, virtualPath, sectionPath, typeof(RewriteOutboundRuleSection), location);
    }

    public IsapiFilterSection getGlobalIsapiFilterSection()
    {
        string sectionPath = "system.webServer/isapiFilters";
        return (IsapiFilterSection)getGlobalSectionInternal(sectionPath, typeof(IsapiFilterSection));
    }

    public StaticContentSection getGlobalStaticContentSection()
    {
        string sectionPath = "system.webServer/staticContent";
        return (StaticContentSection)getGlobalSectionInternal(sectionPath, typeof(StaticContentSection));
    }

    public BasicAuthenticationSection getGlobalBasicAuthenticationSection()
    {
        string sectionPath = "system.webServer/security/authentication/basicAuthentication";
        return (BasicAuthenticationSection) getGlobalSectionInternal(sectionPath, typeof(BasicAuthenticationSection));
    }

    public AnonymousAuthenticationSection getGlobalAnonymousAuthenticationSection()
    {
        string sectionPath = "system.webServer/security/authentication/anonymousAuthentication";
        return (AnonymousAuthenticationSection)getGlobalSectionInternal(sectionPath, typeof(AnonymousAuthenticationSection));
    }

    public AspSection getGlobalAspSection()
    {
        string sectionPath = "system.webServer/asp";
        return (AspSection)getGlobalSectionInternal(sectionPath, typeof(AspSection));
    }

    public IsapiCgiRestrictionSection getGlobalIsapiCgiRestrictionSection()
    {
        string sectionPath = "system.webServer/security/isapiCgiRestriction";
        return (IsapiCgiRestrictionSection)getGlobalSectionInternal(sectionPath, typeof(IsapiCgiRestrictionSection));
    }

    public RequestFilteringSection getGlobalRequestFilteringSection()
    {
        string sectionPath = "system.webServer/security/requestFiltering";
        return (RequestFilteringSection)getGlobalSectionInternal(sectionPath, typeof(RequestFilteringSection));
    }

    public FastCgiSection getFastCgiSection()
    {
        string sectionPath = "system.webServer/fastCgi";
        return (FastCgiSection)getGlobalSectionInternal(sectionPath, typeof(FastCgiSection));
    }

    public HandlerSection getHandlerSection(string location)
    {
        string sectionPath = "system.webServer/handlers";
        return (HandlerSection)getSectionInternal(sectionPath, typeof(HandlerSection), location);
    }

    public HandlerSection getGlobalHandlerSection()
    {
        string sectionPath = "system.webServer/handlers";
        return (HandlerSection)getGlobalSectionInternal(sectionPath, typeof(HandlerSection));
    }

    /// <summary>
    /// Read from the administration configuration through getAdministrationGlobalSectionInternal,
    /// not from applicationHost.
    /// </summary>
    public ManagementAuthorizationSection getManagementAuthorizationSection()
    {
        string sectionPath = "system.webServer/management/authorization";
        return (ManagementAuthorizationSection)getAdministrationGlobalSectionInternal(sectionPath, typeof(ManagementAuthorizationSection));
    }

    public ManagementDelegationSection getManagementDelegationSection()
    {
        string sectionPath = "system.webServer/management/delegation";
        return (ManagementDelegationSection)getAdministrationGlobalSectionInternal(sectionPath, typeof(ManagementDelegationSection));
    }

    public RewriteAllowedServerVariablesSection getRewriteAllowedServerVariablesSection(string location)
    {
        string sectionPath = "system.webServer/rewrite/allowedServerVariables";
        return (RewriteAllowedServerVariablesSection)getSectionInternal(sectionPath, typeof(RewriteAllowedServerVariablesSection), location);
    }

    public RewriteAllowedServerVariablesSection getGlobalRewriteAllowedServerVariablesSection()
    {
        string sectionPath = "system.webServer/rewrite/allowedServerVariables";
        return (RewriteAllowedServerVariablesSection)getGlobalSectionInternal(sectionPath, typeof(RewriteAllowedServerVariablesSection));
    }

    public RewriteRuleSection getRewriteRuleSection(string location)
    {
        string sectionPath = "system.webServer/rewrite/rules";
        return (RewriteRuleSection)getSectionInternal(sectionPath, typeof(RewriteRuleSection), location);
    }

    /// <summary>
    /// Global rewrite rules live under rewrite/globalRules, a different section path from the
    /// per-location rewrite/rules, though both are read as RewriteRuleSection.
    /// </summary>
    public RewriteRuleSection getGlobalRewriteRuleSection()
    {
        string sectionPath = "system.webServer/rewrite/globalRules";
        return (RewriteRuleSection)getGlobalSectionInternal(sectionPath, typeof(RewriteRuleSection));
    }

    public RewriteOutboundRuleSection getRewriteOutboundRuleSection(string location)
    {
        string sectionPath = "system.webServer/rewrite/outboundRules";
        return (RewriteOutboundRuleSection)getSectionInternal(sectionPath, typeof(RewriteOutboundRuleSection), location);
    }

    #region FTP section
    public FtpFirewallSupportSection getFtpFirewallSupportSection()
    {
        string sectionPath = "system.ftpServer/firewallSupport";
        return (FtpFirewallSupportSection) getGlobalSectionInternal(sectionPath, typeof(FtpFirewallSupportSection));
    }

    /// <summary>
    /// Not cached: each call walks ftpServer, security and authentication under the given site
    /// again.
    /// </summary>
    public BasicAuthenticationElement getFtpBasicAuthenticationElement(Site el)
    {
        return getAuthenticationElement(el).BasicAuthentication;
    }

    /// <summary>
    /// Not cached; name is passed as the location path to GetSection on applicationHost, and the
    /// section's default collection is returned typed as FtpAuthorizationCollection.
    /// </summary>
    public FtpAuthorizationCollection getFtpAuthorizationCollection(string name)
    {
        Configuration config = getManager().GetApplicationHostConfiguration();
        string sectionPath = "system.ftpServer/security/authorization";
        ConfigurationSection authorizationSection = config.GetSection(sectionPath, name);
        return (FtpAuthorizationCollection)authorizationSection.GetCollection(typeof(FtpAuthorizationCollection));
    }

    /// <summary>
    /// Walks ftpServer and then sessions under the site and returns the sessions element's
    /// collection; nothing here is cached.
    /// </summary>
    public FtpSessionsCollection getFtpSessionCollection(Site el)
    {
        ConfigurationElement serverElement = el.GetChildElement("ftpServer");
        return (FtpSessionsCollection)serverElement.GetChildElement("sessions").GetCollection(typeof(FtpSessionsCollection));
    }

    /// <summary>
    /// Accepts any ConfigurationElement, not only a Site, as long as it has an ftpServer child with
    /// a security child.
    /// </summary>
    public AuthenticationElement getAuthenticationElement(ConfigurationElement el)
    {
        ConfigurationElement serverElement = el.GetChildElement("ftpServer");
        ConfigurationElement securityElement = serverElement.GetChildElement("security");
        return (AuthenticationElement)securityElement.GetChildElement("authentication", typeof(AuthenticationElement));
    }

    public UserIsolationElement getUserIsolationElement(Site el)
    {
        ConfigurationElement serverElement = el.GetChildElement("ftpServer");
        return (UserIsolationElement)serverElement.GetChildElement("userIsolation", typeof(UserIsolationElement));
    }

    public FtpSslElement getFtpSslElement(Site el)
    {
        ConfigurationElement serverElement = el.GetChildElement("ftpServer");
        ConfigurationElement securityElement = serverElement.GetChildElement("security");
        return (FtpSslElement)securityElement.GetChildElement("ssl", typeof(FtpSslElement));
    }

    /// <summary>
    /// Like getAuthenticationElement this accepts any element with an ftpServer child, not only a
    /// Site.
    /// </summary>
    public FtpLogFileElement getFtpLogFileElement(ConfigurationElement el)
    {
        ConfigurationElement serverElement = el.GetChildElement("ftpServer");
        return (FtpLogFileElement)serverElement.GetChildElement("logfile", typeof(FtpLogFileElement));
    }

    public FtpServerElement getFtpServerElement(Site el)
    {
        return (FtpServerElement)el.GetChildElement("ftpServer", typeof(FtpServerElement));
    }

    public FtpConnectionsElement getFtpConnectionsElement(Site el)
    {
        ConfigurationElement serverElement = el.GetChildElement("ftpServer");
        return (FtpConnectionsElement)serverElement.GetChildElement("connections", typeof(FtpConnectionsElement));
    }

    public FtpMessagesElement getFtpMessageElement(Site el)
    {
        ConfigurationElement serverElement = el.GetChildElement("ftpServer");
        return (FtpMessagesElement)serverElement.GetChildElement("messages", typeof(FtpMessagesElement));
    }

    public FtpFirewallSupportElement getFtpFirewallSupportElement(Site el)
    {
        ConfigurationElement serverElement = el.GetChildElement("ftpServer");
        return (FtpFirewallSupportElement)serverElement.GetChildElement("firewallSupport", typeof(FtpFirewallSupportElement));
    }

    public FtpCachingSection getFtpCachingSection()
    {
        string sectionPath = "system.ftpServer/caching";
        return (FtpCachingSection)getGlobalSectionInternal(sectionPath, typeof(FtpCachingSection));
    }
    #endregion

    public CachingSection getCachingSection(string location)
    {
        string sectionPath = "system.webServer/caching";
        return (CachingSection)getSectionInternal(sectionPath, typeof(CachingSection), location);
    }

    public TraceProviderDefinitionsSection getTraceProviderDefinitionsSection()
    {
        string sectionPath = "system.webServer/tracing/traceProviderDefinitions";
        return (TraceProviderDefinitionsSection)getGlobalSectionInternal(sectionPath, typeof(TraceProviderDefinitionsSection));
    }

    public TraceFailedRequestsSection getTraceFailedRequestsSectionWebconfig(string siteName, string virtualPath, string location)
    {
        string sectionPath = "system.webServer/tracing/traceFailedRequests";
        return (TraceFailedRequestsSection)getSectionInternalWebconfig(siteName, virtualPath, sectionPath, typeof(TraceFailedRequestsSection), location);
    }

    public ModSecuritySection getGlobalModSecuritySection()
    {
        string sectionPath = "system.webServer/ModSecurity";
        return (ModSecuritySection) getGlobalSectionInternal(sectionPath, typeof(ModSecuritySection));
    }

    public ModSecuritySection getModSecuritySection(string location)
    {
        string sectionPath = "system.webServer/ModSecurity";
        return (ModSecuritySection) getSectionInternal(sectionPath, typeof(ModSecuritySection), location);
    }

    public IisNodeSection getGlobalIisNodeSection()
    {
        string sectionPath = "system.webServer/iisnode";
        return (IisNodeSection)getGlobalSectionInternal(sectionPath, typeof(IisNodeSection));
    }

    public IisNodeSection getIisNodeSection(string location)
    {
        string sectionPath = "system.webServer/iisnode";
        return (IisNodeSection)getSectionInternal(sectionPath, typeof(IisNodeSection), location);
    }

    public ProtectedUrlsSection getProtectedUrlsSection(string location)
    {
        string sectionPath = "system.webServer/zalnotorProtectedUrls";
        return (ProtectedUrlsSection) getSectionInternal(sectionPath, typeof(ProtectedUrlsSection), location);
    }

    public ApplicationInitializationSection getApplicationInitializationSection(string location)
    {
        string sectionPath = "system.webServer/applicationInitialization";
        return (ApplicationInitializationSection)getSectionInternal(sectionPath, typeof(ApplicationInitializationSection), location);
    }

    public UrlCompressionSection getUrlCompressionSection(string location)
    {
        string sectionPath = "system.webServer/urlCompression";
        return (UrlCompressionSection)getSectionInternal(sectionPath, typeof(UrlCompressionSection), location);
    }

    public HttpCompressionSection getHttpCompressionSection(string location)
    {
        string sectionPath = "system.webServer/httpCompression";
        return (HttpCompressionSection)getSectionInternal(sectionPath, typeof(HttpCompressionSection), location);
    }

    /// <summary>
    /// Not cached; each call reads the root section group from the current applicationHost
    /// configuration.
    /// </summary>
    public SectionGroup getRootSectionGroup()
    {
        return getManager().GetApplicationHostConfiguration().RootSectionGroup;
    }

    public UrlAuthorizationSection getUrlAuthorizationSection(string location)
    {
        string sectionPath = "system.webServer/security/authorization";
        return (UrlAuthorizationSection)getSectionInternal(sectionPath, typeof(UrlAuthorizationSection), location);
    }

    public WebSocketSection getWebSocketSection(string location)
    {
        string sectionPath = "system.webServer/webSocket";
        return (WebSocketSection)getSectionInternal(sectionPath, typeof(WebSocketSection), location);
    }

    /// <summary>
    /// Removes each virtual directory the helper returns for app and parentPath, deleting its
    /// location configuration before the directory entry itself, and clears the cache at the end.
    /// </summary>
    public void removeVirtualDirectoriesInApplication(string siteName, Application app, string parentPath)
    {
        IEnumerable<VirtualDirectory> vdirs = ProviderHelpers.getVirtualDirectoriesInApplication(app, parentPath);
        foreach (VirtualDirectory vdir in vdirs)
        {
            ProviderHelpers.logmsg("removing virtual directory " + vdir.Path + " from application: " + app.Path);
            string virtPath = vdir.Path;
            // vdir.Path is relative to the application, so it is joined with app.Path to form the
            // site-level path that the location string is built from.
            string locationPath = ProviderHelpers.getChildVirtualDirectoryPath(app.Path, virtPath);
            string location = ProviderHelpers.makeLocation(siteName, locationPath);
            // Location-scoped settings for that path are removed from applicationHost, so none are
            // left for a directory that no longer exists.
            getManager().GetApplicationHostConfiguration().RemoveLocationPath(location);
            app.VirtualDirectories.Remove(vdir);
        }
        // Clears the whole cache because cached Application, VirtualDirectory and section objects
        // may refer to what was just removed; later getters load them again.
        cleanupCache();
    }

    /// <summary>
    /// For each application the helper returns under parentPath, removes its location
    /// configuration, then all its virtual directories from "/", then the application itself.
    /// </summary>
    public void removeApplications(Site site, string parentPath)
    {
        IEnumerable<Application> apps = ProviderHelpers.getApplicationsInSite(site, parentPath);
        foreach (Application app in apps)
        {
            ProviderHelpers.logmsg("removing application " + app.Path);
            string virtPath = app.Path;
            string location = ProviderHelpers.makeLocation(site.Name, virtPath);
            getManager().GetApplicationHostConfiguration().RemoveLocationPath(location);
            string parentPath2 = "/";
            string siteName = site.Name;
            // Passing "/" removes every directory of the application; this also clears the cache
            // once per application.
            removeVirtualDirectoriesInApplication(siteName, app, parentPath2);
            site.Applications.Remove(app);
        }
        cleanupCache();
    }

    /// <summary>
    /// Only edits configuration; cached section objects for that location stay in m_objectMap until
    /// the cache is cleared.
    /// </summary>
    public void removeLocationConfiguration(string location)
    {
        getManager().GetApplicationHostConfiguration().RemoveLocationPath(location);
    }

    /// <summary>
    /// Logs only when the key was present; a missing key is ignored.
    /// </summary>
    public void removeKey(string key)
    {
        if (m_objectMap.Remove(key) == true)
            ProviderHelpers.logmsg(string.Format("Object with key '{0}' was removed", key));
    }

    /// <summary>
    /// Keys are collected first and removed afterwards because removing from a Dictionary while
    /// enumerating its Keys throws InvalidOperationException. Matching is plain text: prefix
    /// "Application:Site1:" drops only Site1's applications, while "Application:Site1" would also
    /// drop those of Site10.
    /// </summary>
    public void removeKeysByPrefix(string keyPrefix)
    {
        List<string> removeList = new List<string>();
        foreach (string key in m_objectMap.Keys)
        {
            if (key.StartsWith(keyPrefix))
                removeList.Add(key);
        }
        foreach (var key in removeList)
        {
            removeKey(key);
        }
    }

    /// <summary>
    /// Logs each entry, which KeyValuePair.ToString shows as "[key, value]", and empties the cache
    /// but keeps the manager, so later getters rebuild entries from the same ServerManager.
    /// </summary>
    public void cleanupCache()
    {
        ProviderHelpers.logmsg("cleanupCache()");
        foreach (var entry in m_objectMap)
        {
            string objKey = entry.ToString();
            ProviderHelpers.logmsg("Object in cache: " + objKey);
        }
        m_objectMap.Clear();
    }

    /// <summary>
    /// Saves pending changes, retrying on FileLoadException; when validation is enabled it backs
    /// the file up first and restores it if the saved XML no longer loads. Always ends by deleting
    /// the backup and invalidating.
    /// </summary>
    public void commit()
    {
        // A null manager means nothing was loaded since the last invalidate, so there is nothing
        // to commit and invalidate is not called.
        if (m_manager != null)
        {
            ProviderHelpers.logmsg("ServerManagerFactory::commit()");
            string appHostConfigBackup = null;
            // The backup is made only when validation is enabled; otherwise appHostConfigBackup
            // stays null, which turns off both the validation and the backup removal below.
            if (ProviderHelpers.isValidateAppHostConfig())
            {
                appHostConfigBackup = backupAppHostConfig();
            }

            try
            {
                int attempts = 0;
                // Up to 200 attempts: a FileLoadException is logged and retried after 300 ms, so
                // the worst case waits about 199 × 0.3 s ≈ 60 s before the last failure is
                // rethrown. Any other exception leaves the loop at once.
                while (attempts < 200)
                {
                    try
                    {
                        m_manager.CommitChanges();
                        ProviderHelpers.logmsg("ServerManagerFactory::commit() changes commited");
                        break; //Success
                    }
                    catch (System.IO.FileLoadException fle)
                    {
                        Exception retryException = fle;
                        // attempts == 199 is the 200th try; throw; rethrows the FileLoadException
                        // with its original stack.
                        if (attempts == 199)
                        {
                            throw; //Re-throw
                        }
                        string s = ProviderHelpers.getExceptionMessage(retryException);
                        ProviderHelpers.logmsg("Exception occured: " + s);
                        Thread.Sleep(300);
                    }
                    ++attempts;
                }

                // Validation runs only after a successful save and only when a backup exists to
                // restore from.
                if (appHostConfigBackup != null)
                {
                    try
                    {
                        validateAppHostConfig();
                    }
                    catch (Exception ex)
                    {
                        Exception validateException = ex;
                        // The backup is copied back over applicationHost.config before the
                        // wrapping exception is thrown, with the load error as InnerException.
                        restoreAppHostConfig(appHostConfigBackup);
                        throw new System.Exception("applicationHost.config file corruption detected.", validateException);
                    }
                }
            }
            finally
            {
                // Runs on success and failure alike: the backup is deleted and invalidate disposes
                // the manager, releases the mutex and empties the cache, so every object obtained
                // before commit is stale afterwards.
                removeAppHostConfigBackup(appHostConfigBackup);
                invalidate();
            }
        }
    }

    /// <summary>
    /// Disposes the shared manager, releases the exclusive mutex and empties the cache; with no
    /// manager it does nothing, so the cache is left as it is.
    /// </summary>
    public void invalidate()
    {
        if (m_manager != null)
        {
            ProviderHelpers.logmsg("ServerManagerFactory::invalidate()");
            if (m_manager != null)
                m_manager.Dispose();
            m_manager = null;

            // The mutex is released only after the manager is disposed, so a process waiting on it
            // starts after this manager is closed.
            invalidateExclusiveTask();

            foreach (var entry in m_objectMap)
            {
                string objKey = entry.ToString();
                ProviderHelpers.logmsg("Object in cache: " + objKey);
            }
            // Cached objects came from the disposed manager, so they are dropped and the next
            // getter builds a new manager and reloads them.
            m_objectMap.Clear();
        }
    }

    /// <summary>
    /// Sets a flag read by createExclusiveTask; it takes effect only when getManager next builds a
    /// manager, so call it before the first getter or after invalidate.
    /// </summary>
    public void useExclusiveTask()
    {
        m_useExclusiveTask = true;
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Private constructor; every instance shares the static fields, and the cache dictionary is
    /// created only on the first construction.
    /// </summary>
    private ServerManagerFactory()
    {
        ++m_refCount;
        ProviderHelpers.logmsg("ServerManagerFactory::ServerManagerFactory() called, current count: " + m_refCount);
        if (m_objectMap == null)
            m_objectMap = new Dictionary<string, ConfigurationElement>();
    }

    /// <summary>
    /// Creates the shared ServerManager on first use and after each invalidate; every getter goes
    /// through here.
    /// </summary>
    private ServerManager getManager()
    {
        if (m_manager == null)
        {
            // The mutex is taken before the ServerManager is constructed, so in exclusive mode
            // configuration is read only while this process holds the lock.
            createExclusiveTask();
            m_manager = new ServerManager();
            ProviderHelpers.logmsg("Web::Administration::ServerManager constructed");
        }
        return m_manager;
    }

    /// <summary>
    /// Caches one section per path and location; for section system.webServer/asp and location
    /// Site1/app the key is "section:system.webServer/asp:Site1/app", and a null location formats
    /// as an empty string. A missing section throws instead of returning null.
    /// </summary>
    private ConfigurationElement getSectionInternal(string sectionPath, Type sectionType, string location)
    {
        string objectKey = string.Format("section:{0}:{1}", sectionPath, location);
        if (!m_objectMap.ContainsKey(objectKey))
        {
            Configuration mc = getManager().GetApplicationHostConfiguration();
            ConfigurationSection section = mc.GetSection(sectionPath, sectionType, location);
            if (section == null)
                throw new Exception("Unable to find section: " + sectionPath + " for location: " + location);
            m_objectMap[objectKey] = section;
        }
        return m_objectMap[objectKey];
    }

    /// <summary>
    /// Like getSectionInternal but reads the web configuration of siteName and virtualPath; the key
    /// adds a "webconfigsection:" prefix and both values so it cannot collide with applicationHost
    /// entries.
    /// </summary>
    private ConfigurationElement getSectionInternalWebconfig(string siteName, string virtualPath, string sectionPath, Type sectionType, string location)
    {
        string objectKey = string.Format("webconfigsection:{0}:{1}:{2}:{3}", siteName, virtualPath, sectionPath, location);
        if (!m_objectMap.ContainsKey(objectKey))
        {
            Configuration config = getManager().GetWebConfiguration(siteName, virtualPath);
            ConfigurationSection section = config.GetSection(sectionPath, sectionType, location);
            if (section == null)
                throw new Exception("Unable to find section: " + sectionPath + " for location: " + location + " of site: " + siteName + " with virtual path: " + virtualPath);
            m_objectMap[objectKey] = section;
        }
        return m_objectMap[objectKey];
    }

    /// <summary>
    /// Reads the section from applicationHost without a location and caches it under
    /// "globalSection:" plus the path; a missing section throws.
    /// </summary>
    private ConfigurationElement getGlobalSectionInternal(string sectionPath, Type sectionType)
    {
        string objectKey = string.Format("globalSection:{0}", sectionPath);
        if (!m_objectMap.ContainsKey(objectKey))
        {
            Configuration mc = getManager().GetApplicationHostConfiguration();
            ConfigurationSection section = mc.GetSection(sectionPath, sectionType);
            if (section == null)
                throw new Exception("Unable to find global section:" + sectionPath);
            m_objectMap[objectKey] = section;
        }
        return m_objectMap[objectKey];
    }

    /// <summary>
    /// Same as getGlobalSectionInternal but reads the administration configuration, with its own
    /// key prefix so the two files' sections stay apart.
    /// </summary>
    private ConfigurationElement getAdministrationGlobalSectionInternal(string sectionPath, Type sectionType)
    {
        string objectKey = string.Format("administrationGlobalSection:{0}", sectionPath);
        if (!m_objectMap.ContainsKey(objectKey))
        {
            Configuration mc = getManager().GetAdministrationConfiguration();
            ConfigurationSection section = mc.GetSection(sectionPath, sectionType);
            if (section == null)
                throw new Exception("Unable to find administration global section:" + sectionPath);
            m_objectMap[objectKey] = section;
        }
        return m_objectMap[objectKey];
    }

    /// <summary>
    /// Takes the machine-wide mutex once per manager lifetime when exclusive mode is on; it does
    /// nothing if the mutex is already held or the mode is off.
    /// </summary>
    private void createExclusiveTask()
    {
        if ((m_useExclusiveTask == true) && (m_exclusiveTask == null))
        {
            ProviderHelpers.logmsg("ServerManagerFactory::createExclusiveTask()");

            // The Global\ prefix makes the named mutex visible across all sessions on the machine,
            // so every process using this name shares one lock; initiallyOwned false means
            // ownership comes only from WaitOne.
            m_exclusiveTask = new Mutex(false, @"Global\{84D6D206-3ADB-41de-BD3F-AD3606673FCF}");
            ProviderHelpers.logmsg("Exclusive task mutex created");

            try
            {
                // Blocks with no timeout until the mutex is free.
                m_exclusiveTask.WaitOne();
                ProviderHelpers.logmsg("Exclusive task mutex locked");
            }
            catch (AbandonedMutexException)
            {
                ProviderHelpers.logmsg("Exclusive task mutex is abandoned");
            }
            catch (Exception)
            {
                if (m_exclusiveTask != null)
                    m_exclusiveTask.Dispose();
                m_exclusiveTask = null;
                throw;
            }
        }
    }

    /// <summary>
    /// Releases and disposes the mutex if one is held; the field is cleared either way so
    /// createExclusiveTask can take it again later.
    /// </summary>
    private void invalidateExclusiveTask()
    {
        if (m_exclusiveTask != null)
        {
            ProviderHelpers.logmsg("ServerManagerFactory::invalidateExclusiveTask()");

            try
            {
                // ReleaseMutex throws if the calling thread does not own the mutex, for example
                // when invalidate runs on a different thread from the one that called WaitOne;
                // that is logged and the handle is still disposed.
                m_exclusiveTask.ReleaseMutex();
                ProviderHelpers.logmsg("Exclusive task mutex released");
            }
            catch (Exception e)
            {
                string s = e.Message;
                ProviderHelpers.logmsg(string.Format("Unable to release exclusive task mutex: {0}", s));
            }

            if (m_exclusiveTask != null)
                m_exclusiveTask.Dispose();
            m_exclusiveTask = null;
        }
    }

    /// <summary>
    /// Backup, validation and restore all take the path from here, so all three act on the same
    /// file.
    /// </summary>
    private string getAppHostConfigPath()
    {
        // For example, with a system directory of C:\Windows\system32 this gives
        // C:\Windows\system32\inetsrv\config\applicationHost.config.
        // Mono has none (""): then it is SystemRoot\System32, SystemRoot from the registry, as
        // the stand-in (stubs/Microsoft.Web.Administration) finds it.
        string systemDirectory = (Environment.SystemDirectory != "") ? Environment.SystemDirectory : Path.Combine((string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "SystemRoot", null) ?? "", "System32");
        return Path.Combine(new string[] { systemDirectory, "inetsrv", "config", "applicationHost.config" });
    }

    private string backupAppHostConfig()
    {
        string src = getAppHostConfigPath();
        // A fresh GUID per call gives a distinct name beside the original,
        // applicationHost.config.<guid>.bak, so one backup does not overwrite another.
        Guid knownGuid = Guid.NewGuid();
        string dst = string.Format("{0}.{1}.bak", src, knownGuid);
        ProviderHelpers.logmsg(string.Format("ServerManagerFactory::backupAppHostConfig({0}, {1})", src, dst));
        File.Copy(src, dst, true);
        return dst;
    }

    /// <summary>
    /// Checks only that the saved file still loads as well-formed XML, not that it matches any IIS
    /// schema; a failure is copied aside and rethrown to commit.
    /// </summary>
    private void validateAppHostConfig()
    {
        string appHostPath = getAppHostConfigPath();
        XmlDocument doc = new XmlDocument();
        // With a null resolver no external DTDs or entities are fetched while loading, so only the
        // file itself is parsed.
        doc.XmlResolver = null;
        try
        {
            doc.Load(appHostPath);
        }
        catch (Exception)
        {
            try
            {
                // The unreadable file is kept as applicationHost.config.corrupted before commit
                // restores the backup over it; an older .corrupted copy is overwritten.
                string corruptedFileName = string.Format("{0}.corrupted", appHostPath);
                ProviderHelpers.logmsg(string.Format("Backup corrupted applicationHost.config to '{0}'", corruptedFileName));
                File.Copy(appHostPath, corruptedFileName, true);
            }
            catch (Exception copyException)
            {
                string s = ProviderHelpers.getExceptionMessage(copyException);
                ProviderHelpers.logmsg(string.Format("Unable to backup corrupted applicationHost.config: {0}", s));
            }
            // throw; rethrows the load error, not any copy error, and commit wraps it after
            // restoring.
            throw; //Propagate original exception
        }
    }

    private void restoreAppHostConfig(string src)
    {
        if (src != null)
        {
            string dst = getAppHostConfigPath();
            ProviderHelpers.logmsg(string.Format("ServerManagerFactory::restoreAppHostConfig({0}, {1})", src, dst));
            int attempts = 200;
            // attempts-- > 0 runs the body at most 200 times, waiting 300 ms after each failure
            // except the last. If every copy fails the method returns normally after logging, and
            // commit still throws its corruption exception.
            while (attempts-- > 0)
            {
                try
                {
                    File.Copy(src, dst, true);
                    ProviderHelpers.logmsg(string.Format("applicationHost.config was successfully restored from backup '{0}'", src));
                    break; //Success
                }
                catch (Exception ex)
                {
                    string s = ProviderHelpers.getExceptionMessage(ex);
                    ProviderHelpers.logmsg(string.Format("Unable to restore applicationHost.config from backup '{0}': {1})", src, s));
                    if (attempts > 0)
                    {
                        Thread.Sleep(300);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Failures are logged, not thrown, because this runs in commit's finally block, where an
    /// exception would replace any exception already in flight.
    /// </summary>
    private void removeAppHostConfigBackup(string src)
    {
        if (src != null)
        {
            try
            {
                if (File.Exists(src))
                {
                    ProviderHelpers.logmsg(string.Format("ServerManagerFactory::removeAppHostConfigBackup({0})", src));
                    File.Delete(src);
                }
            }
            catch (Exception ex)
            {
                string s = ProviderHelpers.getExceptionMessage(ex);
                ProviderHelpers.logmsg(string.Format("Unable to remove applicationHost.config backup '{0}': {1})", src, s));
            }
        }
    }

    /// <summary>
    /// Only explicit disposal calls destroy; with false nothing runs.
    /// </summary>
    protected void Dispose(bool explicitDisposing)
    {
        if (explicitDisposing)
        {
            destroy();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Tells the runtime that no finalizer needs to run for this instance.
        GC.SuppressFinalize(this);
    }

    #endregion


    #region Private fields
    /// <summary>
    /// Counts constructions across all instances; the constructor increments it.
    /// </summary>
    private static int m_refCount = 0;
    /// <summary>
    /// One ServerManager shared by every instance; null until getManager runs and again after
    /// invalidate.
    /// </summary>
    private static ServerManager m_manager = null;
    /// <summary>
    /// Shared cache of configuration objects keyed by strings such as "Site:Site1" or
    /// "section:&lt;path&gt;:&lt;location&gt;"; created by the first constructor call.
    /// </summary>
    private static Dictionary<string, ConfigurationElement> m_objectMap = null;
    /// <summary>
    /// Exclusive mode flag, read by createExclusiveTask each time a new manager is built.
    /// </summary>
    private static bool m_useExclusiveTask = false;
    /// <summary>
    /// The machine-wide mutex; non-null only between a successful createExclusiveTask and the next
    /// invalidateExclusiveTask.
    /// </summary>
    private static Mutex m_exclusiveTask = null;
    #endregion
}
