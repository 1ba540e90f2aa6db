/*
 * Exposes an IIS configuration section as typed properties, where each getter and setter passes a
 * fixed attribute name to the base ConfigurationSection accessors and casts the returned object.
 */
namespace IIS7NativeProvider
{
    using Microsoft.Web.Administration;

    sealed class ApplicationInitializationSection : ConfigurationSection
    {
		public string RemapManagedRequestsTo
		{
			get { return (string)this.GetAttributeValue("remapManagedRequestsTo"); }
			set { this.SetAttributeValue("remapManagedRequestsTo", value); }
		}

		public bool SkipManagedModules
		{
			get { return (bool)this.GetAttributeValue("skipManagedModules"); }
			set { this.SetAttributeValue("skipManagedModules", value); }
		}

        public bool DoAppInitAfterRestart
		{
			get { return (bool)this.GetAttributeValue("doAppInitAfterRestart"); }
			set { this.SetAttributeValue("doAppInitAfterRestart", value); }
		}

		private ApplicationInitializationCollection m_pages = null;

		public ApplicationInitializationCollection Pages
		{
			get
			{
				if (null == this.m_pages)
				{
					// The collection is fetched on first access and kept in m_pages, so every
					// later read returns this same collection object.
					this.m_pages = (ApplicationInitializationCollection)this.GetCollection(typeof(ApplicationInitializationCollection));
				}
				return this.m_pages;
			}
		}
	}
}
