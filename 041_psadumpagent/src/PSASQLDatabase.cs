/*
 * Wraps the panel database from Psafactory.psa for queries and commands, writing SQL text and
 * elapsed time as trace entries. The IPSADatabase is held in a static field, fetched on first use
 * and shared by every wrapper. Its SQL text events go to the wrapper whose getter fetched it
 * first. Query results come back as PSASQLRecordSet, which reads rows by index or column name and
 * closes on Dispose.
 */
using System;
using PsaFactory;
using System.Runtime.InteropServices;

namespace psadumpagent
{
	/// <summary>
	/// Summary description for PSASQLDatabase.
	/// </summary>
	public class PSASQLDatabase
	{	
		private CommonEnv m_env;

		// kernel32's GetTickCount, which Mono lacks.
		static uint GetTickCount() { return (uint)Environment.TickCount; }

		internal PSASQLDatabase(CommonEnv env)
		{
			m_env = env;
		}
	
		private CommonEnv Env
		{
			get
			{
				return this.m_env;
			}
		}

		private static IPSADatabase m_db;

		private IPSADatabase db
		{
			get
			{
				if(m_db == null)
				{
					m_db = Psafactory.psa.db;
					
					m_db.OnSqlExec += new OnQueryEvent(onSQLExecEvent); 
					m_db.OnQuery += new OnQueryEvent(onSQLQueryEvent); 
				}
				return m_db;
			}
		}
		
		private void onSQLExecEvent(string sql)
		{
			Env.addTrace("Exec SQL", sql);
		}

		private void onSQLQueryEvent(string sql)
		{
			Env.addTrace("query SQL", sql);
		}

		public PSASQLRecordSet query(string queryStr, params object[] parameters)
		{
			uint dwStartTime = GetTickCount();
			IPSARecordset rs = db.query(queryStr, parameters);
			uint dwFinalTime = GetTickCount();
			// Tick counts 1000 and 1250 give 250 ms. If the later count is not larger, the
			// operands are swapped.
			Env.addTrace(string.Format("Last query time:{0} ms", (dwFinalTime > dwStartTime) ? (dwFinalTime - dwStartTime) : (dwStartTime - dwFinalTime)));
			return new PSASQLRecordSet(rs);
		}

		public void execute(string queryStr, params object[] parameters)
		{
			uint dwStartTime = GetTickCount();
			db.execute(queryStr, parameters);
			uint dwFinalTime = GetTickCount();
			Env.addTrace(string.Format("Last query time:{0} ms", (dwFinalTime > dwStartTime) ? (dwFinalTime - dwStartTime) : (dwStartTime - dwFinalTime)));
		}

		public string escape(string value)
		{
			return db.escapeValue(value);
		}
 	}

    public class PSASQLRecordSet : IDisposable
	{
        private IPSARecordset m_rs;

		internal PSASQLRecordSet(IPSARecordset rs)
		{
            this.m_rs = rs;
		}

		private void close()
		{
			this.m_rs.close();
		}

		public bool next()
		{
			return this.m_rs.next();
		}

        public bool isNull(int index)
        {
            return this.m_rs.isNull(index);
        }

		public string this[int Index]
		{
			get
			{
                return this.m_rs.getItem(Index);
			}
		}

		public string this[string name]
		{
			get
			{
				return this.m_rs.getItemByName(name);
			}
		}

        /// <summary>
        /// Convert.ToInt32 turns a null column value into 0.
        /// </summary>
        public int getInt32(string name)
        {
            return Convert.ToInt32(this[name]);
        }

		public T getEnum<T>(string name)
        {
            // Parses case-insensitively, so "active" matches a member named Active.
            return (T)Enum.Parse(typeof(T), this[name], true);
		}
		#region IDisposable Members

		public void Dispose()
		{
			this.close();
		}

		#endregion
	}
}
