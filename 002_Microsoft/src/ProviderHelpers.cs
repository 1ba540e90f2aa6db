using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Microsoft.Web.Administration;

/// <summary>
/// The provider's global helpers: path arithmetic for virtual paths ("/a/b", relative to a site or
/// an application) and physical folders, the walk over a site's applications and virtual
/// directories, and logging.
/// </summary>
internal static class ProviderHelpers
{
    public static void logmsg(string message)
    {
        Trace.WriteLine(message, "IIS7NativeProvider");
    }

    public static string getExceptionMessage(Exception e)
    {
        string message = e.Message;
        for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
            message += " ---> " + inner.Message;
        return message;
    }

    /// <summary>
    /// The commit backs up applicationHost.config and checks the written file.
    /// </summary>
    public static bool isValidateAppHostConfig()
    {
        return true;
    }

    public static char[] pathSeparatorChars()
    {
        return new char[] { '/', '\\' };
    }

    /// <summary>
    /// "/" and the segments joined by "/": "a\b/" gives "/a/b", "" gives "/".
    /// </summary>
    public static string normalizeVirtualPath(string path)
    {
        return "/" + String.Join("/", path.Split(pathSeparatorChars(), StringSplitOptions.RemoveEmptyEntries));
    }

    public static string trimDirectoryPath(string path)
    {
        return path.Trim(pathSeparatorChars());
    }

    /// <summary>
    /// The path below basePath, from "/" ("/a", "/a/b/c" give "/b/c"; equal paths give "/"), or
    /// null when path is not basePath or below it. Case is ignored.
    /// </summary>
    public static string getRelativeVirtualDirectoryPath(string basePath, string path)
    {
        string parent = normalizeVirtualPath(basePath);
        string child = normalizeVirtualPath(path);
        if (String.Equals(parent, child, StringComparison.OrdinalIgnoreCase))
            return "/";
        if (parent == "/")
            return child;
        if (child.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase))
            return child.Substring(parent.Length);
        return null;
    }

    /// <summary>
    /// "/a/b" gives "/a", "/a" gives "/", and "/" has none (null).
    /// </summary>
    public static string getVirtualDirectoryParentPath(string path)
    {
        string normalized = normalizeVirtualPath(path);
        if (normalized == "/")
            return null;
        return normalizeVirtualPath(normalized.Substring(0, normalized.LastIndexOf('/')));
    }

    /// <summary>
    /// The path childPath below parentPath: "/a" and "/b/c" give "/a/b/c".
    /// </summary>
    public static string getChildVirtualDirectoryPath(string parentPath, string childPath)
    {
        return normalizeVirtualPath(parentPath + "/" + childPath);
    }

    /// <summary>
    /// The absolute path with the system's separators and no separator at the end.
    /// </summary>
    public static string normalizePhysicalPath(string path)
    {
        string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path).Replace('\\', Path.DirectorySeparatorChar));
        string trimmed = full.TrimEnd(Path.DirectorySeparatorChar);
        return (trimmed.Length == 0 || trimmed.EndsWith(":")) ? full : trimmed;
    }

    /// <summary>
    /// The path below the folder basePath with no separator at either end ("" for the folder
    /// itself), or null when path is outside it. Case is ignored.
    /// </summary>
    public static string getRelativePhysicalDirectoryPath(string basePath, string path)
    {
        string parent = normalizePhysicalPath(basePath).TrimEnd(Path.DirectorySeparatorChar);
        string child = normalizePhysicalPath(path);
        if (String.Equals(parent, child.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return "";
        if (child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return child.Substring(parent.Length + 1);
        return null;
    }

    /// <summary>
    /// Every virtual directory of the site as (virtual path in the site, physical path), in the
    /// order of the configuration.
    /// </summary>
    public static IEnumerable<StringPair> getAllVirtualDirectoryPaths(Site site)
    {
        List<StringPair> pairs = new List<StringPair>();
        foreach (Application app in site.Applications)
        {
            foreach (VirtualDirectory dir in app.VirtualDirectories)
                pairs.Add(new StringPair(getChildVirtualDirectoryPath(app.Path, dir.Path), dir.PhysicalPath));
        }
        return pairs;
    }

    /// <summary>
    /// The virtual directories of the application at parentPath (relative to the application) or
    /// below it.
    /// </summary>
    public static IEnumerable<VirtualDirectory> getVirtualDirectoriesInApplication(Application app, string parentPath)
    {
        List<VirtualDirectory> dirs = new List<VirtualDirectory>();
        foreach (VirtualDirectory dir in app.VirtualDirectories)
        {
            if (getRelativeVirtualDirectoryPath(parentPath, dir.Path) != null)
                dirs.Add(dir);
        }
        return dirs;
    }

    /// <summary>
    /// The applications of the site at parentPath or below it.
    /// </summary>
    public static IEnumerable<Application> getApplicationsInSite(Site site, string parentPath)
    {
        List<Application> apps = new List<Application>();
        foreach (Application app in site.Applications)
        {
            if (getRelativeVirtualDirectoryPath(parentPath, app.Path) != null)
                apps.Add(app);
        }
        return apps;
    }

    /// <summary>
    /// The location path of a virtual path of a site: "site" for "/", "site/a/b" for "/a/b".
    /// </summary>
    public static string makeLocation(string siteName, string path)
    {
        return (siteName + normalizeVirtualPath(path)).TrimEnd('/');
    }
}
