using System;


namespace PsaFactory
{
    /// <summary>
    /// Provides methods to handle query resultset.
    /// </summary>
    public interface IPSARecordset : IDisposable
    {
        //-----------------------------------------------------------------------
        /// <summary>
        /// Recycle resultset.
        /// </summary>
        void close();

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
        bool next();

        //-----------------------------------------------------------------------
        /// <summary>
        /// Amount of rows in resultset, similar to perform:
        /// <code>
        /// SELECT COUNT(1) FROM ...
        /// </code>
        /// </summary>
        int Count { get; }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Amount of columns in result set.
        /// </summary>
        int columnCount { get; }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns a column name at the specified index.
        /// </summary>
        /// <param name="index"> zero based column index. </param>
        /// <returns> column name by index.</returns>
        string getColumnName(int index);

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
        string getItemByName(string Name);

        //-----------------------------------------------------------------------
        /// <summary>
        /// Check whether a value for current column and current row is <b>NULL</b>.
        /// </summary>
        /// <param name="index"> zero based column index. </param>
        /// <returns>true if value for current column and current row is <b>NULL</b>.</returns>
        bool isNull(int index);

        //-----------------------------------------------------------------------
        /// <summary>
        /// Check whether a value for current column and current row is empty.
        /// </summary>
        /// <param name="index"> zero based column index. </param>
        /// <returns>true if value for current column and current row is empty.</returns>
        bool isEmpty(int index);

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns value for current column and current row. If value is <b>NULL</b>,
        /// returns <b>null</b>.
        /// </summary>
        /// <param name="Index"> column index. </param>
        /// <returns> value at the current row.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when returns report recordset is error.</exception>
        /// note: Value of the is zero-based, e.g. the first cell has index 0.
        string getItem(int Index);

        //-----------------------------------------------------------------------
        /// <summary>
        /// Returns value for current column and current row. If value is <b>NULL</b>,
        /// returns <b>null</b>.
        /// </summary>
        /// <param name="Index"> column index. </param>
        /// <returns> value at the current row.</returns>
        /// <exception cref="PSADatabaseException">The exception that is thrown when returns report recordset is error.</exception>
        /// note: Value of the is zero-based, e.g. the first cell has index 0.
        string this[int Index] { get; }
    }
}
