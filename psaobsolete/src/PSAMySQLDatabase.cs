using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using MySqlConnector;

namespace psaobsolete
{
	/// <summary>
	/// Called with the SQL text before it is sent.
	/// </summary>
	public delegate void SQLQueryEvent(string sql);

	public class PSADatabaseException : Exception
	{
		public PSADatabaseException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// One connection to a MySQL server. The parameterless constructor connects to the panel's
	/// database named by the settings MySQL_DB_HOST, MySQL_DB_NAME, MySQL_DB_LOGIN and
	/// MySQL_DB_PASSWORD; the other to a server without choosing a database. Both connect at once,
	/// so open() is needed only after close().
	/// </summary>
	public class PSAMySQLDatabase : IDisposable
	{
		public const string MySQLProvider = "MySQL";

		MySqlConnection m_conn;
		long m_lastInsertedID;

		public event SQLQueryEvent OnSQLQueryEvent;
		public event SQLQueryEvent OnSQLExecEvent;

		public PSAMySQLDatabase()
			: this(psa.getInstance()["MySQL_DB_HOST"], psa.getInstance()["MySQL_DB_LOGIN"], psa.getInstance()["MySQL_DB_PASSWORD"], 3306, psa.getInstance()["MySQL_DB_NAME"])
		{
		}

		public PSAMySQLDatabase(string host, string login, string password, int port)
			: this(host, login, password, port, null)
		{
		}

		PSAMySQLDatabase(string host, string login, string password, int port, string database)
		{
			MySqlConnectionStringBuilder cs = new MySqlConnectionStringBuilder();
			cs.Server = host;
			cs.Port = (uint)port;
			cs.UserID = login;
			cs.Password = password;
			if (database != null)
				cs.Database = database;
			// Values come back as the server's text: no Guid, bool or pooled connections.
			cs.GuidFormat = MySqlGuidFormat.None;
			cs.TreatTinyAsBoolean = false;
			cs.AllowUserVariables = true;
			cs.Pooling = false;
			cs.SslMode = MySqlSslMode.None;
			m_conn = new MySqlConnection(cs.ConnectionString);
			open();
		}

		public void open()
		{
			if (m_conn.State == ConnectionState.Open)
				return;
			try
			{
				m_conn.Open();
			}
			catch (MySqlException ex)
			{
				throw new PSADatabaseException("Unable to connect to the database: " + ex.Message);
			}
		}

		public void close()
		{
			m_conn.Close();
		}

		public void Dispose()
		{
			m_conn.Dispose();
		}

		public string providerName()
		{
			return MySQLProvider;
		}

		/// <summary>
		/// A value made fit to stand between quotes in SQL; null stays null (an empty value there).
		/// </summary>
		public string escape(string value)
		{
			return value == null ? null : MySqlHelper.EscapeString(value);
		}

		public PSAMySQLRecordSet query(string sql)
		{
			if (OnSQLQueryEvent != null)
				OnSQLQueryEvent(sql);
			try
			{
				using (MySqlCommand cmd = new MySqlCommand(sql, m_conn))
				using (MySqlDataReader reader = cmd.ExecuteReader())
					return new PSAMySQLRecordSet(reader);
			}
			catch (MySqlException ex)
			{
				throw new PSADatabaseException(ex.Message + " in SQL: " + sql);
			}
		}

		public void execute(string sql)
		{
			if (OnSQLExecEvent != null)
				OnSQLExecEvent(sql);
			run(sql);
		}

		void run(string sql)
		{
			try
			{
				using (MySqlCommand cmd = new MySqlCommand(sql, m_conn))
				{
					cmd.ExecuteNonQuery();
					m_lastInsertedID = cmd.LastInsertedId;
				}
			}
			catch (MySqlException ex)
			{
				throw new PSADatabaseException(ex.Message + " in SQL: " + sql);
			}
		}

		/// <summary>
		/// The id that the last execute() gave a new row.
		/// </summary>
		public long lastInsertedID
		{
			get { return m_lastInsertedID; }
		}

		public void beginTrans()
		{
			run("START TRANSACTION");
		}

		public void commitTrans()
		{
			run("COMMIT");
		}

		public void rollbackTrans()
		{
			run("ROLLBACK");
		}

		/// <summary>
		/// A general setting of the panel from the table misc; null when it has none.
		/// </summary>
		public string getParam(string name)
		{
			using (MySqlCommand cmd = new MySqlCommand("SELECT val FROM misc WHERE param=@name", m_conn))
			{
				cmd.Parameters.AddWithValue("@name", name);
				try
				{
					return cmd.ExecuteScalar() as string;
				}
				catch (MySqlException ex)
				{
					throw new PSADatabaseException(ex.Message + " in SQL: " + cmd.CommandText);
				}
			}
		}
	}

	/// <summary>
	/// The rows of a query, read whole, each value as text (null for NULL). next() moves to the
	/// first row, then to each following one.
	/// </summary>
	public class PSAMySQLRecordSet : IDisposable
	{
		string[] m_columns;
		List<string[]> m_rows = new List<string[]>();
		int m_row = -1;

		internal PSAMySQLRecordSet(MySqlDataReader reader)
		{
			m_columns = new string[reader.FieldCount];
			for (int i = 0; i < m_columns.Length; i++)
				m_columns[i] = reader.GetName(i);
			while (reader.Read())
			{
				string[] row = new string[m_columns.Length];
				for (int i = 0; i < row.Length; i++)
					row[i] = toText(reader.GetValue(i), reader.GetDataTypeName(i));
				m_rows.Add(row);
			}
		}

		static string toText(object value, string type)
		{
			if (value is DBNull)
				return null;
			if (value is DateTime)
				return ((DateTime)value).ToString(type == "DATE" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
			if (value is byte[])
				return Encoding.UTF8.GetString((byte[])value);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public bool next()
		{
			if (m_row < m_rows.Count)
				m_row++;
			return m_row < m_rows.Count;
		}

		public string this[int index]
		{
			get { return m_rows[m_row][index]; }
		}

		public int Count
		{
			get { return m_rows.Count; }
		}

		public int columnCount
		{
			get { return m_columns.Length; }
		}

		public string getColumnName(int index)
		{
			return m_columns[index];
		}

		public string getItemByName(string name)
		{
			int index = Array.FindIndex(m_columns, c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
				throw new PSADatabaseException("No column " + name + " in the result");
			return this[index];
		}

		public bool isNull(int index)
		{
			return this[index] == null;
		}

		public bool isEmpty(int index)
		{
			return string.IsNullOrEmpty(this[index]);
		}

		public void close()
		{
			m_rows.Clear();
			m_row = -1;
		}

		public void Dispose()
		{
			close();
		}
	}
}
