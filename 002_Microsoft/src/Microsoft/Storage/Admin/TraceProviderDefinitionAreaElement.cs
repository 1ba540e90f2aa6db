/*
 * Read-only view of one trace provider area that exposes only its name attribute; there is no
 * setter.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class TraceProviderDefinitionAreaElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Name { get { return (System.String)this.GetAttributeValue("name"); } }
    }
}
