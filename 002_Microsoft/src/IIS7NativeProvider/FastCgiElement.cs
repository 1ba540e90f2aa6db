using System;
using System.Runtime.InteropServices;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a FastCGI application element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the FastCGI application schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class FastCgiElement : ConfigurationElement
    {
        /// <summary>
        /// Cached wrapper for the environmentVariables child collection; it stays null until first
        /// read.
        /// </summary>
        FastCgiEnvironmentVariablesCollection m_environmentVariables = null;
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the fullPath attribute
        /// from the underlying configuration system.
        /// </summary>
        public string FullPath
        {
            get { return (string)GetAttributeValue("fullPath"); } set { SetAttributeValue("fullPath", value); }
        }

        /// <summary>
        /// Gets or sets the arguments attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Arguments
        {
            get { return (string)GetAttributeValue("arguments"); } set { SetAttributeValue("arguments", value); }
        }

        /// <summary>
        /// Gets or sets the maxInstances attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 MaxInstances
        {
            // Every numeric setting here unboxes to Int64, so the stored value must be exactly a
            // long or the cast throws InvalidCastException.
            get { return (Int64)GetAttributeValue("maxInstances"); } set { SetAttributeValue("maxInstances", value); }
        }

        /// <summary>
        /// Gets or sets the activityTimeout attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 ActivityTimeout
        {
            get { return (Int64)GetAttributeValue("activityTimeout"); } set { SetAttributeValue("activityTimeout", value); }
        }

        /// <summary>
        /// Gets or sets the idleTimeout attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 IdleTimeout
        {
            get { return (Int64)GetAttributeValue("idleTimeout"); } set { SetAttributeValue("idleTimeout", value); }
        }

        /// <summary>
        /// Gets or sets the requestTimeout attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 RequestTimeout
        {
            get { return (Int64)GetAttributeValue("requestTimeout"); } set { SetAttributeValue("requestTimeout", value); }
        }

        /// <summary>
        /// Gets or sets the instanceMaxRequests attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 InstanceMaxRequests
        {
            get { return (Int64)GetAttributeValue("instanceMaxRequests"); }
            set { SetAttributeValue("instanceMaxRequests", value); }
        }

        /// <summary>
        /// Gets or sets the queueLength attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 QueueLength
        {
            get { return (Int64)GetAttributeValue("queueLength"); } set { SetAttributeValue("queueLength", value); }
        }

        /// <summary>
        /// Gets or sets the rapidFailsPerMinute attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 RapidFailsPerMinute
        {
            get { return (Int64)GetAttributeValue("rapidFailsPerMinute"); }
            set { SetAttributeValue("rapidFailsPerMinute", value); }
        }

        /// <summary>
        /// Gets the environment variables collection
        /// from the underlying configuration system.
        /// </summary>
        public FastCgiEnvironmentVariablesCollection EnvironmentVariables
        {
            get
            {
                if (m_environmentVariables == null)
                {
                    // Fetched once per element instance and reused, so every caller on this
                    // element gets the same collection object and sees its pending edits.
                    m_environmentVariables = (FastCgiEnvironmentVariablesCollection)GetCollection("environmentVariables", typeof(FastCgiEnvironmentVariablesCollection));
                }
                return m_environmentVariables;
            }
        }

        /// <summary>
        /// Checks whether the full path and arguments match this element,
        /// ignoring case.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool isEqual(string fullPath, string arguments)
        {
            // Two entries match only when both full path and arguments agree ignoring case. For
            // example, "C:\PHP\php-cgi.exe" with null arguments matches "c:\php\PHP-CGI.EXE" with
            // null. A null argument matches only null, not an empty string.
            if ((0 == String.Compare(this.FullPath, fullPath, true)) &&
                (0 == String.Compare(this.Arguments, arguments, true)))
            {
                return true;
            }

            return false;
        }
    }
}
