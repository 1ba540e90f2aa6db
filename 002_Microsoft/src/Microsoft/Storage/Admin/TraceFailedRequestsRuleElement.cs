/*
 * One failed-request tracing rule: a path attribute, a failure definitions child element and a
 * collection of trace areas. Both nested parts are fetched lazily and cached in fields.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class TraceFailedRequestsRuleElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Path { get { return (System.String)this.GetAttributeValue("path"); } set {this.SetAttributeValue("path", value);}}
        /// <summary>
        /// Null until FailureDefinitions is first read.
        /// </summary>
        private TraceFailedRequestsRuleFailureDefinitionsElement m_failureDefinitions;
        public TraceFailedRequestsRuleFailureDefinitionsElement FailureDefinitions
        {
            get
            {
                if (m_failureDefinitions == null)
                {
                    System.String name = "failureDefinitions";
                    // A null lookup result is not cached, so the fetch repeats on the next read.
                    m_failureDefinitions = (TraceFailedRequestsRuleFailureDefinitionsElement)this.GetChildElement(name, typeof(TraceFailedRequestsRuleFailureDefinitionsElement));
                }
                return m_failureDefinitions;
            }
        }
        /// <summary>
        /// Cache for the trace areas collection.
        /// </summary>
        private TraceFailedRequestsRuleTraceAreasCollection m_areas;
        public TraceFailedRequestsRuleTraceAreasCollection Areas
        {
            get
            {
                if (m_areas == null)
                {
                    // The collection is stored under the name traceAreas rather than areas, so the
                    // property name differs from the configuration name.
                    System.String name = "traceAreas";
                    m_areas = (TraceFailedRequestsRuleTraceAreasCollection)this.GetCollection(name, typeof(TraceFailedRequestsRuleTraceAreasCollection));
                }
                return m_areas;
            }
        }
    }
}
