using System;
using psaobsolete;

namespace PsaFactory
{
    /// <summary>
    /// Provides methods to handle query resultset.
    /// Example:
    /// <code>
    /// PSADatabase db = new PSADatabase();
    /// //
    /// // query to get lines in a file
    /// //
    /// PSARecordSet rs = db.query("SELECT LINE FROM file WHERE ID=10 ORDER BY LINENUM", null);
    /// while (rs.next()) {
    ///    string line = rs["LINE"];
    ///    out.println(line);
    /// }
    /// rs.close();
    /// // 
    /// // executing query to set a configuration parameter
    /// //
    /// db.execute("REPLACE misc SET param=?, val=?", paramName, paramValue);
    /// </code>
    /// </summary>
    public class PSARecordSet : IPSARecordset
    {
        #region declaration
        /// <summary>
        /// Becomes null after close(); every access through rs then throws
        /// InvalidOperationException.
        /// </summary>
        private PSAMySQLRecordSet m_rs;
        #endregion

        #region properties
        //----------------------------------------------------------------------------
        protected PSAMySQLRecordSet rs
        {
            get
            {
                // Fails fast with InvalidOperationException rather than a NullReferenceException
                // when the recordset is used after close or Dispose.
                if (this.m_rs == null)
                    throw new InvalidOperationException("rs==null");
                return this.m_rs;
            }
        }
        #endregion       

        #region ctor & dtor
        //----------------------------------------------------------------------------
        internal PSARecordSet(PSAMySQLRecordSet rs)
        {
            // A null argument is accepted here and only surfaces on the first member access, which
            // throws through the rs property.
            this.m_rs = rs;
        }
        #endregion

        #region methods
        //-----------------------------------------------------------------------
        /// <summary>
        /// Recycle resultset.
        /// </summary>
        public void close()
        {
            // Closing twice is a no-op, so close() followed by Dispose() or a using block is
            // allowed.
            if (this.m_rs != null)
            {
                this.m_rs.close();
                this.m_rs = null;
            }
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Switch to the next row.
        /// Usually used as:
        /// <code>
        /// PSARecordSet rs = db.query(...);
        /// while (rs.next())
        /// {
        ///     do_somethig();
        /// }
        /// </code>
        /// </summary>
        /// <returns>true, is there is next row left, false - otherwise.</returns>
        public bool next()
        {
            // Once close() has run, this throws InvalidOperationException instead of returning
            // false.
            return this.rs.next();
        }
        #endregion

        #region methods
        //-----------------------------------------------------------------------
        /// <summary>
        /// Amount of rows in resultset, similar to perform:
        /// <code>
        /// SELECT COUNT(1) FROM ...
        /// </code>
        /// </summary>
        public int Count
        {
            // Count and the other members throw once the recordset is closed; read them before
            // close().
            get { return this.rs.Count; }
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Amount of columns in result set.
        /// </summary>
        public int columnCount
        {
            get { return this.rs.columnCount; }
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns a column name at the specified index.
        /// </summary>
        /// <param name="index"> zero based column index. </param>
        /// <returns> column name by index.</returns>
        public string getColumnName(int index)
        {
            return this.rs.getColumnName(index);
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns value in the current row by the specified column name. If
        /// value in the cell is <b>NULL</b>, returns <b>null</b>.
        /// Note: You can also use getItem(int Index) method or similar accessor
        /// rs[colname].
        /// </summary>
        /// <param name="Name"> column name in resultset. </param>
        /// <returns> value at the current row.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when resultset returns error.</exception>
        /// note: "rs[colnam]" are accessors"value" is any string, indicating column name:
        /// <code>
        /// value = rs["total"];
        /// </code>
        public string getItemByName(string Name)
        {
            return this.rs.getItemByName(Name);
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Check whether a value for current column and current row is <b>NULL</b>.
        /// </summary>
        /// <param name="index"> zero based column index. </param>
        /// <returns>true if value for current column and current row is <b>NULL</b>.</returns>
        public bool isNull(int index)
        {
            return this.rs.isNull(index);
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Check whether a value for current column and current row is empty.
        /// </summary>
        /// <param name="index"> zero based column index. </param>
        /// <returns>true if value for current column and current row is empty.</returns>
        public bool isEmpty(int index)
        {
            return this.rs.isEmpty(index);
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns value for current column and current row. If value is <b>NULL</b>,
        /// returns <b>null</b>.
        /// </summary>
        /// <param name="Index"> column index. </param>
        /// <returns> value at the current row.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when returns report recordset is error.</exception>
        /// note: Value of the is zero-based, e.g. the first cell has index 0.
        public string getItem(int Index)
        {
            // Same value as the indexer; both read the current row, so call next() first.
            return this.rs[Index];
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns value for current column and current row. If value is <b>NULL</b>,
        /// returns <b>null</b>.
        /// </summary>
        /// <param name="Index"> column index. </param>
        /// <returns> value at the current row.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when returns report recordset is error.</exception>
        /// note: Value of the is zero-based, e.g. the first cell has index 0.
        public string this[int Index]
        {
            get { return this.rs[Index]; }
        }
        #endregion

        #region IDisposable members
        void IDisposable.Dispose()
        {
            // Dispose only closes the recordset, so a using block releases it the same way close()
            // does.
            close();
        }
        #endregion        
    }
    
}
