using System;

namespace PsaFactory
{
    /// <summary>
    /// Provides methods to operate with Zalnotor SQL server.
    /// </summary>
    public interface IPSADatabase : IDisposable
    {
        //-----------------------------------------------------------------------
        /// <summary>
        /// Executes a SQL query and returns the recordset.
        /// </summary> 
        /// <param name="sql"> a string containing a SQL query. </param>
        /// <returns>a <see cref="PSARecordSet">PSARecordSet</see> object containing the result of query.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when execution of SQL query throws a database exception.</exception> 
        IPSARecordset query(string sql, params object[] parameters);

        //-----------------------------------------------------------------------
        /// <summary>
        /// Executes a SQL statement. The return value if any is ignored.
        /// </summary>
        /// <param name="sql"> a string containing a SQL statement.</param>
        /// <exception cref="PSADatabaseException">The exception that is thrown when execution of SQL statement throws a database exception.</exception>
        /// note: This method updates counter (third parameter of PSAMySQLDatabase::execute() in PHP) automaticly.
        /// Value of third parameter of PSAMySQLDatabase::execute() in PHP is ignored.
        void execute(string sql, params object[] parameters);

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
        string getParam(string paramName);

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns name of installed database engine.
        /// </summary>
        /// <returns>name of database engine.</returns>
        string providerName { get; }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Escapes a value for use in a SQL statement.
        /// </summary>
        /// <param name="value"> a value to escape. </param>
        /// <returns>escaped value.</returns>
        string escapeValue(string value);

        //-----------------------------------------------------------------------
        /// <summary>
        /// Occurs on SELECT query.
        /// </summary>
        /// note: this event is fired before any SELECT query is executed in
        /// class PSADatabase.
        event OnQueryEvent OnQuery;

        //-----------------------------------------------------------------------
        /// <summary>
        /// Occurs on UPDATE (set) query.
        /// </summary>
        /// note: this event is fired before any UPDATE (set) query is executed 
        /// in class PSADatabase.
        event OnQueryEvent OnSqlExec;

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns whether database engine is MySQL or not.
        /// </summary>
        /// <returns>Boolean value.</returns>
        bool isMySqlProvider { get; }
    }
}
