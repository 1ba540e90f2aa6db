using System;
using psaobsolete;

namespace PsaFactory
{
    /// <summary>
    /// Provides convenient methods to access Zalnotor configuration data and services, to encrypt/decrypt password
    /// strings. These methods are implemented by calling
    /// similar methods of <see cref="psa"/> class.
    /// </summary>
    public class Psafactory
    {
        #region declaration
        /// <summary>
        /// Created lazily without locking, so two threads first reading psa at the same time may
        /// each build an instance.
        /// </summary>
        private static Psafactory m_psa;
        private PSADatabase m_db;
        #endregion

        #region properties
        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns an instance of internal singleton Psafactory object. If 
        /// an object doesn't exist it will be created.
        /// </summary>
        /// <returns>Instance of Psafactory object.</returns>
        public static Psafactory psa
        {
            get
            {
                // Lazy creation: the first read of psa builds the single shared instance, which is
                // then returned on every later read.
                if (Psafactory.m_psa == null)
                {
                    Psafactory.m_psa = new Psafactory();
                }
                return Psafactory.m_psa;
            }

        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Returns an instance of internal singleton PsaDatabase object. If
        /// an object doesn't exist it will be created. 
        /// </summary>
        /// <returns> An instance of PsaDatabase object. </returns>
        public IPSADatabase db
        {
            get
            {
                // The first read of db opens a connection through the parameterless PSADatabase
                // constructor, so it may throw PSADatabaseException; later reads reuse the same
                // object.
                if (m_db == null)
                {
                    // Built with the parameterless constructor, so this connection gets query
                    // events and the one-retry reconnect behaviour.
                    m_db = new PSADatabase();
                }
                return m_db;
            }
        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Returns the version of the installed panel, its component "psa".
        /// </summary>
        public string BuildVersion
        {
            get { return ComponentVersionInfo("psa"); }
        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Returns whether SpamAssassin is installed: its installer key names its folder.
        /// </summary>
        public bool IsSpamAssassinInstalled
        {
            get
            {
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(@"SOFTWARE\ZALNOTOR\Installer\SpamAssassin"))
                    return key != null && key.GetValue("INSTALLDIR") != null;
            }
        }
        #endregion

        #region ctor and dtor
        //-----------------------------------------------------------------------//
        /// <summary>
        /// Creates an instance of Psafactory object.
        /// </summary>
        private Psafactory()
        {

        }
        #endregion

        #region methods
        //-----------------------------------------------------------------------//
        /// <summary>
        /// Returns value for the specified system or database user
        /// administrator's parameter.
        /// </summary>
        /// <param name="paramName"> a parameter name to get. </param>
        /// <returns> a value for the specified parameter. </returns>
        public string getConfig(string paramName)
        {
            // Goes through psaobsolete.psa rather than m_db, so reading config never opens this
            // class's own database connection.
            return psaobsolete.psa.getInstance()[paramName];
        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Sets value for specified system administrator's parameter in Zalnotor configuration
        /// data.
        /// </summary>
        /// <param name="paramName"> a parameter name to set. </param>
        /// <param name="value"> a new value for the parameter. </param>
        /// <returns> the new value for the parameter.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when execution of SQL statement throws a database exception.</exception>
        public string setConfig(string paramName, string value)
        {
            psaobsolete.psa.getInstance()[paramName] = value;
            // Returns the argument as passed, not a value read back after the write.
            return value;
        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Returns an integer value for the specified system administrator's parameter.
        /// </summary>
        /// <param name="paramName"> a param name to get. </param>
        /// <returns> an integer value for the specified parameter.</returns>
        public int get_ConfigDWORD(string paramName)
        {
            return psaobsolete.psa.getInstance().get_ConfigDWORD(paramName);
        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Sets an integer value for the specified system administrator's parameter.
        /// </summary>
        /// <param name="paramName"> a param name to set. </param>
        /// <param name="value"> an integer value for the specified parameter.</param>
        public void set_ConfigDWORD(string paramName, int value)
        {
            psaobsolete.psa.getInstance().set_ConfigDWORD(paramName, value);
        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Returns version information about PSA Factory engine component specified by
        /// component name.
        /// </summary>
        /// <param name="compName"> component name. </param>
        /// <returns> version information.</returns>
        public string ComponentVersionInfo(string compName)
        {
            // The fixed second argument 1 is passed through unchanged for every component name.
            return psaobsolete.psa.ComponentInfo(compName, 1);
        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Decrypts an encrypted password string.
        /// </summary>
        /// <param name="value"> a value to decrypt. </param>
        /// <returns> decrypted password.</returns>
        public string DecryptPassword(string value)
        {
            // null and the empty string are returned as they came, without calling the decryptor,
            // so decrypting "" gives "".
            if (!String.IsNullOrEmpty(value))
            {
                return psaobsolete.psa.decryptPassword(value);
            }
            else
                return value;
        }

        //-----------------------------------------------------------------------//
        /// <summary>
        /// Encrypts a password string.
        /// </summary>
        /// <param name="value"> a value to encrypt. </param>
        /// <returns> encrypted password.</returns>
        public string EncryptPassword(string value)
        {
            // null and the empty string are returned as they came, so an empty password is stored
            // unencrypted as "".
            if (!String.IsNullOrEmpty(value))
            {
                return psaobsolete.psa.encryptPassword(value);
            }
            else
                return value;
        }
        #endregion
    }
    
}
