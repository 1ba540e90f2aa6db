/*
 * Reads the ASP.NET configuration for either a whole installed framework (--machine) or one IIS
 * site (--domain-name), applies the command given as the first argument, and writes the result
 * back, prints it as XML, or only validates it. run picks the framework version and bitness, then
 * merges settings into one ASPNETConfiguration in a fixed order: the machine config, then the web
 * config, then for a site each directory's local config. The same XmlDocument is loaded at each
 * step, and the last file loaded is the one saved at the end. Load failures are printed as an XML
 * error element with exit code 0; uncaught exceptions reach Main and give exit code 1.
 */
using System;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Permissions;
using System.Configuration.Install;
using System.Xml.XPath;
using System.Resources;
using psacommon;
using welratix.idna;


namespace ASPNETConfigure
{
	/// <summary>
	/// The order must match ParameterTypeNames, because a value's integer is used as an index into
	/// that array.
	/// </summary>
	enum ParameterTypes { Bool, Int, String, FileName, Path, Enum, Set, Map };
	/// <summary>
	/// Numbering starts at 1, so LocalConfigBroken is 2, TopConfigBroken is 3 and WebConfigBroken
	/// is 4; reportError writes these numbers as resultCode.
	/// </summary>
	enum ASPNETConfigurationError { MachineConfigBroken=1, LocalConfigBroken, TopConfigBroken, WebConfigBroken };

	//-------------------------------------------------------------------------------------------
	// ASPNETCfgApp class
	class ASPNETCfgApp
	{
		/// <summary>
		/// Indexed by (int)ParameterTypes; for example, FileName is 3, which gives "fileName".
		/// </summary>
		static string[] ParameterTypeNames = new string[] { "bool", "int", "string", "fileName", "path", "enum", "set", "map" };

		/// <summary>
		/// Set in run from --version, from the highest installed version, or from the site's
		/// settings. It picks the config file paths and decides whether connection strings are
		/// listed.
		/// </summary>
		System.Version m_frameworkVersion;
		bool m_framework64;
		/// <summary>
		/// True for --machine and false for a site. It controls the trust-level output, which
		/// options are allowed, and whether the final save runs under impersonation.
		/// </summary>
		bool m_globalConfig;

		/// <summary>
		/// Printed only when run gets no arguments, and the process then exits with 0.
		/// </summary>
		void usage()
		{
			Log.Write(LogType.Console, @"Usage: aspnetcfg.exe <command> [<command params>] {--domain-name=<domain name> --user=<name>|--machine --version=<framework version> [--x64]} [--check-only]
Commands:
--set-connection-string --name=<conn string name> --value=<conn string value>
--del-connection-string --name=<conn string name>
--reset-connection-string --name=<conn string name>
--custom-error-mode={On|Off|Remote Only}
--add-custom-error --status=<status code> --redirect=<redirect URI>
--del-custom-error --status=<status code>
--debug-mode={true|false}
--request-encoding=<encodind type>
--response-encoding=<encoding type>
--file-encoding=<encoding type>
--culture=<culture type>
--ui-culture=<culture type>
--default-language=<language>
--temp-directory=<path>
--auth-mode=<mode>
--session-timeout=<timeout>
--set-version=<framework version> // this command can't be used with --machine key 
--trust-level=<trust level>
--trust-level-allow-override=<true|false>
--get-params
--reset-default");
		}
		//-----------------------------------------------------------

		XmlElement addParam(XmlDocument doc, XmlElement root, string name, ParameterTypes type, string val)
		{
			// Builds a param element with name, type and value, appends it under root and returns
			// it, so callers can add enumValue or mapValue children.
			XmlElement param = doc.CreateElement("param");
			param.SetAttribute("name", name);
			param.SetAttribute("type", ParameterTypeNames[(int)type]);
			param.SetAttribute("value", val);
			root.AppendChild(param);
			return param;
		}

		/// <summary>
		/// Same as the overload above but with no value attribute; used when no current value is
		/// known, such as a missing framework version.
		/// </summary>
		XmlElement addParam(XmlDocument doc, XmlElement root, string name, ParameterTypes type)
		{
			XmlElement param = doc.CreateElement("param");
			param.SetAttribute("name", name);
			param.SetAttribute("type", ParameterTypeNames[(int)type]);
			root.AppendChild(param);
			return param;
		}

		/// <summary>
		/// name_col and value_col label the two columns of the map; its entries are added with
		/// addMapValue.
		/// </summary>
		XmlElement addMapParam(XmlDocument doc, XmlElement root, string name, string col1_name, string col2_name)
		{
			XmlElement param = doc.CreateElement("param");
			param.SetAttribute("name", name);
			param.SetAttribute("type", ParameterTypeNames[(int)ParameterTypes.Map]);
			param.SetAttribute("name_col", col1_name);
			param.SetAttribute("value_col", col2_name);
			root.AppendChild(param);
			return param;
		}

		void addEnumValue(XmlDocument doc, XmlElement root, string val)
		{
			XmlElement element = doc.CreateElement("enumValue");
			element.SetAttribute("value", val);
			root.AppendChild(element);
		}

		/// <summary>
		/// Used where the shown label and the stored value differ, such as a culture's English name
		/// and its code.
		/// </summary>
		void addEnumValue(XmlDocument doc, XmlElement root, string name, string val)
		{
			XmlElement element = doc.CreateElement("enumValue");
			element.SetAttribute("name", name);
			element.SetAttribute("value", val);
			root.AppendChild(element);
		}

		/// <summary>
		/// The element is returned so callers can add attributes such as can_delete.
		/// </summary>
		XmlElement addMapValue(XmlDocument doc, XmlElement root, string name, string val)
		{
			XmlElement element = doc.CreateElement("mapValue");
			element.SetAttribute("name", name);
			element.SetAttribute("value", val);
			root.AppendChild(element);
			return element;
		}
		void addSetValue(XmlDocument doc, XmlElement root, string val)
		{
			XmlElement element = doc.CreateElement("setValue");
			element.SetAttribute("value", val);
			root.AppendChild(element);
		}

		XmlElement addGroup(XmlDocument doc, XmlElement root, string name)
		{
			XmlElement element = doc.CreateElement("group");
			element.SetAttribute("name", name);
			root.AppendChild(element);
			return element;
		}

		/// <summary>
		/// "Invariant" is listed first with an empty value, then one entry per specific culture;
		/// for example, English (United States) is stored as en-US. It is called once for culture
		/// and once for ui_culture, so each param gets its own full list.
		/// </summary>
		void buildCultureList(XmlDocument doc, XmlElement root)
		{
			addEnumValue(doc, root, "Invariant", "");
			foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
				addEnumValue(doc, root, ci.EnglishName, ci.Name);
		}

		/// <summary>
		/// The selected value is frameworkVer when known; the options are the installed framework
		/// versions.
		/// </summary>
		void makeFrameworkVersion(XmlDocument doc, XmlElement root, System.Version frameworkVer)
        {
			XmlElement param;
			XmlElement group = addGroup(doc, root, "framework_version");

			if (frameworkVer != null)
                param = addParam(doc, group, "version", ParameterTypes.Enum, frameworkVer.ToString());
			else
                param = addParam(doc, group, "version", ParameterTypes.Enum);

            foreach(System.Version ver in ASPNETConfiguration.FrameworkInstalledVersions)
				addEnumValue(doc, param, ver.ToString());

        }

		/// <summary>
		/// Each group holds params whose value is the merged, effective setting in aspCfg. Fixed
		/// option lists come from enumValue children, and map params hold one mapValue per entry.
		/// </summary>
		void makeParamsList(XmlDocument doc, XmlElement root, ASPNETConfiguration aspCfg)
		{
			XmlElement param;
			XmlElement group;


			//1.1 doesn't have conection string known mapping
			if(m_frameworkVersion.Major >= 2)
			{
				group = addGroup(doc, root, "conn_strings");
				param = addMapParam(doc, group, "conn_strings", "conn_string_name", "conn_string_value");
				for (int i = 0; i < aspCfg.ConnectionStrings.Count; i++)
					addMapValue(doc, param, aspCfg.ConnectionStrings.GetKey(i), aspCfg.ConnectionStrings.Get(i));
			}

			group = addGroup(doc, root, "custom_errors");
			param = addParam(doc, group, "custom_err_mode", ParameterTypes.Enum, aspCfg.CustomErrorsMode);
			addEnumValue(doc, param, "On");
			addEnumValue(doc, param, "Off");
			addEnumValue(doc, param, "RemoteOnly");
			param = addMapParam(doc, group, "custom_errors", "custom_error_status", "custom_error_redirect");
			// Inherited entries come first and are marked can_delete=false; the site's or
			// machine's own entries follow without the flag.
			for (int i = 0; i < aspCfg.CustomErrorsInherited.Count; i++) 
			{
				XmlElement e = addMapValue(doc, param, aspCfg.CustomErrorsInherited.GetKey(i), aspCfg.CustomErrorsInherited.Get(i));
				e.SetAttribute("can_delete", "false");
			}
			for (int i = 0; i < aspCfg.CustomErrors.Count; i++)
				addMapValue(doc, param, aspCfg.CustomErrors.GetKey(i), aspCfg.CustomErrors.Get(i));

			group = addGroup(doc, root, "page_and_runtime");
			param = addParam(doc, group, "def_language", ParameterTypes.Enum, aspCfg.DefaultLanguage);
			addEnumValue(doc, param, "c#");
			addEnumValue(doc, param, "vb");
			addEnumValue(doc, param, "js");
			addEnumValue(doc, param, "vj#");
			addEnumValue(doc, param, "c++");
			addEnumValue(doc, param, "c++7");
			// ToLower turns "True" into "true", the same spelling --debug-mode compares against.
			param = addParam(doc, group, "debug_mode", ParameterTypes.Bool, aspCfg.DebugMode.ToString().ToLower());
			param = addParam(doc, group, "temp_directory", ParameterTypes.String, aspCfg.TempDirectory);

			group = addGroup(doc, root, "globalization");
			param = addParam(doc, group, "req_enc", ParameterTypes.String, aspCfg.RequestEncoding);
			param = addParam(doc, group, "res_enc", ParameterTypes.String, aspCfg.ResponseEncoding);
			param = addParam(doc, group, "file_enc", ParameterTypes.String, aspCfg.FileEncoding);
			param = addParam(doc, group, "culture", ParameterTypes.Enum, aspCfg.Culture);
			buildCultureList(doc, param);
			param = addParam(doc, group, "ui_culture", ParameterTypes.Enum, aspCfg.UICulture);
			buildCultureList(doc, param);

			group = addGroup(doc, root, "cas_settings");
			param = addParam(doc, group, "trust_level", ParameterTypes.Enum, aspCfg.TrustLevel);
			// For a site, server_value also carries the inherited trust level, next to the site's
			// own value.
			if (!m_globalConfig)
				param.SetAttribute("server_value", aspCfg.TrustLevelInherited);
			foreach (string str in aspCfg.TrustLevels)
				addEnumValue(doc, param, str);
			// Emitted only in machine mode, matching run's refusal of --trust-level-allow-override
			// together with --domain-name.
			if(m_globalConfig)
				param = addParam(doc, group, "trust_level_allow_override", ParameterTypes.Bool, aspCfg.LocationAllowOverride.ToString().ToLower());


			group = addGroup(doc, root, "other");
			param = addParam(doc, group, "auth_mode", ParameterTypes.Enum, aspCfg.AuthenticationMode);
			addEnumValue(doc, param, "Windows");
			addEnumValue(doc, param, "Forms");
			addEnumValue(doc, param, "Passport");
			addEnumValue(doc, param, "None");
			param = addParam(doc, group, "sess_timeout", ParameterTypes.Int, aspCfg.SessionTimeout.ToString());
		}

		/// <summary>
		/// Creates an empty document whose root is ASPNETparameters; callers then add groups to
		/// root and write the document to standard output.
		/// </summary>
		void createParamsList(out XmlDocument doc, out XmlElement root)
		{
			doc = new XmlDocument();
			root = doc.CreateElement("ASPNETparameters");
			doc.AppendChild(root);
		}

		/// <summary>
		/// Produces an error element with resultCode and info children, for example resultCode 4
		/// for WebConfigBroken, and writes it to both the console and the log. Callers return 0
		/// afterwards, so the failure shows only in this output.
		/// </summary>
		void reportError(ASPNETConfigurationError errCode, string info)
		{
            StringWriter errDocText = new StringWriter();
            XmlTextWriter errDoc = new XmlTextWriter(errDocText);
            errDoc.WriteStartElement("error");
            errDoc.WriteElementString("resultCode", ((int)errCode).ToString());
            errDoc.WriteElementString("info", info);
            errDoc.WriteEndElement();

            Log.Write(LogType.Console, errDocText.ToString());
            Log.Write(LogType.Log, errDocText.ToString());
		}

		//-------------------------------------------------------------------------------------------
		public int run(string[] args)
		{
			// The logged command line replaces each --value= argument with --value=***, so a
			// connection string value such as "--value=abc" is logged as "--value=***".
			string cmdLine = "";
			foreach (string param in args)
				cmdLine += (param.StartsWith("--value=") ? "--value=***" : param) + " ";
			Log.Write(LogType.File, cmdLine);

			if (args.Length == 0)
			{
				usage();
				return 0;
			}

			// The object is disposed when run leaves this block, including early returns and
			// exceptions.
			using (new ExclusiveTask("Zalnotor ASP.NET Configure"))
			{

				ASPNETIISConfiguration iisCfg = null;

				CmdArgsParser prms = new CmdArgsParser(args);

				// Starts true and each check ANDs into it, so a single failed check makes the
				// printed result "false"; commands with no checks print "true".
				bool checkOnly = true;

				if (prms.Contains("--machine"))
				{
					if (prms.Contains("--version"))
                        m_frameworkVersion = ASPNETConfiguration.convertAspNetVer(ASPNETConfiguration.convertAspNetVer(new System.Version(prms["--version"]), true), false);
					else
					{
						// With no --version, the highest installed version is used; for example,
						// {2.0, 4.0} gives 4.0. With none installed, an exception is thrown.
						System.Version[] frameworkInstalledVersions = ASPNETConfiguration.FrameworkInstalledVersions;
						if (frameworkInstalledVersions.Length == 0)
							throw new Exception(".NET Framework is not installed");

						m_frameworkVersion = frameworkInstalledVersions[0];

						foreach (System.Version v in frameworkInstalledVersions)
							if (v > m_frameworkVersion)
                                m_frameworkVersion = v;
					}

					m_framework64 = prms.Contains("--x64");
					m_globalConfig = true;
				}
				else if (prms.Contains("--domain-name"))
				{
					// --web-path is optional; without it, null is passed as the physical root.
					string domainName = Idn.ToUnicode(prms["--domain-name"]);
					string phisicalRoot = null;
					if (prms.Contains("--web-path"))
						phisicalRoot = prms["--web-path"];

					iisCfg = new ASPNETIISConfiguration(domainName, phisicalRoot);
					try
					{
						m_frameworkVersion = iisCfg.FrameworkVersion;
						m_framework64 = iisCfg.Framework64;
					}
					catch
					{
						// If the site's framework version cannot be read, only --set-version can
						// still go ahead. It writes the version (with --check-only it prints the
						// check) and exits before any configuration file is loaded. Any other
						// command rethrows the error.
						if (prms[0] == "--set-version")
						{
							if (prms.Contains("--check-only"))
								Log.Write(LogType.Console, iisCfg.checkVersion(ASPNETConfiguration.convertAspNetVer(new System.Version(prms["--set-version"]), false)) ? "true" : "false");
							else
							{
							iisCfg.FrameworkVersion = ASPNETConfiguration.convertAspNetVer(new System.Version(prms["--set-version"]), false);
							iisCfg.Framework64 = prms.Contains("--x64");
							}
							return 0;
						}
						throw;
					}

					m_globalConfig = false;

				}
				else
					throw new Exception("aspnetcfg: --domain-name or --machine must be specified");




				// Each load applies on top of the earlier ones, so the order below (machine
				// defaults, machine config, web defaults, web config, then each directory) decides
				// which value wins.
				ASPNETConfiguration aspCfg = new ASPNETConfiguration();


				// The ".default" copy is loaded before the live file, so the live file's values
				// take effect over the defaults.
				string machineConfigFile = ASPNETConfiguration.getMachineConfigFilePath(m_frameworkVersion, m_framework64);
				try
				{
					aspCfg.loadDefault(machineConfigFile + ".default");
					aspCfg.loadDefault(machineConfigFile);
				}
				catch (Exception e)
				{
					reportError(ASPNETConfigurationError.MachineConfigBroken, e.Message);
					return 0;
				}

				// doc ends up holding the last file loaded: the web config in machine mode, or the
				// deepest directory's local config for a site. That is what gets saved.
				XmlDocument doc = new XmlDocument();
                string webConfigFile = ASPNETConfiguration.getWebConfigFilePath(m_frameworkVersion, m_framework64);
				try
				{
					aspCfg.loadDefault(webConfigFile + ".default");
					doc.Load(webConfigFile);
					aspCfg.load(doc);
				}
				catch (Exception e)
				{
					reportError(ASPNETConfigurationError.WebConfigBroken, e.Message);
					return 0;
				}

				if (!m_globalConfig)
				{
					// Directory files are read while impersonating the user named by --user.
					using (new psaobsolete.ImpersonateToUser(prms["--user"]))
					{
						string dirs = "";
						// dirCount counts down, so it equals 1 only while the last directory is
						// loaded. For example, with three directories, a failure at the second
						// leaves 2 and is reported as TopConfigBroken. dirs collects the web paths
						// read so far.
						int dirCount = iisCfg.DirectoriesStack.Count;
						try
						{
							foreach (ASPNETIISConfiguration.DirEntry dir in iisCfg.DirectoriesStack)
							{
								dirs += dir.WebDir;
								if (dirCount > 1)
									dirs += "/";
								webConfigFile = ASPNETConfiguration.getLocalConfigFilePath(dir.PhysicalDir);
								// When a directory has no local file, the configuration element's
								// children are removed so the previous directory's settings are
								// not loaded again. webConfigFile still points at the missing
								// path, so a save creates it.
								if (File.Exists(webConfigFile))
									doc.Load(webConfigFile);
								else
								{
									XmlNode nd = doc["configuration"];
									if (nd != null)
										nd.RemoveAll();
								}
								aspCfg.load(doc);
								dirCount--;
							}
						}
						catch
						{
							// A broken last local config is deleted, rather than reported, when
							// the command is --reset-default.
							if (prms[0] == "--reset-default" && dirCount == 1)
							{
								File.Delete(webConfigFile);
							}
							else
								reportError(dirCount == 1 ? ASPNETConfigurationError.LocalConfigBroken : ASPNETConfigurationError.TopConfigBroken, dirs);
							return 0;
						}
					}
				}

				// The first argument selects the command; every other argument is only read by
				// name.
				switch (prms[0])
				{
					case "--reset-default":
						aspCfg.reset();
						break;
					case "--set-connection-string":
						// The indexer adds the name if it is absent, or overwrites its value.
						aspCfg.ConnectionStrings[prms["--name"]] = prms["--value"];
						break;
					case "--del-connection-string":
						aspCfg.ConnectionStrings.Remove(prms["--name"]);
						break;
					case "--reset-connection-string":
						string k = prms["--name"];
						// Puts back the inherited value for the name.
						aspCfg.ConnectionStrings[k] = aspCfg.ConnectionStringsInherited[k];
						break;
					case "--add-custom-error":
						aspCfg.CustomErrors[prms["--status"]] = prms["--redirect"];
						break;
					case "--del-custom-error":
						aspCfg.CustomErrors.Remove(prms["--status"]);
						break;
					// Under --check-only, checkVersion's answer is ANDed into checkOnly and any
					// exception counts as false; otherwise the site's version is written.
					case "--set-version":
						if (m_globalConfig)
							throw new Exception("--set-version can't be used with --machine option");
						if (prms.Contains("--check-only"))
						{
							try
							{
                                checkOnly &= iisCfg.checkVersion(ASPNETConfiguration.convertAspNetVer(new System.Version(prms["--set-version"]), false));
                                
							}
							catch (Exception)
							{
								checkOnly = false;
							}
						}
						else
							iisCfg.FrameworkVersion = ASPNETConfiguration.convertAspNetVer(new System.Version(prms["--set-version"]), false);
						break;
					// Prints only the version group and returns before anything is saved.
					case "--get-version":
						{
							XmlDocument doc2;
							XmlElement root2;
							createParamsList(out doc2, out root2);
							makeFrameworkVersion(doc2, root2, m_frameworkVersion);
							using (Stream s = System.Console.OpenStandardOutput())
								doc2.Save(s);
							return 0;
						}

					// Prints the version group and every parameter, then returns without saving.
					case "--get-params":
						{
							XmlDocument doc2;
							XmlElement root2;
							createParamsList(out doc2, out root2);
							makeFrameworkVersion(doc2, root2, m_frameworkVersion);
							makeParamsList(doc2, root2, aspCfg);
							using (Stream s = System.Console.OpenStandardOutput())
								doc2.Save(s);
							return 0;
						}
					// Every argument is treated as a setting, so several can be set in one call,
					// for example --culture=en-US --debug-mode=true --machine. Selector flags are
					// skipped, and an unknown argument throws before anything is saved.
					default:
						{
							for (int i = 0; i < prms.Count; i++)
							{
								switch (prms[i])
								{
									case "--check-only":
									case "--machine":
									case "--version":
									case "--domain-name":
									case "--web-path":
									case "--user":
									case "--x64":
										break;
									case "--custom-error-mode":
										aspCfg.CustomErrorsMode = prms["--custom-error-mode"];
										break;
									case "--debug-mode":
										// Only the exact text "true" turns debug mode on; any
										// other value turns it off.
										aspCfg.DebugMode = prms["--debug-mode"] == "true";
										break;
									case "--request-encoding":
										// Under --check-only the encoding is only validated;
										// otherwise it is stored without validation. The same
										// pattern applies to the response and file encodings.
										if (prms.Contains("--check-only"))
											checkOnly &= ASPNETConfiguration.checkEncoding(prms["--request-encoding"]);
										else
											aspCfg.RequestEncoding = prms["--request-encoding"];
										break;
									case "--response-encoding":
										if (prms.Contains("--check-only"))
											checkOnly &= ASPNETConfiguration.checkEncoding(prms["--response-encoding"]);
										else
											aspCfg.ResponseEncoding = prms["--response-encoding"];
										break;
									case "--file-encoding":
										if (prms.Contains("--check-only"))
											checkOnly &= ASPNETConfiguration.checkEncoding(prms["--file-encoding"]);
										else
											aspCfg.FileEncoding = prms["--file-encoding"];
										break;
									case "--culture":
										aspCfg.Culture = prms["--culture"];
										break;
									case "--ui-culture":
										aspCfg.UICulture = prms["--ui-culture"];
										break;
									case "--default-language":
										aspCfg.DefaultLanguage = prms["--default-language"];
										break;
									case "--temp-directory":
										aspCfg.TempDirectory = prms["--temp-directory"];
										break;
									case "--auth-mode":
										aspCfg.AuthenticationMode = prms["--auth-mode"];
										break;
									case "--session-timeout":
										// The value is parsed before any check, so a non-numeric
										// value throws and Main returns 1. Under --check-only the
										// range is 1 to 500000: 0 gives false and 20 gives true.
										int t = Int32.Parse(prms["--session-timeout"]);
										if (prms.Contains("--check-only"))
											checkOnly &= (t > 0) && (t <= 500000);
										else
											aspCfg.SessionTimeout = t;
										break;
									case "--trust-level":
										aspCfg.TrustLevel = prms["--trust-level"];
										break;
									case "--trust-level-allow-override":
										if (!m_globalConfig)
											throw new Exception("--trust-level-allow-override can't be used with --domain-name option");
										aspCfg.LocationAllowOverride = prms["--trust-level-allow-override"] == "true";
										break;
									default:
										throw new Exception("Unexpected parameter " + prms[i]);
								}
							}
							break;
						}
				}

				// With --check-only only true or false is printed and nothing is written to disk.
				if (prms.Contains("--check-only"))
					Log.Write(LogType.Console, checkOnly ? "true" : "false");
				else
				{
					// After aspCfg.save, doc is written to webConfigFile. For a site, this is the
					// deepest directory's file, written while impersonating --user.
					aspCfg.save();
					if (!m_globalConfig)
					{
						using (new psaobsolete.ImpersonateToUser(prms["--user"]))
						{
							RefreshSections(doc, webConfigFile);
							doc.Save(webConfigFile);
						}
					}
					else
					{
						RefreshSections(doc, webConfigFile);
						doc.Save(webConfigFile);
					}
				}
				
				
				return 0;


			}

		}

		/// <summary>
		/// Each listed XPath section in the in-memory document is replaced by the copy currently in
		/// the file on disk. Saving therefore writes that section as it stands on disk, not as it
		/// was loaded earlier.
		/// </summary>
		private void RefreshSections(XmlDocument xdoc, string sDoc)
		{
			string[] sections = { "//system.webServer" };
			foreach (string section in sections)
				RefreshSection(section, xdoc, sDoc);
		}
		/// <summary>
		/// The replacement is made only when both the document and the file contain the section.
		/// ImportNode with deep=true is needed because the node comes from another XmlDocument. The
		/// file is read before doc.Save overwrites it.
		/// </summary>
		private void RefreshSection(string sPath, XmlDocument xdoc, string sDoc)
		{
			XmlNode node = xdoc.DocumentElement.SelectSingleNode(sPath);
			if (node != null)
			{
				XmlDocument tmp = new XmlDocument();
				tmp.Load(sDoc);
				XmlNode tmpsection = tmp.DocumentElement.SelectSingleNode(sPath);
				if (tmpsection != null)
				{
					node.ParentNode.ReplaceChild(xdoc.ImportNode(tmpsection, true), node);
				}
			}
		}

		//-----------------------------------------------------------

		[STAThread]
		static int Main(string[] args)
		{
			// Any exception from run is logged and gives exit code 1; load errors handled inside
			// run return 0.
			Log.OutToConsole = true;
			ASPNETCfgApp prg = new ASPNETCfgApp();

			try
			{
				return prg.run(args);
			}
			catch (Exception e)
			{
				Log.Write(LogType.LogAndFile, e);
				return 1;
			}
		}
	}

	//-------------------------------------------------------------------------------------------
	// ASPNETCfgInstaller class
	[RunInstallerAttribute(true)]
	public class ASPNETCfgInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Registers the "aspnetcfg" event source in the Application event log when the assembly is
		/// installed.
		/// </summary>
		public ASPNETCfgInstaller()
		{
			EventLogInstaller ei = new EventLogInstaller();
			ei.Source = "aspnetcfg";
			ei.Log = "Application";
			Installers.Add(ei);
		}
	}
}
