/*
 * Describes one caching profile as typed properties for file extension, kernel cache policy and
 * duration, each backed by the attribute of the same name.
 */
using System;
using Microsoft.Web.Administration;
using System.Reflection;

namespace Microsoft.Storage.Admin
{
    [DefaultMember("Item")]
    internal sealed class CachingProfileElement :Microsoft.Web.Administration.ConfigurationElement
    {
        public System.String Extension { get { return (System.String)this.GetAttributeValue("extension"); } set {this.SetAttributeValue("extension", value);}}
        public CachePolicyType KernelCachePolicy { get { return (CachePolicyType)this.GetAttributeValue("kernelCachePolicy"); } set {this.SetAttributeValue("kernelCachePolicy", value);}}
        /// <summary>
        /// This is an unboxing cast, so the stored attribute must be a boxed TimeSpan or the read
        /// throws InvalidCastException.
        /// </summary>
        public TimeSpan Duration { get { return (TimeSpan)this.GetAttributeValue("duration"); } set {this.SetAttributeValue("duration", value);}}
    }
}
