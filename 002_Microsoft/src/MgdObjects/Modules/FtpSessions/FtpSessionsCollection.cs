/*
 * Typed collection of FTP session elements that adds nothing to the base collection.
 */
using System.Management.Instrumentation;
using Microsoft.Web.Administration;

namespace MgdObjects.Modules.FtpSessions
{
    internal sealed class FtpSessionsCollection : ConfigurationElementCollectionBase<FtpSessionElement>
    {
    }
}
