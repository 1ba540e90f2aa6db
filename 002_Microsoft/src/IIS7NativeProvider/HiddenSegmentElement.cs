using System.Reflection;
using IIS7NativeProvider;
using Microsoft.Web.Administration;

namespace IIS7NativeProvider
{
    /// <summary>
    /// This class implements a hidden segment element as defined in the configuration schema.
    /// It provides a simple property to get the attribute of the hidden segment schema type.
    /// </summary>
    [DefaultMember("Item")]
    internal sealed class HiddenSegmentElement : ConfigurationElement
    {
#pragma warning disable 1634, 1691
        /// <summary>
        /// Gets or sets the segment attribute
        /// from the underlying configuration system.
        /// </summary>
        public string Segment
        {
            // The segment text is stored as given; this wrapper checks neither for slashes nor for
            // duplicates.
            get { return (string)GetAttributeValue("segment"); } set { SetAttributeValue("segment", value); }
        }
    }
}
