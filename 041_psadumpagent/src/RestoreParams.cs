/*
 * Holds restore settings on top of the common parameters: session path, repository URL and
 * credentials, the dump version, and two native pointers that start as zero.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace psadumpagent
{
    public class RestoreParams : CommonParameters
    {
                
        /// <summary>
        /// Session to use
        /// </summary>
        public string m_sessionPath;
        public string m_repositoryUrl;
        public string m_repositoryLogin;
        public string m_repositoryPassword;
        public string m_originalDumpVersion;

        public IntPtr m_repositoryPointer = IntPtr.Zero;
        public IntPtr m_loggerPointer = IntPtr.Zero;
    }
}
