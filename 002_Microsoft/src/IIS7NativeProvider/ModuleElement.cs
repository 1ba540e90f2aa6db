using System;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;
           

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a module element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the module schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class ModuleElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            // name, type and preCondition are read through the indexer and returned exactly as
            // stored.
            get { return (string)this["name"]; } set { this["name"] = value; }
        }

        /// <summary>
        /// Gets or sets the type attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Type
        {
            get { return (string)this["type"]; } set { this["type"] = value; }
        }

        /// <summary>
        /// Gets or sets the preCondition attribute
        /// from the underlying configuration system.
        /// </summary>
        public string PreCondition
        {
            // preCondition is passed through as raw text; this wrapper does not parse the
            // conditions it holds.
            get { return (string)this["preCondition"]; }
            set { this["preCondition"] = value; }
        }
    }
}
