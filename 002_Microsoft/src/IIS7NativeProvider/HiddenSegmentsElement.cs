using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a hidden segments element as defined in the configuration schema.
    /// It provides access to the collection of hidden segments.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class HiddenSegmentsElement : ConfigurationElement
    {
        /// <summary>
        /// Cached segments collection, null until first read.
        /// </summary>
        HiddenSegmentsCollection m_segments = null;

#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets the hidden segments collection
        /// from the underlying configuration system.
        /// </summary>
        public HiddenSegmentsCollection Segments
        {
            get
            {
                if (m_segments == null)
                {
                    // The unnamed overload is used because the entries form this element's own
                    // default collection, not a named child.
                    m_segments = (HiddenSegmentsCollection)base.GetCollection(typeof(HiddenSegmentsCollection));
                }
                return m_segments;
            }
        }
    }
}
