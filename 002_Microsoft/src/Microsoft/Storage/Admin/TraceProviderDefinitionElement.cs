/*
 * Read-only view of a trace provider definition: its name, plus an areas collection that is
 * fetched on first read and cached.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class TraceProviderDefinitionElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Name { get { return (System.String)this.GetAttributeValue("name"); } }
        /// <summary>
        /// Null until Areas is first read; after that, the same collection wrapper is returned.
        /// </summary>
        private TraceProviderDefinitionAreasCollection m_areas;
        public TraceProviderDefinitionAreasCollection Areas
        {
            get
            {
                if (m_areas == null)
                {
                    System.String name = "areas";
                    m_areas = (TraceProviderDefinitionAreasCollection)this.GetCollection(name, typeof(TraceProviderDefinitionAreasCollection));
                }
                return m_areas;
            }
        }
    }
}
