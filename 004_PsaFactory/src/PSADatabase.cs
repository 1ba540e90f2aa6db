using System;
using psaobsolete;

namespace PsaFactory
{
    /// <summary>
    /// Invoked on execution of SQL query.
    /// </summary>
    /// <param name="sql"> query. </param>
    public delegate void OnQueryEvent(string sql);

    // ==========================================================================
    public class PSADatabase : IPSADatabase
    {
        #region declaration
        /// <summary>
        /// Replaced only by reconnectToPsaDatabase; the explicit-credentials constructor sets it
        /// once and never swaps it.
        /// </summary>
        private PSAMySQLDatabase m_db;
        private OnQueryEvent m_onQuery;
        private OnQueryEvent m_onExecQuery;
        /// <summary>
        /// Set only by the parameterless constructor, so only instances built that way retry after
        /// a failure; instances built with explicit credentials rethrow at once.
        /// </summary>
        private Boolean needReconnectToPsaDatabase;
        #endregion

        #region ctor & dtor
        //-----------------------------------------------------------------------
        public PSADatabase()
        {
            // Cleared before the reconnect so the swap below has no old connection to dispose on
            // first use.
            m_db = null;
            needReconnectToPsaDatabase = true;
            // Connects at construction, so a failure to reach the server surfaces here as a
            // PSADatabaseException rather than on the first query.
            reconnectToPsaDatabase();
        }

        //-----------------------------------------------------------------------
        public PSADatabase(string mysqlHost, string mysqlLogin, string mysqlPassword, int mysqlPort)
        {
            // The OnSQLExecEvent and OnSQLQueryEvent handlers are attached here as well, so OnQuery
            // and OnSqlExec subscribers are called for this instance.
            m_db = new PSAMySQLDatabase(mysqlHost, mysqlLogin, mysqlPassword, mysqlPort);
            m_db.OnSQLExecEvent += new SQLQueryEvent(onSQLExecEvent);
            m_db.OnSQLQueryEvent += new SQLQueryEvent(onSQLQueryEvent);
        }
        #endregion
        
        #region properties
        //-----------------------------------------------------------------------
        protected PSAMySQLDatabase db
        {
            get { return this.m_db; }
        }

        //-----------------------------------------------------------------------
        private void reconnectToPsaDatabase()
        {
            // The new connection is built and wired before m_db changes, so if construction
            // throws, m_db keeps the old connection and nothing is disposed.
            PSAMySQLDatabase newDb = null;
            try
            {
                newDb = new PSAMySQLDatabase();
                newDb.OnSQLExecEvent += new SQLQueryEvent(onSQLExecEvent);
                newDb.OnSQLQueryEvent += new SQLQueryEvent(onSQLQueryEvent);
            }
            catch (PSADatabaseException ex)
            {
                var msg = string.Format("Unable to connect to Zalnotor SQL Server. Make sure the server is up and running and try to transfer again. Error message:\n{0}", ex.ToString());
                // Only PSADatabaseException is wrapped; any other exception type from the
                // constructor or subscription passes through unchanged.
                throw new PSADatabaseException(msg);
            }
            // Swap first, then dispose, so m_db never points at a disposed connection even if
            // Dispose throws.
            var old = m_db;
            m_db = newDb;
            if (old != null)
            {
                old.Dispose();
            }
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Executes a SQL query and returns the recordset.
        /// </summary>
        /// <param name="sql"> a string containing a SQL query. </param>
        /// <returns>a <see cref="PSARecordSet">PSARecordSet</see> object containing the result of query.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when execution of SQL query throws a database exception.</exception>
        public IPSARecordset query(string sql, params object[] parameters)
        {
            try
            {
                return new PSARecordSet(this.db.query(Utils.PrepareSqlStatement(db.escape, sql, parameters)));
            } catch (Exception) {
                // Any exception, including a FormatException from a parameter count mismatch,
                // triggers one reconnect and one retry; a second failure propagates to the caller.
                if (!needReconnectToPsaDatabase)
                {
                    throw;
                }
                else
                {
                    reconnectToPsaDatabase();
                    // The statement is prepared again against the new connection's escape function
                    // rather than reusing the first attempt's text.
                    return new PSARecordSet(this.db.query(Utils.PrepareSqlStatement(db.escape, sql, parameters)));
                }
            }
        }
        //-----------------------------------------------------------------------
        /// <summary>
        /// Executes a SQL statement. The return value if any is ignored.
        /// </summary>
        /// <param name="sql"> a string containing a SQL statement.</param>
        /// <exception cref="PSADatabaseException">The exception that is thrown when execution of SQL statement throws a database exception.</exception>
        /// note: This method updates counter (third parameter of PSAMySQLDatabase::execute() in PHP) automaticly.
        /// Value of third parameter of PSAMySQLDatabase::execute() in PHP is ignored.
        public void execute(string sql, params object[] parameters)
        {
            try
            {
                this.db.execute(Utils.PrepareSqlStatement(db.escape, sql, parameters));
            } catch (Exception)
            {
                // Same single retry as in query: one reconnect, one more attempt, and a second
                // failure is thrown unchanged.
                if (!needReconnectToPsaDatabase)
                {
                    throw;
                }
                else
                {
                    reconnectToPsaDatabase();
                    this.db.execute(Utils.PrepareSqlStatement(db.escape, sql, parameters));
                }
            }
            
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// This method looks for certain field/value pair in internal table <tt>misc</tt>
        /// of Zalnotor database. Internal table <tt>misc</tt> contains general configuration
        /// options that cannot be accounted into PSAPreparedStatement
        /// fields.
        /// </summary>
        /// <param name="param"> options name. </param>
        /// <returns>an option value.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when execution of SQL statement throws a database exception.</exception>
        /// note: THIS IS OBSOLETE AND USED FOR BACKWARD COMPATIBILITY. UPDATING ENGINE SHOULD NOT USE IT ANYMORE.
        public string getParam(string paramName)
        {
            return this.db.getParam(paramName);
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns name of installed database engine.
        /// </summary>
        /// <returns>name of database engine.</returns>
        public string providerName
        {
            get { return this.db.providerName(); }
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns whether database engine is MySQL or not.
        /// </summary>
        /// <returns>Boolean value.</returns>
        public bool isMySqlProvider
        {
            // Compared by exact string equality, so any difference in case or spelling from
            // MySQLProvider reads as not MySQL.
            get { return this.db.providerName() == psaobsolete.PSAMySQLDatabase.MySQLProvider; }
        }
        #endregion
        
        #region methods
        public string escapeValue(string value)
        {
            return this.db.escape(value);
        }
        #endregion

        #region events
        //-----------------------------------------------------------------------
        /// <summary>
        /// Occurs on SELECT query.
        /// </summary>
        /// note: this event is fired before any query.
        public event OnQueryEvent OnQuery
        {
            add { m_onQuery += value; }
            remove { m_onQuery -= value; }
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Occurs on UPDATE (set) query.
        /// </summary>
        /// note: this event is fired before any execution.
        public event OnQueryEvent OnSqlExec
        {
            add { m_onExecQuery += value; }
            remove { m_onExecQuery -= value; }
        }

        //-----------------------------------------------------------------------
        private void onSQLExecEvent(string sql)
        {
            if (this.m_onExecQuery != null)
            {
                // Each handler runs separately and its exceptions are swallowed, so one failing
                // subscriber neither stops the others nor fails the SQL call.
                foreach (OnQueryEvent ev in this.m_onExecQuery.GetInvocationList())
                {
                    try
                    {
                        ev.Invoke(sql);
                    }
                    catch
                    {
                        // we don't care for this exception
                    }
                }
            }
        }

        //-----------------------------------------------------------------------
        private void onSQLQueryEvent(string sql)
        {
            if (this.m_onQuery != null)
            {
                // Same isolation as for exec handlers: every subscriber is called once per query
                // and errors are ignored.
                foreach (OnQueryEvent ev in this.m_onQuery.GetInvocationList())
                {
                    try
                    {
                        ev.Invoke(sql);
                    }
                    catch
                    {
                        // we don't care for this exception
                    }
                }
            }
        }
        #endregion

        #region IDisposable members
        /// <summary>
        /// Free all available objects
        /// </summary>
        void IDisposable.Dispose()
        {
            // The null check and reset make a second Dispose a no-op; after disposal the db
            // property returns null.
            if (this.m_db != null)
            {
                this.m_db.Dispose();
                this.m_db = null;
            }
        }
        #endregion
    }
    
}
