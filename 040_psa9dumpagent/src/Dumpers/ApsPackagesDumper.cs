/*
 * Builds the APS package part of the dump: one pass reads every package row from the database, and
 * another adds the packages installed applications need to the server's application vault. Both
 * paths take archive locations, package ids and settings from one XML document, produced by the
 * "aps --get-packages-global-settings" utility and matched by registryUid. That document is
 * fetched lazily on first use and cached in a field until dumpApplicationVault finishes. Archives
 * are handed to the content builder as appvault_data files. Each package is isolated by its own
 * try/catch, so one bad package is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using psadumpagent;
using psadumpschema;

namespace psa9dumpagent.Dumpers
{
	sealed class ApsPackagesDumper : Dumper
	{
		/// <summary>
		/// Server object whose applicationVault is replaced by
		/// addDomainsRequiredSappPackagesToServer.
		/// </summary>
		Server m_server = null;

		/// <summary>
		/// Cache for the parsed settings XML; null means the utility has to be run again on the
		/// next read.
		/// </summary>
		XPathNavigator m_packagesGlobalSettings = null;
		Admin m_admin = null;

		XPathNavigator packagesGlobalSettings
		{
			get
			{
				if (m_packagesGlobalSettings == null)
				{
					// Passing the option with a null value sends it as a bare flag; the whole XML
					// output is kept as one string and parsed below.
					string packagesInfoInXmlFormat = DumpEnv.execApiCli("aps", new Dictionary<string, string> { { "--get-packages-global-settings", null } }).OutputString;
					DumpEnv.addDebug("Utility result: " + packagesInfoInXmlFormat);
					using (TextReader reader = new StringReader(packagesInfoInXmlFormat))
					{
						XPathDocument doc = new XPathDocument(reader);
						m_packagesGlobalSettings = doc.CreateNavigator();
					}
				}

				return m_packagesGlobalSettings;
			}
		}

		public ApsPackagesDumper(Psa9DumpAgent dumpAgent, Server server, Admin admin)
			: base(dumpAgent)
		{
			m_admin = admin;
			m_server = server;
		}

		public ApplicationVault dumpApplicationVault()
		{
			DumpEnv.addDebug("Dump APS packages");

			ApplicationVault av = new ApplicationVault();
			try
			{
				// Every column is selected because dumpApsPackage reads name, version, release,
				// isUploaded, isVisible and registryUid from the same row.
				using (var rs = Db.query("SELECT * FROM `smb_apsPackages`"))
				{
					var packages = new List<SAppPackage>();
					while (rs.next())
					{
						// The name is read before the package is dumped so the warning can still
						// name a package whose dump threw.
						string sappName = rs["name"];
						try
						{
							SAppPackage apsPackage = dumpApsPackage(rs);
							packages.Add(apsPackage);
						}
						catch (Exception ex)
						{
							DumpEnv.addWarning(string.Format("Unable to dump APS package '{0}'", sappName), ex.Message);
						}
					}

					// With no package dumped successfully the pool is left unset rather than set
					// to an empty list.
					if (packages.Count > 0)
					{
						av.sappPackagesPool = new SAppPackagesPool
						                      	{
						                      		sappPackage = packages
						                      	};
					}
				}
			}
			catch (Exception ex)
			{
				DumpEnv.addWarning("Unable to dump APS packages", ex.Message);
			}
			finally
			{
				// Drops the cached settings so the next run of the utility reflects the current
				// state and not this dump's snapshot.
				m_packagesGlobalSettings = null;
			}
			return av;
		}

		/// <summary>
		/// Add application packages needed by dumped domains to server's pool of packages even if they aren't uploaded on server.
		/// This is needed to avoid download of packages from remote catalog when restoring the application.
		/// </summary>
		public void addDomainsRequiredSappPackagesToServer(IList<Domain> dumpedDomains)
		{
			// Packages are keyed by installed-application cache id, which is looked up as a
			// registryUid in the settings XML. The server vault is rebuilt to hold only packages
			// whose archives were added.
			try
			{
				System.Collections.Generic.Dictionary<string, SAppPackage> neededPackages = getNeedPackages(dumpedDomains);
				if (neededPackages.Count > 0)
				{
					DumpEnv.addDebug(neededPackages.Count.ToString() + " package will be added in server pool");
					// This replaces any vault already on the server object rather than merging
					// into it.
					m_server.applicationVault = new ApplicationVault();
					m_server.applicationVault.sappPackagesPool = new SAppPackagesPool();
					var usedPackages = new System.Collections.Generic.List<SAppPackage>();
					foreach (string packageId in neededPackages.Keys)
					{
						var package = neededPackages[packageId];
						try
						{
							dumpApsPackageArchive(packageId, package);
							usedPackages.Add(package);
						}
						catch (Exception ex)
						{
							// Only a debug entry is written for each failure, so these packages
							// produce no warning in the dump report.
							DumpEnv.addDebug(
								string.Format("Unable to backup APS packages {0}-{1}-{2} used some domains. It will be automaticaly downloaded at restore phase. All application content will be migrated properly.",
								package.sappName, package.sappVersion, package.sappRelease), ex.ToString());
						}
					}
					// Set even when every archive failed, in which case the pool holds an empty
					// list.
					m_server.applicationVault.sappPackagesPool.sappPackage = usedPackages;
				}
			}
			catch (Exception ex)
			{
				// Ignore internal exception
				m_server.applicationVault = null;
				// Any failure outside the per-package loop clears the vault entirely, so no partly
				// filled vault is left on the server.
				DumpEnv.addDebug(
					"Unable to backup APS packages used by domains. They will be automaticaly downloaded at restore phase. All application content will be migrated properly.", ex.ToString());
			}
		}

		/// <summary>
		/// Covers the domain's own hosting and each site's hosting; sites without hosting are
		/// skipped by the overload below.
		/// </summary>
		private Dictionary<string, SAppPackage> getNeedPackages(IList<Domain> dumpedDomains)
		{
			Dictionary<string, SAppPackage> ret = new Dictionary<string, SAppPackage>();
			foreach (Domain domain in dumpedDomains)
			{
				DumpEnv.addDebug("Getting packages are needed by domain " + domain.name);
				getNeedPackages(ret, domain.phosting);
				if (domain.phosting != null && domain.phosting.sites != null && domain.phosting.sites.site != null)
				{
					foreach (Site subdomain in domain.phosting.sites.site)
					{
						getNeedPackages(ret, subdomain.phosting);
					}
				}
			}

			return ret;
		}

		private void getNeedPackages(Dictionary<string, SAppPackage> neededPackages, Phosting phosting)
		{
			if (phosting == null)
			{
				return;
			}
			getNeedPackages(neededPackages, phosting.sappInstalled);
		}

		/// <summary>
		/// The dictionary is keyed by cache id, so the first application seen for a cache id
		/// decides the name, version and release; later ones with the same id are ignored.
		/// </summary>
		private void getNeedPackages(Dictionary<string, SAppPackage> neededPackages, List<SappInstalled> applications)
		{
			if (applications == null)
			{
				return;
			}

			foreach (SappInstalled installedApp in applications)
			{
				DumpEnv.addDebug(string.Format("Check package cache id {0}", installedApp.cacheId));
				// Applications with a null or empty cache id are skipped because no archive could
				// be located for them.
				if (!string.IsNullOrEmpty(installedApp.cacheId) && !neededPackages.ContainsKey(installedApp.cacheId))
				{
					SAppPackage package = new SAppPackage();
					package.sappName = installedApp.sappSpec.sappName;
					package.sappVersion = installedApp.sappSpec.sappVersion;
					package.sappRelease = installedApp.sappSpec.sappRelease;
					neededPackages.Add(installedApp.cacheId, package);
				}
			}
		}

		private SAppPackage dumpApsPackage(PSASQLRecordSet rs)
		{
			SAppPackage sappPackage = new SAppPackage();
			sappPackage.sappName = rs["name"];
			sappPackage.sappVersion = rs["version"];
			sappPackage.sappRelease = rs["release"];

			// Any value other than "0" counts as set; the flags become empty marker elements, not
			// booleans.
			if (rs["isUploaded"] != "0")
			{
				sappPackage.sappUploaded = new psadumpschema.Types.EmptyTypeEntity();
			}

			if (rs["isVisible"] != "0")
			{
				sappPackage.sappVisible = new psadumpschema.Types.EmptyTypeEntity();
			}

			// Archives are skipped in configuration-only, database-only and mail-only modes, so
			// the package metadata is still dumped in those modes.
			if (!DumpEnv.ConfigurationOnly && !DumpEnv.OnlyDatabase && !DumpEnv.OnlyMail)
			{
				try
				{
					// An archive failure is logged and warned about, but the package itself is
					// still returned and added to the pool.
					dumpApsPackageArchive(rs["registryUid"], sappPackage);
				}
				catch(Exception ex)
				{
					DumpEnv.addDebug(
						string.Format("Unable to backup a {0} APS package archive. The package will be automatically downloaded from APS catalog during restore.", sappPackage.sappName), ex.ToString());
					DumpEnv.addWarning(string.Format("Unable to backup a {0} APS package archive. The package will be automatically downloaded from APS catalog during restore.", sappPackage.sappName), ex.Message);
				}
			}

			// The registryUid from the row is matched against package nodes in the settings XML;
			// with no match, sappPackageId stays unset.
			var packageId = packagesGlobalSettings.SelectSingleNode(string.Format("//package[registryUid='{0}']/sapp-package-id", rs["registryUid"]));
			if (packageId != null)
			{
				sappPackage.sappPackageId = packageId.ToString();
			}

			dumpPackageGloabalSettings(rs, sappPackage);

			return sappPackage;
		}

		/// <summary>
		/// Throws when the settings XML has no archive node for the id, so both callers must catch
		/// to keep going.
		/// </summary>
		private void dumpApsPackageArchive(string cacheId, SAppPackage package)
		{
			XPathNavigator archiveNode = packagesGlobalSettings.SelectSingleNode(
				string.Format("//package[registryUid='{0}']/package-archive", cacheId)
				);
			if (archiveNode != null)
			{
				// For example, name "My App", version "1.2.3" and release "4" give
				// "My_App_1_2_3_4"; the next line then replaces any character not allowed in a
				// file name with an underscore.
				string tmp = string.Format("{0}_{1}_{2}", package.sappName.Replace(' ', '_'), package.sappVersion.Replace('.', '_'), package.sappRelease);
				tmp = System.IO.Path.GetInvalidFileNameChars().Aggregate(tmp, (s, c) => s.Replace(c, '_'));
				// The node's value is the archive path on disk, which the content builder adds as
				// appvault_data under the admin.
				m_contentBuilder.AddFileToContent(package, psadumpschema.Types.CidType.appvault_data, archiveNode.Value, m_admin, tmp);
			}
			else
			{
				throw new InformationalException("Information about APS package archive location is not available");
			}
		}

		private void dumpPackageGloabalSettings(PSASQLRecordSet rs, SAppPackage package)
		{
			// Settings are attached only when at least one setting node exists for this
			// registryUid, so a package without settings has no settings element.
			XPathNodeIterator it = packagesGlobalSettings.Select(string.Format("//package[registryUid='{0}']/settings/setting", rs["registryUid"]));
			if (it.Count > 0)
			{
				package.settings = new SAppPackageSettings();
				package.settings.setting = new System.Collections.Generic.List<SAppPackageSetting>(it.Count);
				foreach (XPathNavigator node in it)
				{
					SAppPackageSetting setting = new SAppPackageSetting();
					setting.name = node.SelectSingleNode("name").Value;
					setting.value = new System.Collections.Generic.List<string>();
					// A setting may carry several value nodes; they are kept in document order.
					foreach (XPathNavigator valueNode in node.Select("value"))
					{
						setting.value.Add(valueNode.Value);
					}

					package.settings.setting.Add(setting);
				}
			}
		}
	}
}
