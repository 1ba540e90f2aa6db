using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using ASPNETConfigure;

namespace psadumpagent
{
	/// <summary>
	/// Restores the global ASP.NET settings of one installed framework from a backed-up parameters
	/// file, overlaying each known parameter group on the current machine.config (and web.config
	/// for 2.0 and later) and saving both.
	/// </summary>
	internal sealed class AspNetGlobalSettingsRestorer
	{
		/// summary
		/// Представляет функцию для восстановления ASP.NET-настроек для конкретной группы параметров
		/// summary
		private delegate void ConfigurationGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig,
			ASPNETConfiguration aspnetWebConfig);

		/// summary
		/// Представляет аттрибут, назначаемый методу, реализующему функцию ConfigurationGroupRestorer и предназначенному
		/// для восстановления ASP.NET-настроек для конкретной группы параметров. Если реализация каких-либо функций для восстановления
		/// настроек группы параметров отсутствует, то все параметры из таких групп будут проигнорированы при восстановлении.
		/// summary
		[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
		private class ConfigurationGroupRestoreMethod : Attribute
		{
			private readonly string m_groupName;

			/// summary
			/// Получает имя группы параметров, настройки которой может восстановить метод
			/// summary
			public string GroupName
			{
				get { return m_groupName; }
			}

			/// summary
			/// Инициализирует новый экземпляр класса ConfigurationGroupRestoreMethod
			/// summary
			/// param name="groupName"Имя группы параметров, настройки которой может восстановить данный метод/param
			/// exception cref="ArgumentNullException"Если groupName равно null/exception
			/// exception cref="ArgumentException"Если groupName является пустой строкой/exception
			public ConfigurationGroupRestoreMethod(string groupName)
			{
				// An empty or null group name could never match a group attribute in the backup
				// file, so it is rejected when the attribute is built.
				if (groupName == null) throw new ArgumentNullException("groupName");
				if (groupName == String.Empty) throw new ArgumentException("groupName is empty string");

				m_groupName = groupName;
			}
		}

		/// <summary>
		/// Builds the group-name-to-restorer map once by reflection over private static methods; a
		/// method's signature must match ConfigurationGroupRestorer exactly or CreateDelegate
		/// throws and the type fails to initialise.
		/// </summary>
		static AspNetGlobalSettingsRestorer()
		{
			s_configurationGroupRestorers = new Dictionary<string, ConfigurationGroupRestorer>();
			MethodInfo[] methods=typeof(AspNetGlobalSettingsRestorer).GetMethods(BindingFlags.Static | BindingFlags.NonPublic);
			foreach(MethodInfo methodInfo in methods)
			{
				object[] attributes = methodInfo.GetCustomAttributes(typeof(ConfigurationGroupRestoreMethod), false);
				if (attributes.Length == 0)
					continue;

				ConfigurationGroupRestoreMethod attr = (ConfigurationGroupRestoreMethod)attributes[0];
				// Indexer assignment means two methods with the same group name do not throw; the
				// one reflected last silently wins.
				s_configurationGroupRestorers[attr.GroupName] = (ConfigurationGroupRestorer)
					ConfigurationGroupRestorer.CreateDelegate(typeof(ConfigurationGroupRestorer), methodInfo);
			}
		}

		private AspNetGlobalSettingsRestorer(RestoreEnv restoreEnv, string configurationFilenameToRestore,
			Version frameworkVersionToUpdate)
		{
			m_restoreEnv = restoreEnv;
			m_configurationFilenameToRestore = configurationFilenameToRestore;
			m_frameworkVersionToUpdate = frameworkVersionToUpdate;
		}

		/// summary
		/// Восстанавливает ASP.NET-параметры для платформмы ASP.NET определенной версии
		/// summary
		/// param name="restoreEnv"Восстанавливаемое окружение/param
		/// param name="configurationFilename"Имя восстанавливаемого конфигурационного файла. Имя файла является также
		/// именем компонента ASP.NET. По имени компонента можно определить его версию по записи из БД CP/param
		/// exception cref="ArgumentNullException"Если restoreEnv или configurationFilename равно null/exception
		/// exception cref="ArgumentException"Если configurationFilename является пустой строкой/exception
		/// exception cref="FileNotFoundException"Если файл с именем файла configurationFilename не сушествует/exception
		public static void Restore(RestoreEnv restoreEnv, string configurationFilename)
		{
			if (restoreEnv == null) throw new ArgumentNullException("restoreEnv");
			if (configurationFilename == null) throw new ArgumentNullException("configurationFilename");
			if (configurationFilename == string.Empty) throw new ArgumentException("configurationFilename is empty string");
			if (!File.Exists(configurationFilename)) throw new FileNotFoundException("File not found", configurationFilename);

			// The backup file name doubles as the panel component name, e.g. a file named
			// asp_dot_net2 looks up the installed version of that component.
			string frameworkVersionString = PsaFactory.Psafactory.psa.ComponentVersionInfo(Path.GetFileName(configurationFilename));
			// Null or empty version means the component is not installed on this server, so the
			// backed-up settings are skipped rather than failing the restore.
			if (string.IsNullOrEmpty(frameworkVersionString))
			{
					restoreEnv.addDebug(string.Format("Unable to restore ASP.NET global settings: component isn't installed: {0}", Path.GetFileName(configurationFilename)));
				// Такая платформа для ASP.NET не установлена - игнорируем параметры
				return;
			}

			// A malformed version string or any restore failure is logged as a warning and the
			// overall restore continues.
			try
			{
				// Преобразуем строку вида "2.0.50727.1" в данные типа System.Version: экземпляр класса
				Version frameworkVersion = new Version(frameworkVersionString);
				// Создаем экземпляр AspNetGlobalSettingsRestorer - класса, из которого производится восстановление параметров
				AspNetGlobalSettingsRestorer restorer = new AspNetGlobalSettingsRestorer(restoreEnv, configurationFilename,
					frameworkVersion);
				// Производим восстановление
				restorer.Restore();
			}
			catch(Exception ex)
			{
				// В случае возникновения ошибок - продолжаем работу, интурированную ошибку пишем в лог
				restoreEnv.addWarning("Unable to restore ASP.NET global settings", ex.Message);
			}
		}

		/// <summary>
		/// Order matters: defaults are loaded first, then the live file on top, then the backed-up
		/// groups, so a parameter missing from the backup keeps its current value.
		/// </summary>
		private void Restore()
		{
			try
			{
			m_restoreEnv.addDebug("Restore ASP.NET global settings for component " + Path.GetFileName(m_configurationFilenameToRestore));
				// Получаем имя файла конфигурации ASP.NET'а
				string aspnetConfigFilename = ASPNETConfiguration.getMachineConfigFilePath(m_frameworkVersionToUpdate);
				// Инициализируем экземпляр ASP.NET-конфигурации начальными значениями - версия для установки
				ASPNETConfiguration aspnetConfig = new ASPNETConfiguration();
				// The default file is expected next to the live one with a ".default" suffix
				// appended, e.g. machine.config.default.
				aspnetConfig.loadDefault(aspnetConfigFilename + ".default");
				// Открываем соответствующий файл конфигурации и присоединяем его к конфигурации
				XmlDocument machineConfigXmlDocument = new XmlDocument();
				machineConfigXmlDocument.Load(aspnetConfigFilename);
				aspnetConfig.load(machineConfigXmlDocument);

				// В версии ASP.NET 2.0 параметры содержатся еще в одном файле - web.config (из web-конфигурации)
				// Маппим данные аналогично
				string aspnetWebConfigFilename = null;
				ASPNETConfiguration aspnetWebConfig = null;
				XmlDocument webConfigXmlDocument = null;
				// Only frameworks of major version 2 or later have a separate web.config to
				// update; below that aspnetWebConfig stays null.
				if (m_frameworkVersionToUpdate.Major >= 2)
				{
						aspnetWebConfig = new ASPNETConfiguration();
						webConfigXmlDocument = new XmlDocument();
						// Получаем имя файла конфигурации web-сайтов
						aspnetWebConfigFilename = ASPNETConfiguration.getWebConfigFilePath(m_frameworkVersionToUpdate);
						aspnetWebConfig.loadDefault(aspnetWebConfigFilename + ".default");
						webConfigXmlDocument.Load(aspnetWebConfigFilename);
						aspnetWebConfig.load(webConfigXmlDocument);
				}

				// Производим чтение файла с восстановленными данными
				// Создаем XPath-документ
				XPathDocument configurationFileDocument;
				// DTD processing and external resolution are turned off so the backup file cannot
				// pull in external entities while being read.
				using (XmlReader configurationFileReader = XmlReader.Create(m_configurationFilenameToRestore,
					new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
					configurationFileDocument = new XPathDocument(configurationFileReader);
				// ... и его навигатор
				XPathNavigator configurationFileNavigator = configurationFileDocument.CreateNavigator();
				// При восстановлении данных имеет смысл использовать пространство имен, использованное в
				// восстановленном документе (чтобы не было проблем с его изменением в течение эволюции продукта)
				// Получаем пространство имен для использования. Мы считаем, чтов документе всего одно пространство имен и
				// оно по умолчанию
				string defaultNamespace = configurationFileNavigator.GetNamespace(string.Empty);
				// Далее, для каждой группы параметров вызывам соответствующую функцию для преобразования данных
				foreach(XPathNavigator configurationGroup in configurationFileNavigator.Select(
					"/ASPNETparameters/group"))
				{
						// Assumes the document uses a single default namespace; attributes are
						// looked up in it so a namespace change between product versions does not
						// break reading.
						string groupName = configurationGroup.GetAttribute("name", defaultNamespace);
						m_restoreEnv.addDebug("Restore ASP.NET global settngs group " + groupName);
						// Groups with no registered restorer are skipped, so unknown parameters in
						// the backup are ignored.
						if (s_configurationGroupRestorers.ContainsKey(groupName))
				// Для данной группы определен метод для преобразования (наезжаем им на конфигурацию)
				s_configurationGroupRestorers[groupName](configurationGroup, aspnetConfig, aspnetWebConfig);
				}

				// Сохраняем новую ASP.NET-конфигурацию
				aspnetConfig.save();
				// Both the in-memory model and the underlying XmlDocument are saved; the model's
				// save is called before writing the document to disk, so this order should be
				// kept.
				machineConfigXmlDocument.Save(aspnetConfigFilename);
				// Must use the same version test as the load step, otherwise aspnetWebConfig would
				// be null here.
				if (m_frameworkVersionToUpdate.Major >= 2)
				{
						aspnetWebConfig.save();
						webConfigXmlDocument.Save(aspnetWebConfigFilename);
				}
			}
			// Интурированные ошибки проигнорируются, но будут записаны в лог
			catch(Exception e)
			{
				// Any failure, including after machine.config was already written, is only logged;
				// web.config may then be left unchanged while machine.config is updated.
				m_restoreEnv.addWarning("Unable to restore ASP.NET global settings", e.Message);
			}
		}

		// Восстановление (наложение) параметров подключений к базам данных
		[ConfigurationGroupRestoreMethod("conn_strings")]
		private static void connectionStringsGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig,
			ASPNETConfiguration aspnetWebConfig)
		{
			if (groupNavigator == null) throw new ArgumentNullException("groupNavigator");
			if (aspnetConfig == null) throw new ArgumentNullException("aspnetConfig");

			string defaultNamespace = groupNavigator.GetNamespace(string.Empty);

			// Для каждого параметра устанавливаем его (перезаписываем возможную его установку с параметрами конфигурации
			// по умолчанию)
			foreach (XPathNavigator valueInMap in groupNavigator.Select("param[@name='conn_strings']/mapValue"))
				aspnetConfig.ConnectionStrings[valueInMap.GetAttribute("name", defaultNamespace)] =
					valueInMap.GetAttribute("value", defaultNamespace);
		}

		// Восстановление (наложение) параметров обработки ошибок
		[ConfigurationGroupRestoreMethod("custom_errors")]
		private static void customErrorsGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig,
			ASPNETConfiguration aspnetWebConfig)
		{
			if (groupNavigator == null) throw new ArgumentNullException("groupNavigator");
			if (aspnetConfig == null) throw new ArgumentNullException("aspnetConfig");

			string defaultNamespace = groupNavigator.GetNamespace(string.Empty);

			// Для каждого параметра устанавливаем его (перезаписываем возможную его установку с параметрами конфигурации
			// по умолчанию)
			aspnetConfig.CustomErrorsMode = getGroupParamValue(groupNavigator, "custom_err_mode");
			foreach (XPathNavigator valueInMap in groupNavigator.Select("param[@name='custom_errors']/mapValue"))
				aspnetConfig.CustomErrors[valueInMap.GetAttribute("name", defaultNamespace)] =
					valueInMap.GetAttribute("value", defaultNamespace);
		}

		// Вostановление (наложение) параметров страницы и выполнения для ASP.NET
		[ConfigurationGroupRestoreMethod("page_and_runtime")]
		private static void pageAndRuntimeGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig,
			ASPNETConfiguration aspnetWebConfig)
		{
			if (groupNavigator == null) throw new ArgumentNullException("groupNavigator");
			if (aspnetConfig == null) throw new ArgumentNullException("aspnetConfig");

			// Для каждого параметра устанавливаем его (перезаписываем возможную его установку с параметрами конфигурации
			// по умолчанию)
			aspnetConfig.DefaultLanguage = getGroupParamValue(groupNavigator, "def_language");

			bool debugModeValue;
			// debug_mode is applied only when it parses as true or false; a missing or invalid
			// value leaves the current setting.
			if (Boolean.TryParse(getGroupParamValue(groupNavigator, "debug_mode"), out debugModeValue))
				aspnetConfig.DebugMode = debugModeValue;
		}

		// Восстановление (наложение) параметров локализации
		[ConfigurationGroupRestoreMethod("globalization")]
		private static void globalizationGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig,
			ASPNETConfiguration aspnetWebConfig)
		{
			if (groupNavigator == null) throw new ArgumentNullException("groupNavigator");
			if (aspnetConfig == null) throw new ArgumentNullException("aspnetConfig");

			// Для каждого параметра устанавливаем его (перезаписываем возможную его установку с параметрами конфигурации
			// по умолчанию)
			aspnetConfig.RequestEncoding = getGroupParamValue(groupNavigator, "req_enc");
			// Each missing encoding or culture parameter assigns null.
			aspnetConfig.ResponseEncoding = getGroupParamValue(groupNavigator, "res_enc");
			aspnetConfig.FileEncoding = getGroupParamValue(groupNavigator, "file_enc");
			aspnetConfig.Culture = getGroupParamValue(groupNavigator, "culture");
			aspnetConfig.UICulture = getGroupParamValue(groupNavigator, "ui_culture");
		}

		// Восстановление (наложение) параметров CAS (Code Access Security)
		[ConfigurationGroupRestoreMethod("cas_settings")]
		private static void casSettingsGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig,
			ASPNETConfiguration aspnetWebConfig)
		{
			if (groupNavigator == null) throw new ArgumentNullException("groupNavigator");
			if (aspnetConfig == null) throw new ArgumentNullException("aspnetConfig");

			// Для каждого параметра устанавливаем его (перезаписываем возможную его установку с параметрами конфигурации
			// по умолчанию)
			string trustLevelValue = getGroupParamValue(groupNavigator, "trust_level");

			bool trustLevelAllowOverrideValue;
			// Parsed once so the same allow-override value is applied to both machine.config and
			// web.config.
			bool isTrustLevelAllowOverrideValueParsedCorrectly = Boolean.TryParse(getGroupParamValue(groupNavigator,
				"trust_level_allow_override"), out trustLevelAllowOverrideValue);

			aspnetConfig.TrustLevel = trustLevelValue;
			if (isTrustLevelAllowOverrideValueParsedCorrectly)
				aspnetConfig.LocationAllowOverride = trustLevelAllowOverrideValue;

			// The trust level is mirrored into web.config only when that configuration was loaded,
			// i.e. framework 2.0 or later.
			if (aspnetWebConfig != null)
			{
				aspnetWebConfig.TrustLevel = trustLevelValue;
				if (isTrustLevelAllowOverrideValueParsedCorrectly)
					aspnetWebConfig.LocationAllowOverride = trustLevelAllowOverrideValue;
			}
		}

		// Восстановление (наложение) прочих параметров
		[ConfigurationGroupRestoreMethod("other")]
		private static void otherGroupRestorer(XPathNavigator groupNavigator, ASPNETConfiguration aspnetConfig,
			ASPNETConfiguration aspnetWebConfig)
		{
			if (groupNavigator == null) throw new ArgumentNullException("groupNavigator");
			if (aspnetConfig == null) throw new ArgumentNullException("aspnetConfig");

			// Для каждого параметра устанавливаем его (перезаписываем возможную его установку с параметрами конфигурации
			// по умолчанию)
			aspnetConfig.AuthenticationMode = getGroupParamValue(groupNavigator, "auth_mode");

			int sessionTimeoutValue;
			// sess_timeout is applied only if it parses as an Int32; otherwise the session timeout
			// is left as loaded.
			if (Int32.TryParse(getGroupParamValue(groupNavigator, "sess_timeout"), out sessionTimeoutValue))
				aspnetConfig.SessionTimeout = sessionTimeoutValue;
		}

		/// summary
		/// Возвращает вычисленное (подставленное) значение атрибута value для элемента param с wtn же именем,
		/// что и в atter paramName
		/// summary
		/// param name="groupNavigator"/param
		/// param name="paramName"/param
		/// returns/returns
		/// exception cref="ArgumentNullException"/exception
		/// exception cref="ArgumentException"/exception
		private static string getGroupParamValue(XPathNavigator groupNavigator, string paramName)
		{
			// Returns the value attribute of the first param element with this name in the group,
			// or null when there is none.
			if (groupNavigator == null) throw new ArgumentNullException("groupNavigator");
			if (paramName == null) throw new ArgumentNullException("paramName");
			if (paramName == string.Empty) throw new ArgumentException("paramName is empty string");

			// Ищем значение конкретного параметра
			XPathNavigator attributeValueNavigator = groupNavigator.SelectSingleNode(
				string.Format("param[@name='{0}']", paramName));
			if (attributeValueNavigator != null)
				return attributeValueNavigator.GetAttribute("value",
					attributeValueNavigator.GetNamespace(string.Empty));
			else return null;
		}

		private static readonly Dictionary<string, ConfigurationGroupRestorer> s_configurationGroupRestorers;
		private readonly string m_configurationFilenameToRestore;
		private readonly Version m_frameworkVersionToUpdate;
		private readonly RestoreEnv m_restoreEnv;
	}
}
