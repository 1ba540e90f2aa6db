using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;
           

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a handler element as defined in the configuration schema.
    /// It provides simple properties to get the attributes of the handler schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class HandlerElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the name attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Name
        {
            get { return (string)this["name"]; } set { this["name"] = value; }
        }

        /// <summary>
        /// Gets or sets the path attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Path
        {
            get { return (string)this["path"]; } set { this["path"] = value; }
        }

        /// <summary>
        /// Gets or sets the verb attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Verb
        {
            get { return (string)this["verb"]; } set { this["verb"] = value; }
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
        /// Gets or sets the modules attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Modules
        {
            get { return (string)this["modules"]; } set { this["modules"] = value; }
        }

        /// <summary>
        /// Gets or sets the scriptProcessor attribute
        /// from the underlying configuration system.
        /// </summary>
        public string ScriptProcessor
        {
            get { return (string)this["scriptProcessor"]; }
            set { this["scriptProcessor"] = value; }
        }

        /// <summary>
        /// Gets or sets the resourceType attribute
        /// from the underlying configuration system.
        /// </summary>
        public HandlerResourceType ResourceType
        {
            get { return (HandlerResourceType)GetAttributeValue("resourceType"); } set { SetAttributeValue("resourceType", value); }
        }

        /// <summary>
        /// Gets or sets the requireAccess attribute
        /// from the underlying configuration system.
        /// </summary>
        public HandlerRequireAccess RequireAccess
        {
            get { return (HandlerRequireAccess)GetAttributeValue("requireAccess"); }
            set { SetAttributeValue("requireAccess", value); }
        }

        /// <summary>
        /// Gets or sets the allowPathInfo attribute
        /// from the underlying configuration system.
        /// </summary>
        public bool AllowPathInfo
        {
            [return: MarshalAs(UnmanagedType.U1)] get { return (bool)this["allowPathInfo"]; } [param: MarshalAs(UnmanagedType.U1)] set { this["allowPathInfo"] = value; }
        }

        /// <summary>
        /// Gets or sets the preCondition attribute
        /// from the underlying configuration system.
        /// </summary>
        public string PreCondition
        {
            get { return (string)this["preCondition"]; }
            set { this["preCondition"] = value; }
        }

        /// <summary>
        /// Gets or sets the responseBufferLimit attribute
        /// from the underlying configuration system.
        /// </summary>
        public Int64 ResponseBufferLimit
        {
            // responseBufferLimit unboxes to Int64 through the indexer; a stored value of another
            // numeric type makes the cast throw.
            get { return (Int64)this["responseBufferLimit"]; }
            set { this["responseBufferLimit"] = value; }
        }

        /// <summary>
        /// Check if handlers are equivalent
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool isEqualTo(HandlerElement handler)
        {
            // handler must not be null; its path, type and modules are read before any comparison.
            string handlerPath = handler.Path;
            // Path, type and modules compare with ==, so they are case-sensitive and null matches
            // only null.
            if (Path == handlerPath)
            {
                string handlerType = handler.Type;
                if (Type == handlerType)
                {
                    string handlerModule = handler.Modules;
                    if (Modules == handlerModule)
                    {
                        // The script processor only decides equality when there is no managed
                        // type. Because the types already matched, both sides lack one here. The
                        // comparison ignores case.
                        if (String.IsNullOrEmpty(handler.Type))
                        {
                            string handlerScriptProcessor = handler.ScriptProcessor;
                            if (String.Compare(ScriptProcessor, handlerScriptProcessor, true) != 0)
                            {
                                return false;
                            }
                        }

                        string handlerPrecondition = handler.PreCondition;
                        // Preconditions only need to agree on whether they contain
                        // "runtimeVersionv4.0", checked case-sensitively. For example,
                        // "integratedMode,runtimeVersionv4.0" matches
                        // "runtimeVersionv4.0,bitness64" but not "integratedMode". Both strings
                        // must be non-null.
                        if (PreCondition.Contains("runtimeVersionv4.0") == handlerPrecondition.Contains("runtimeVersionv4.0"))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Check if handlers are equivalent
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool isEqualToHandlerListItem(List<HandlerElement> handlerList)
        {
            // Stops at the first equivalent entry; an empty list yields false.
            foreach (HandlerElement hList in handlerList)
            {
                if (hList.isEqualTo(this))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
