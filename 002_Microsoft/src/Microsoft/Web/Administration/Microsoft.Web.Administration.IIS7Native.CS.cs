#pragma warning disable 1591

namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for elements of the Traces Failed Request collection.
    /// </summary>
    internal sealed class TraceFailedRequestsRulesCollection  : ConfigurationElementCollectionBase<TraceFailedRequestsRuleElement> {

        /// <summary>
        /// Returns an element contained in this collection.
        /// </summary>
        public TraceFailedRequestsRuleElement this[string path] { 
            // Does a linear scan, so a lookup costs time in proportion to the number of rules. The
            // first match wins, so if two rules share a path only the earlier one can be reached
            // here.
            get { 
                
                // Search entire collection looking for elements with the equal path. 
                foreach (TraceFailedRequestsRuleElement item in this) {
                    // The third argument makes the match case-insensitive under the current
                    // culture: "/Logs" finds a rule stored as "/logs". String.Compare treats two
                    // nulls as equal, so a null key returns the first rule whose path is null.
                    if (String.Compare(item.Path, path, true) == 0) {
                        return item; 
                    }	
                } 
                // Returns null, not an exception, when nothing matches, so callers must check the
                // result before using it.
                return null;
            } 
        }

        /// <summary>
        /// Add a TraceFailedRequestsRuleElement to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public TraceFailedRequestsRuleElement Add(string path) {

            // CreateElement only builds a detached element. The element does not join the
            // collection until the Add call below.
            TraceFailedRequestsRuleElement newElement = CreateElement(); 
            // The key is set before Add, so the element already carries its path when it is
            // inserted.
            newElement.Path = path; 
            // Returns the element that was inserted, so callers can go on setting its other
            // properties.
            return Add(newElement);
        }

        /// <summary>
        /// elementName is ignored. Every child of this collection is built as the same element
        /// type.
        /// </summary>
        protected sealed override TraceFailedRequestsRuleElement CreateNewElement(string elementName) { 
            TraceFailedRequestsRuleElement temp = new TraceFailedRequestsRuleElement(); 
            return temp; 
        } 
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for elements of the headerLimits collection.
    /// </summary>
    internal sealed class HeaderLimitsCollection  : ConfigurationElementCollectionBase<HeaderLimitElement> {

        /// <summary>
        /// Returns an element contained in this collection.
        /// </summary>
        public HeaderLimitElement this[string header] { 
            // Same first-match linear scan as the other keyed collections. Header names match
            // without regard to case.
            get { 
                
                // Search entire collection looking for elements with the equal header. 
                foreach (HeaderLimitElement item in this) {
                    // A case-insensitive, culture-sensitive comparison, so "Content-Length" and
                    // "content-length" select the same limit.
                    if (String.Compare(item.Header, header, true) == 0) {
                        return item; 
                    }	
                } 
                // Returns null when no limit exists for the header, so callers must test for it.
                return null;
            } 
        }

        /// <summary>
        /// Add a HeaderLimitElement to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public HeaderLimitElement Add(string header, long sizeLimit) {

            // The element is built detached. Header and size are filled in before it is inserted.
            HeaderLimitElement newElement = CreateElement(); 
            newElement.Header = header; 
            // The sizeLimit is stored as passed. No range check happens here.
            newElement.SizeLimit= sizeLimit; 
            return Add(newElement);
        }

        /// <summary>
        /// elementName is not used, because the collection holds only one element type.
        /// </summary>
        protected sealed override HeaderLimitElement CreateNewElement(string elementName) { 
            HeaderLimitElement temp = new HeaderLimitElement(); 
            return temp; 
        } 
    }

}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for elements of the hiddenSegments collection.
    /// </summary>
    internal sealed class HiddenSegmentsCollection  : ConfigurationElementCollectionBase<HiddenSegmentElement> {

        /// <summary>
        /// Returns a HiddenSegmentElement that resides in this HiddenSegmentCollection.
        /// </summary>
        public HiddenSegmentElement this[string segment] { 
            // Linear scan. It returns the first segment that matches without regard to case, or
            // null.
            get { 
                
                // Search entire collection looking for elements with the specific segment. 
                foreach (HiddenSegmentElement item in this) {
                    // The comparison ignores case under the current culture, so "Bin" matches a
                    // stored "bin".
                    if (String.Compare(item.Segment, segment, true) == 0) {
                        return item; 
                    }	
                } 
                // Returns null when the segment is absent, so callers must check before use.
                return null;
            } 
        }

        /// <summary>
        /// Add an element to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public HiddenSegmentElement Add(string segment) {

            // The segment is set on the detached element before Add, so it joins the collection
            // already keyed.
            HiddenSegmentElement newElement = CreateElement(); 
            newElement.Segment = segment; 
            return Add(newElement);
        }

        /// <summary>
        /// elementName is ignored. Only one element type is produced.
        /// </summary>
        protected sealed override HiddenSegmentElement CreateNewElement(string elementName) { 
            HiddenSegmentElement temp = new HiddenSegmentElement(); 
            return temp; 
        } 
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for elements of the winAuthProvider collection.
    /// </summary>
    internal sealed class WindowsAuthenticationProvidersCollection  : ConfigurationElementCollectionBase<WindowsAuthenticationProviderElement> {

        /// <summary>
        /// Returns a WindowsAuthenticationProviderElement that resides in this WindowsAuthenticationProviderCollection.
        /// </summary>
        public WindowsAuthenticationProviderElement this[string provider] { 
            // The key matched here is the element's Value property, not a separately named
            // provider field.
            get { 
                
                // Search entire collection looking for elements with the equal provider. 
                foreach (WindowsAuthenticationProviderElement item in this) {
                    // Case-insensitive match against Value, so "ntlm" finds "NTLM". The first
                    // match is returned.
                    if (String.Compare(item.Value, provider, true) == 0) {
                        return item; 
                    }	
                } 
                // Returns null when the provider is not in the list.
                return null;
            } 
        }

        /// <summary>
        /// Add an element to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public WindowsAuthenticationProviderElement Add(string provider) {

            // The provider name goes into Value, which is the same property the indexer above
            // searches.
            WindowsAuthenticationProviderElement newElement = CreateElement(); 
            newElement.Value = provider; 
            return Add(newElement);
        }

        /// <summary>
        /// elementName is ignored. Only one element type is produced.
        /// </summary>
        protected sealed override WindowsAuthenticationProviderElement CreateNewElement(string elementName) { 
            WindowsAuthenticationProviderElement temp = new WindowsAuthenticationProviderElement(); 
            return temp; 
        } 
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for elements of the users collection.
    /// </summary>
    internal sealed class ProtectedUrlUserCollection  : ConfigurationElementCollectionBase<ProtectedUrlUserElement> {

        /// <summary>
        /// Returns a ProtectedUrlUserElement that resides in this ProtectedUrlUserCollection.
        /// </summary>
        public ProtectedUrlUserElement this[string userName] { 
            // First-match linear scan over user names. Case is ignored.
            get { 
                
                // Search entire collection looking for elements with the equal user name. 
                foreach (ProtectedUrlUserElement item in this) {
                    // The comparison is case-insensitive and culture-sensitive, so "Admin" and
                    // "admin" count as the same user here.
                    if (String.Compare(item.UserName, userName, true) == 0) {
                        return item; 
                    }	
                } 
                // Returns null for an unknown user.
                return null;
            } 
        }

        /// <summary>
        /// Add an element to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public ProtectedUrlUserElement Add(string userName) {

            // The user name is set before insertion, so the inserted element is already keyed.
            ProtectedUrlUserElement newElement = CreateElement(); 
            newElement.UserName = userName; 
            return Add(newElement);
        }

        /// <summary>
        /// elementName is ignored. Only one element type is produced.
        /// </summary>
        protected sealed override ProtectedUrlUserElement CreateNewElement(string elementName) { 
            ProtectedUrlUserElement temp = new ProtectedUrlUserElement(); 
            return temp; 
        } 
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for elements of the protected urls collection.
    /// </summary>
    internal sealed class ProtectedUrlCollection  : ConfigurationElementCollectionBase<ProtectedUrlElement> {

        /// <summary>
        /// Returns a ProtectedUrl element that resides in this ProtectedUrlCollection.
        /// </summary>
        public ProtectedUrlElement this[string path] { 
            // First-match linear scan over paths. Case is ignored.
            get { 
                
                // Search entire collection looking for elements with the equal path. 
                foreach (ProtectedUrlElement item in this) {
                    // A case-insensitive path comparison: "/Admin" matches "/admin".
                    if (String.Compare(item.Path, path, true) == 0) {
                        return item; 
                    }	
                } 
                // Returns null when no protected URL has this path.
                return null;
            } 
        }

        /// <summary>
        /// Add an element to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public ProtectedUrlElement Add(string path) {

            // The path is assigned on the detached element. The element joins the collection only
            // through Add.
            ProtectedUrlElement newElement = CreateElement(); 
            newElement.Path = path; 
            return Add(newElement);
        }

        /// <summary>
        /// elementName is ignored. Only one element type is produced.
        /// </summary>
        protected sealed override ProtectedUrlElement CreateNewElement(string elementName) { 
            ProtectedUrlElement temp = new ProtectedUrlElement(); 
            return temp; 
        } 
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for elements of the applications collection.
    /// </summary>
    internal sealed class ApplicationInitializationCollection  : ConfigurationElementCollectionBase<ApplicationInitializationElement> {

        /// <summary>
        /// Returns a ApplicationInitializationElement that resides in this ApplicationInitializationCollection.
        /// </summary>
        public ApplicationInitializationElement this[string initializationPage] { 
            // First-match linear scan keyed by initialization page. Case is ignored.
            get { 
                
                // Search entire collection looking for elements with the equal initialization page. 
                foreach (ApplicationInitializationElement item in this) {
                    // The page is compared without regard to case under the current culture.
                    if (String.Compare(item.InitializationPage, initializationPage, true) == 0) {
                        return item; 
                    }	
                } 
                // Returns null when no entry uses this page.
                return null;
            } 
        }

        /// <summary>
        /// Add an element to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public ApplicationInitializationElement Add(string initializationPage) {

            // The page is set before Add, so the element is inserted already keyed.
            ApplicationInitializationElement newElement = CreateElement(); 
            newElement.InitializationPage = initializationPage; 
            return Add(newElement);
        }

        /// <summary>
        /// elementName is ignored. Only one element type is produced.
        /// </summary>
        protected sealed override ApplicationInitializationElement CreateNewElement(string elementName) { 
            ApplicationInitializationElement temp = new ApplicationInitializationElement(); 
            return temp; 
        } 
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for elements of the dynamicTypes collection.
    /// </summary>
    internal sealed class HttpCompressionDynamicTypesCollection  : ConfigurationElementCollectionBase<HttpCompressionDynamicTypeElement> {

        /// <summary>
        /// Returns an element matching the specified mimeType.
        /// </summary>
        public HttpCompressionDynamicTypeElement this[string mimeType] { 
            // First-match linear scan keyed by MIME type. Case is ignored.
            get { 
                
                // Search entire collection looking for elements with the equal mime type. 
                foreach (HttpCompressionDynamicTypeElement item in this) {
                    // A case-insensitive match, so "Text/HTML" finds "text/html".
                    if (string.Compare(item.MimeType, mimeType, true) == 0) {
                        return item; 
                    }	
                } 
                // Returns null when the MIME type has no entry.
                return null;
            } 
        }

        /// <summary>
        /// Add an element to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public HttpCompressionDynamicTypeElement Add(string mimeType, bool enabled) {

            // Both the key and the enabled flag are set before insertion.
            HttpCompressionDynamicTypeElement newElement = CreateElement(); 
            newElement.MimeType= mimeType; 
            newElement.Enabled = enabled; 
            return Add(newElement);
        }

        /// <summary>
        /// elementName is ignored. Only one element type is produced.
        /// </summary>
        protected sealed override HttpCompressionDynamicTypeElement CreateNewElement(string elementName) { 
            HttpCompressionDynamicTypeElement temp = new HttpCompressionDynamicTypeElement(); 
            return temp; 
        } 
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for the rules collection.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class UrlAuthorizationRuleCollection  : ConfigurationElementCollectionBase<UrlAuthorizationRuleElement> {

        /// <summary>
        /// Add an element to the collection with specific values. Once the element has been added, other properties can be changed.
        /// </summary>
        public UrlAuthorizationRuleElement Add(UrlAuthorizationRuleAccessType accessType, string users, string roles, string verbs) {
            // This collection has no keyed indexer, because rules are identified by their whole
            // combination of values. All four values are set before Add.
            UrlAuthorizationRuleElement newElement = CreateElement(); 
            newElement.AccessType = accessType; 
            newElement.Users = users; 
            newElement.Roles = roles; 
            newElement.Verbs = verbs; 
            // Rules are kept in collection order. The element returned is the one inserted.
            return Add(newElement);
        }

        /// <summary>
        /// elementName is ignored. Only one element type is produced.
        /// </summary>
        protected sealed override UrlAuthorizationRuleElement CreateNewElement(string elementName) { 
            UrlAuthorizationRuleElement temp = new UrlAuthorizationRuleElement(); 
            return temp; 
        } 
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for the httpRedirect section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal class HttpRedirectSection  : ConfigurationSection {

        /// <summary>
        /// Expose the value for the enabled element of the httpRedirect section.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool enabled {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["enabled"];
            }
            set {
                this["enabled"] = value;
            }
        }
        /// <summary>
        /// Expose the value for the destination element of the httpRedirect section.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="string")]
        public string destination {
            get {
                // A plain cast, so a missing value comes back as null rather than throwing.
                return (string)this["destination"];
            }
            set {
                this["destination"] = value;
            }
        }
        /// <summary>
        /// Expose the value for the exactDestination element of the httpRedirect section.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool exactDestination {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["exactDestination"];
            }
            set {
                this["exactDestination"] = value;
            }
        }
        /// <summary>
        /// Expose the value for the httpResponseStatus element of the httpRedirect section.
        /// </summary>	
        public HttpRedirectResponseStatusAttribute httpResponseStatus {
            get {
                // The stored value is cast to the enum. The setter writes it back as given.
                return (HttpRedirectResponseStatusAttribute) this["httpResponseStatus"];
            }
            set {
                this["httpResponseStatus"] = value;
            }
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for the ISAPI filters section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class IsapiFilterSection  : ConfigurationSection {

        // Internal field to always contain an instance of the collection.
        private IsapiFilterCollection _filters; 

        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="string")]
        public IsapiFilterCollection IsapiFilters { 
            // Fetches the section's default collection once and caches it, so later calls return
            // the same object.
            get { 
                if (_filters == null) {
                    // GetCollection without a name returns the section's own default collection.
                    _filters = (IsapiFilterCollection) GetCollection(typeof(IsapiFilterCollection)); 
                }
                return _filters; 
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for the defaultDocument section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal class DefaultDocumentSection  : ConfigurationSection {

        // Internal field to always contain an instance of the collection.
        private DefaultDocumentCollection _files; 

        /// <summary>
        /// Return the value for the <see cref="DefaultDocumentSection.enabled"/> element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool enabled {
            get {
                return (bool)this["enabled"];
            }
            set {
                this["enabled"] = value;
            }
        }
        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="string")]
        public DefaultDocumentCollection files { 
            // Cached after the first call, so changes made through one reference are visible to
            // every caller.
            get { 
                if (_files == null) {
                    // Uses the named "files" child collection, not the section's default
                    // collection.
                    _files = (DefaultDocumentCollection) GetCollection("files", typeof(DefaultDocumentCollection)); 
                }
                return _files; 
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for <see cref="AnonymousAuthenticationSection"/>.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal class AnonymousAuthenticationSection  : ConfigurationSection {

        /// <summary>
        /// Returns the value for the <see cref="AnonymousAuthenticationSection.enabled"/> element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool enabled {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["enabled"];
            }
            set {
                this["enabled"] = value;
            }
        }
        /// <summary>
        /// Returns the value of the <see cref="AnonymousAuthenticationSection.userName"/> element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="string")]
        public string userName {
            get {
                // The cast to string lets a null value pass through.
                return (string)this["userName"];
            }
            set {
                this["userName"] = value;
            }
        }
        /// <summary>
        /// Returns the value of the <see cref="AnonymousAuthenticationSection.password"/> element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="string")]
        public string password {
            get {
                // Reads and writes the value through the section indexer. No transformation is
                // done here.
                return (string)this["password"];
            }
            set {
                this["password"] = value;
            }
        }
    }

}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for <see cref="WindowsAuthenticationSection"/>.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal class WindowsAuthenticationSection  : ConfigurationSection {

        // Internal field to always contain an instance of the collection.
        private WindowsAuthenticationProvidersCollection m_providers;

        /// <summary>
        /// Returns the value for the <see cref="WindowsAuthenticationSection.enabled"/> element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool enabled {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["enabled"];
            }
            set {
                this["enabled"] = value;
            }
        }
        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        public WindowsAuthenticationProvidersCollection providers {
            get { 
                // Fetched once from the named "providers" child and then reused.
                if (m_providers == null) {
                    m_providers = (WindowsAuthenticationProvidersCollection) GetCollection("providers", typeof(WindowsAuthenticationProvidersCollection)); 
                }
                return m_providers; 
            }
        }
    }

}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for <see cref="BasicAuthenticationSection"/>.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal class BasicAuthenticationSection  : ConfigurationSection {

        /// <summary>
        /// Returns the value for the <see cref="BasicAuthenticationSection.enabled"/> element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool enabled {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["enabled"];
            }
            set {
                this["enabled"] = value;
            }
        }
        /// <summary>
        /// Returns the value for the <see cref="BasicAuthenticationSection.defaultLogonDomain"/> element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="string")]
        public string defaultLogonDomain {
            get {
                // The cast to string lets a null value pass through.
                return (string)this["defaultLogonDomain"];
            }
            set {
                this["defaultLogonDomain"] = value;
            }
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for <see cref="StaticContentSection"/>.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal class StaticContentSection  : ConfigurationSection {

        /// <summary>
        /// Both child objects are cached after their first fetch.
        /// </summary>
        private MimeMapCollection _mimeMaps;
        private ClientCacheElement _clientCache;

        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        public MimeMapCollection mimeMaps { 
            get {
                // The default collection is fetched on first access and the same instance is
                // returned afterwards.
                if (_mimeMaps == null) {
                    _mimeMaps = (MimeMapCollection) GetCollection(typeof(MimeMapCollection));
                }
                return _mimeMaps; 
            } 
        }
        /// <summary>
        /// Returns the clientCache child element.
        /// </summary>	
        public ClientCacheElement clientCache { 
            get{ 
                if (_clientCache == null) {
                    // The "clientCache" child is fetched once and cached for later calls.
                    _clientCache= (ClientCacheElement) GetChildElement("clientCache", typeof(ClientCacheElement));
                }
                return _clientCache; 
            }
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for <see cref="HttpErrorSection"/>.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal class HttpErrorSection  : ConfigurationSection {

        /// <summary>
        /// Returns the value for the <see cref="HttpErrorSection.AllowAbsolutePathsWhenDelegated"/> attribute.
        /// </summary>	
        public bool AllowAbsolutePathsWhenDelegated {
            get {
                // Goes through GetAttributeValue rather than the indexer. The unboxing cast throws
                // if the value is not a bool.
                return (bool)GetAttributeValue("allowAbsolutePathsWhenDelegated");
            }
            set {
                // SetAttributeValue writes the value explicitly at this configuration level.
                SetAttributeValue("allowAbsolutePathsWhenDelegated", value);
            }
        }
        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId="HttpErrorCollection")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="Http")]
        public HttpErrorCollection errors { 
            get { 
                // Not cached: every access calls GetCollection again, so two reads may return
                // distinct wrapper objects.
                return (HttpErrorCollection) GetCollection(typeof(HttpErrorCollection)); 
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for FastCgi section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class FastCgiSection  : ConfigurationSection {

        // Internal field to always contain an instance of the collection.
        private FastCgiCollection _applications;

        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        public FastCgiCollection Applications { 
            get { 
                // The default collection is fetched on first access and then reused.
                if (_applications == null) {
                    _applications = (FastCgiCollection) GetCollection(typeof(FastCgiCollection)); 
                }
                return _applications; 
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for handler section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class HandlerSection  : ConfigurationSection {

        // Internal field to always contain an instance of the collection.
        private HandlerCollection _handlers;

        /// <summary>
        /// Returns the value for the accessPolicy element.
        /// </summary>
        public AccessPolicyAttribute accessPolicy { 
            get { 
                // The enum holds combined flag bits. Use the flag helpers below to test or change
                // single bits.
                return (AccessPolicyAttribute)this["accessPolicy"]; 
            } 
            set { 
                this["accessPolicy"] = value; 
            } 
        }

        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        public HandlerCollection Handlers { 
            get { 
                // The default collection is fetched once and cached.
                if (_handlers == null) {
                    _handlers = (HandlerCollection) GetCollection(typeof(HandlerCollection)); 
                }
                return _handlers; 
            } 
        }

        /// <summary>
        /// Return the value for the lockElements metadata. This code was hand written
        /// for ease of general use in this particular case.
        /// </summary>
        public string LockElements { 
            get {
                // Reads the lockElements metadata from this section, not an attribute.
                string lockElements = (string) GetMetadata("lockElements");        
                // Null and empty are both normalized to String.Empty, so callers never receive
                // null.
                return (String.IsNullOrEmpty(lockElements)) ? String.Empty : lockElements;
            } 
            set { 
                // The value is written as given. Null is not normalized on the way in.
                SetMetadata("lockElements", value); 
            } 
        }

        /// <summary>
        /// Gets a specific AccessPolicyAttribute value
        /// </summary>
        /// <param name="flag">AccessPolicyAttribute to query</param>
        public bool getAccessPolicyFlag(AccessPolicyAttribute flag)
        {
            // True when any bit of flag is set in accessPolicy. With a multi-bit flag a partial
            // match also returns true, and a zero flag always returns false.
            return System.Convert.ToBoolean(this.accessPolicy & flag);
        }
        /// <summary>
        /// Sets a specific AccessPolicyAttribute value
        /// </summary>
        /// <param name="flag">AccessPolicyAttribute to set</param>
        /// <param name="allow">bool value</param>
        public void setAccessPolicyFlag(AccessPolicyAttribute flag, bool allow)
        {
            // Reads the current value, changes one bit and writes the whole value back. Other bits
            // are kept, and the attribute is written even if the bit was already in the requested
            // state.
            if (allow)
                this.accessPolicy |= flag;
            else
                this.accessPolicy &= ~flag;
        }

    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for access section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class SecurityAccessSection  : ConfigurationSection {

        /// <summary>
        /// Returns the value for the sslFlags element.
        /// </summary>
        public SslFlagsAttribute sslFlags { 
            get { 
                // The enum holds combined flag bits. Use the flag helpers below to test or change
                // single bits.
                return (SslFlagsAttribute)this["sslFlags"]; 
            } 
            set { 
                this["sslFlags"] = value; 
            } 
        }

        /// <summary>
        /// Gets a specific SslFlagsAttribute value
        /// </summary>
        /// <param name="flag">SslFlagsAttribute to query</param>
        public bool getSslFlag(SslFlagsAttribute flag)
        {
            // True when any bit of flag is set in sslFlags. A zero flag always returns false.
            return System.Convert.ToBoolean(this.sslFlags & flag);
        }
        /// <summary>
        /// Sets a specific SslFlagsAttribute value
        /// </summary>
        /// <param name="flag">SslFlagsAttribute to set</param>
        /// <param name="allow">bool value</param>
        public void setSslFlag(SslFlagsAttribute flag, bool allow)
        {
            // Reads, changes one bit and writes the whole value back, so other SSL bits are kept.
            // The write happens even when nothing changed.
            if (allow)
                this.sslFlags |= flag;
            else
                this.sslFlags &= ~flag;
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for asp section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class AspSection  : ConfigurationSection {

        /// <summary>
        /// The limits child is cached after its first fetch.
        /// </summary>
        private AspLimitsElement _limits;

        /// <summary>
        /// Return the value for the <see cref="AspSection.AppAllowClientDebug"/> attribute.
        /// </summary>	
        public bool AppAllowClientDebug {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["appAllowClientDebug"];
            }
            set {
                this["appAllowClientDebug"] = value;
            }
        }
        /// <summary>
        /// Return the value for the <see cref="AspSection.AppAllowDebugging"/> attribute.
        /// </summary>	
        public bool AppAllowDebugging {
            get {
                return (bool)this["appAllowDebugging"];
            }
            set {
                this["appAllowDebugging"] = value;
            }
        }
        /// <summary>
        /// Return the value for the <see cref="AspSection.EnableParentPaths"/> attribute.
        /// </summary>	
        public bool EnableParentPaths {
            get {
                return (bool)this["enableParentPaths"];
            }
            set {
                this["enableParentPaths"] = value;
            }
        }
        /// <summary>
        /// Return the value for the <see cref="AspSection.ExecuteInMta"/> attribute.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool ExecuteInMta {
            get {
                // Looks up the "comPlus" child on every call rather than caching it.
                ConfigurationElement childElement = GetChildElement("comPlus"); return (bool)childElement["executeInMta"];
            }
            set {
                // Writes to the "comPlus" child, not to the section itself.
                GetChildElement("comPlus")["executeInMta"] = value;
            }
        }
        /// <summary>
        /// Return the value for the <see cref="AspSection.CodePage"/> attributes.
        /// </summary>	
        public long CodePage {
            get {
                // An unboxing cast to long, so the stored value must be a long or the cast throws.
                return (long)this["codePage"];
            }
            set {
                this["codePage"] = value;
            }
        }
        /// <summary>
        /// Returns the limits child element.
        /// </summary>	
        public AspLimitsElement Limits { 
            get {
                if (_limits == null) {
                    // Fetched once from the "limits" child and then reused.
                    _limits = (AspLimitsElement) GetChildElement("limits", typeof(AspLimitsElement));
                }
                return _limits;
            }
        }
        /// <summary>
        /// Remove this attribute entirely from the XML in config.
        /// </summary>	
        public void removeAppAllowClientDebug() { 
            // Deleting the attribute, rather than setting false, removes it from this level so the
            // inherited value applies again. If GetAttribute returns null, nothing is done.
            ConfigurationAttribute attribute = GetAttribute("appAllowClientDebug"); if (attribute != null) attribute.Delete(); 
        }
        /// <summary>
        /// Remove this attribute entirely from the XML in config.
        /// </summary>	
        public void removeAppAllowDebugging() { 
            // Same as the method above, for appAllowDebugging: the attribute is removed, not
            // reset.
            ConfigurationAttribute attribute = GetAttribute("appAllowDebugging"); if (attribute != null) attribute.Delete(); 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for httpLogging section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class HttpLoggingSection  : ConfigurationSection {

        /// <summary>
        /// Return the value for the dontLog element.
        /// </summary>	
        public bool DontLog {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["dontLog"];
            }
            set {
                this["dontLog"] = value;
            }
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for directoryBrowse section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class DirectoryBrowseSection  : ConfigurationSection {

        /// <summary>
        /// Return the value for the enabled element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool Enabled {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["enabled"];
            }
            set {
                this["enabled"] = value;
            }
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for ISAPI_CGI Restriction section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class IsapiCgiRestrictionSection  : ConfigurationSection {

        // Internal field to always contain an instance of the collection.
        private IsapiCgiRestrictionCollection _restrictions;

        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        public IsapiCgiRestrictionCollection Restrictions { 
            get { 
                // The default collection is fetched once and cached.
                if (_restrictions == null) {
                    _restrictions = (IsapiCgiRestrictionCollection) GetCollection(typeof(IsapiCgiRestrictionCollection)); 
                }
                return _restrictions; 
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for httpProtocol section. Customheaders collection only.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class HttpProtocolSection  : ConfigurationSection {

        // Internal field to always contain an instance of the collection.
        private CustomHeaderCollection _customHeaders;

        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        public CustomHeaderCollection CustomHeaders { 
            get { 
                if (_customHeaders == null) {
                    // Uses the named "customHeaders" child. This is the only part of the section
                    // exposed here.
                    _customHeaders = (CustomHeaderCollection) GetCollection("customHeaders", typeof(CustomHeaderCollection));
                }
                return _customHeaders; 
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for webdav authoring section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class WebDavAuthoringSection  : ConfigurationSection {

        /// <summary>
        /// Return the value for the enabled element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool Enabled {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["enabled"];
            }
            set {
                this["enabled"] = value;
            }
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for webdav authoring rules section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class WebDavAuthoringRulesSection  : ConfigurationSection {

        /// <summary>
        /// Returns the value for the defaultAccess element.
        /// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="Dav")]
        public WebDavAccessAttribute DefaultAccess { 
            get { 
                // The stored value is cast to the enum. The setter writes it back as given.
                return (WebDavAccessAttribute)this["defaultAccess"]; 
            } 
            set { 
                this["defaultAccess"] = value; 
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for request filtering section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class RequestFilteringSection  : ConfigurationSection {

        /// <summary>
        /// Both child objects are cached after their first fetch.
        /// </summary>
        private RequestLimitsElement m_requestLimits;
        private HiddenSegmentsElement m_hiddenSegments;
        /// <summary>
        /// Returns the value for the requestLimits element.
        /// </summary>	
        public RequestLimitsElement RequestLimits { 
            get {
                if (m_requestLimits == null) {
                    // Fetched once from "requestLimits" and reused on later calls.
                    m_requestLimits = (RequestLimitsElement)GetChildElement("requestLimits", typeof(RequestLimitsElement));
                }
                return m_requestLimits; 
            } 
        }
        /// <summary>
        /// Returns the value for the hiddenSegments element.
        /// </summary>	
        public HiddenSegmentsElement HiddenSegments { 
            get {
                if (m_hiddenSegments == null) {
                    // Fetched once from "hiddenSegments" and reused on later calls.
                    m_hiddenSegments = (HiddenSegmentsElement)GetChildElement("hiddenSegments", typeof(HiddenSegmentsElement));
                }
                return m_hiddenSegments;
            }
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for ipSecurity section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class IpSecuritySection  : ConfigurationSection {

        /// <summary>
        /// The restrictions collection is cached after its first fetch.
        /// </summary>
        private IpSecurityRestrictionCollection m_restrictions;

        /// <summary>
        /// Return the value for the enableReverseDns element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool EnableReverseDns {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["enableReverseDns"];
            }
            set {
                this["enableReverseDns"] = value;
            }
        }
        /// <summary>
        /// Return the value for the allowUnlisted element.
        /// </summary>	
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId="bool")]
        public bool AllowUnlisted {
            get {
                // The unboxing cast throws if the stored value is not a bool.
                return (bool)this["allowUnlisted"];
            }
            set {
                this["allowUnlisted"] = value;
            }
        }
        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        public IpSecurityRestrictionCollection Restrictions { 
            get { 
                if (m_restrictions == null) {
                    // The default collection is fetched once and reused.
                    m_restrictions = (IpSecurityRestrictionCollection) GetCollection(typeof(IpSecurityRestrictionCollection)); 
                }
                return m_restrictions;
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for dynamicIpSecurity section.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class DynamicIpSecuritySection  : ConfigurationSection {

        /// <summary>
        /// Both child objects are cached after their first fetch.
        /// </summary>
        private DenyByConcurrentRequestsElement m_denyByConcurrentRequests;
        private DenyByRequestRateElement m_denyByRequestRate;

        /// <summary>
        /// Returns the value for the denyByConcurrentRequests element.
        /// </summary>	
        public DenyByConcurrentRequestsElement DenyByConcurrentRequests { 
            get {
                if (m_denyByConcurrentRequests == null) {
                    // Fetched once from "denyByConcurrentRequests" and reused on later calls.
                    m_denyByConcurrentRequests = (DenyByConcurrentRequestsElement)GetChildElement("denyByConcurrentRequests", typeof(DenyByConcurrentRequestsElement));
                }
                return m_denyByConcurrentRequests; 
            } 
        }
        /// <summary>
        /// Returns the value for the denyByRequestRate element.
        /// </summary>	
        public DenyByRequestRateElement DenyByRequestRate { 
            get {
                if (m_denyByRequestRate == null) {
                    // Fetched once from "denyByRequestRate" and reused on later calls.
                    m_denyByRequestRate = (DenyByRequestRateElement)GetChildElement("denyByRequestRate", typeof(DenyByRequestRateElement));
                }
                return m_denyByRequestRate;
            } 
        }
    }
}
namespace Microsoft.Web.Administration {

    using System;

    /// <summary>
    /// Custom class for checking the modules.
    /// </summary>
    [System.Reflection.DefaultMember("Item")]
    internal sealed class ModulesSection  : ConfigurationSection {

        // Internal field to always contain an instance of the collection.
        private ModuleCollection _modules;

        /// <summary>
        /// Returns the collection object for the element.
        /// </summary>	
        public ModuleCollection Modules { 
            get { 
                if (_modules == null) {
                    // The default collection is fetched once and cached for later calls.
                    _modules = (ModuleCollection) GetCollection(typeof(ModuleCollection)); 
                }
                return _modules; 
            } 
        }
    }
}
#pragma warning restore 1591
