using System;
using System.Reflection;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider 
{
    /// <summary>
    /// This class implements an ASP limits element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the ASP limits schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class AspLimitsElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the maxRequestEntityAllowed attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 MaxRequestEntityAllowed
        {
            // Size limits unbox to Int64, so a stored value of another numeric type makes the cast
            // throw.
            get { return (Int64)this["maxRequestEntityAllowed"]; }
            set { this["maxRequestEntityAllowed"] = value; }
        }

        /// <summary>
        /// Gets or sets the bufferingLimit attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 BufferingLimit
        {
            get { return (Int64)this["bufferingLimit"]; } set { this["bufferingLimit"] = value; }
        }

        /// <summary>
        /// Removes the locally set maxRequestEntityAllowed attribute instead of writing a value;
        /// nothing happens when no attribute is found.
        /// </summary>
        public void removeMaxRequestEntityAllowed()
        {
            ConfigurationAttribute itemAtt = GetAttribute("maxRequestEntityAllowed");
            if (itemAtt != null)
            {
                itemAtt.Delete();
            }
        }

        /// <summary>
        /// Same removal, for bufferingLimit.
        /// </summary>
        public void removeBufferingLimit()
        {
            ConfigurationAttribute itemAtt = GetAttribute("bufferingLimit");
            if (itemAtt != null)
            {
                itemAtt.Delete();
            }
        }
    }
}
