using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Data;

namespace ixvarel.Logger
{
/// <summary>
/// It is base class for all memory log writer class.
/// </summary>
/// <remarks>
/// This class stores log messages in memory.
/// </remarks>
public abstract class MemoryLogWriter : AbstractLogWriter, IDisposable
{
	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="name">Log-file name</param>
	public MemoryLogWriter(string name) : base(name)
	{
		m_storage = CreateStorage();
	}

	/// <summary>
	/// Clears log storage.
	/// </summary>
	public void Clear()
	{
		if(m_storage != null) {
			// Clear log storage.
			m_storage.Clear();
		}
	}

	/// <summary>
	/// Selects log data.
	/// </summary>
	/// <param name="level">A log-level of log data.</param>
	/// <param name="start">A time of log's start.</param>
	/// <param name="finish">A time of log's finish.</param>
	/// <returns>An array of log data.</returns>
	public LogData[] Select(byte level, DateTime start, DateTime finish)
	{
		string filter;
		// A level of 0 means any level; otherwise the filter matches exactly one level value, not
		// a combination of flags.
		if(level == 0) {
			// Dates are formatted with the invariant culture because DataTable filter expressions
			// read #...# dates that way whatever the current culture.
			filter = string.Format(SELECT_FORMAT,
				start.ToString(CultureInfo.InvariantCulture),
				finish.ToString(CultureInfo.InvariantCulture));
		} else {
			filter = string.Format(SELECT_WITHLEVEL_FORMAT,
				level,
				start.ToString(CultureInfo.InvariantCulture),
				finish.ToString(CultureInfo.InvariantCulture));
		}
		return RowToLogData(m_storage.Select(filter));
	}

	/// <summary>
	/// Extracts all saved log data.
	/// </summary>
	/// <returns>An array of log data.</returns>
	/// <remarks>
	/// This method will remove all log data from memory storage.
	/// </remarks>
	public LogData[] ExtractAll()
	{
		// Array of all rows.
		DataRow[] rows = (DataRow[])(new ArrayList(m_storage.Rows).ToArray(typeof(DataRow)));
		// Convert rows to log data.
		LogData[] result = RowToLogData(rows);
		// Delete all rows from storage.
		foreach(DataRow row in rows) {
			m_storage.Rows.Remove(row);
		}
		return result;
	}

	///////////////////////////////////////////////////////////////////////////
	#region private

	private class Columns 
	{
		/// <summary>
		/// Name of column in DataTable for storing time-stamp value.
		/// </summary>
		public const string m_Timestamp = "timestamp";
		/// <summary>
		/// Name of column in DataTable for log-level value.
		/// </summary>
		public const string m_Level = "level";
		/// <summary>
		/// Name of column in DataTable for log-level value.
		/// </summary>
		public const string m_Level_str = "level_str";
		/// <summary>
		/// Name of column in DataTable for log-message value.
		/// </summary>
		public const string m_Message = "message";
		/// <summary>
		/// Name of column in DataTable for log-details value.
		/// </summary>
		public const string m_Details = "details";
	}

	protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
	{
		// Ignore empty log strings.
		if(message == null && details == null) return;
		// If only one of message and details is null this line throws, and Log swallows the
		// exception, so such entries are dropped.
		if(message.Length==0 && details.Length==0) return;

		// Values must follow the column order set in CreateStorage: timestamp, level, level_str,
		// message, details.
		DataRow row = m_storage.Rows.Add(new object[] { date, (byte)level, level.ToString(), message, details });
		// Accepting the row at once leaves it Unchanged, so a later Delete removes it from Rows
		// instead of keeping it as Deleted.
		row.AcceptChanges();

		CheckOnFullStorageLoading();
	}

	public void Dispose()
	{
		if(m_storage != null) {
			m_storage.Dispose();
			m_storage = null;
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Checks number of log rows on maximum and deletes oldly written rows.
	/// </summary>
	private void CheckOnFullStorageLoading()
	{
		// Check on max. row numbers.
		if(m_storage.Rows.Count >= m_maxRowCount) {
			try {
				// Ignores all row-related events.
				// This feature avoid row validation before delete.
				// All schema of table must be correct.
				// So, we can ignore all events on row manipulations.
				m_storage.BeginLoadData();
				// Delete oldly written rows.
				DataRowCollection rows = m_storage.Rows;
				// When the table reaches 50000 rows, indices 5000 down to 0 are deleted, i.e. 5001
				// oldest rows, leaving 44999.
				int endIndex = Math.Min(m_deleteRowCount, (rows.Count-1));
				// Deleting from the highest index down keeps the lower indices valid while rows
				// are removed.
				for(int rowId = endIndex; rowId >= 0; rowId--) {
					DataRow row = rows[rowId];
					row.Delete();
					row.AcceptChanges();
				}
			} finally {
				m_storage.EndLoadData();
			}
		}
	}

	private static readonly int m_maxRowCount = 50000; // Max. of log rows.
	private static readonly int m_deleteRowCount = m_maxRowCount/10; // Number of rows to delete when limit of max. row count is reached.
	private static readonly string SELECT_FORMAT = "timestamp >= #{0}# and timestamp <= #{1}#";
	private static readonly string SELECT_WITHLEVEL_FORMAT = "level = {0} and timestamp >= #{1}# and timestamp <= #{2}#";

	private DataTable m_storage = null;

	/// <summary>
	/// Converts an array of rows to an array of log data.
	/// </summary>
	/// <param name="rows">An array of DataRow.</param>
	/// <returns>An array of log data.</returns>
	private static LogData[] RowToLogData(DataRow[] rows)
	{
		if(rows == null || rows.Length == 0) {
			return new LogData[] {};
		}
		int len = rows.Length;
		LogData[] result = new LogData[len];
		for(int idx = 0; idx < len; idx++) {
			result[idx] = dataRowTologData(rows[idx]);
		}
		return result;
	}

	/// <summary>
	/// Converts datarow to log data.
	/// </summary>
	/// <param name="dataRow">A datarow.</param>
	/// <returns>Log data object.</returns>
	private static LogData dataRowTologData(DataRow dataRow)
	{
		return new LogData(
			(LogLevel)dataRow["level"],
			(string)dataRow["message"],
			dataRow.IsNull("details") ? null : (string)dataRow["details"],
			(DateTime)dataRow["timestamp"]
			);
	}

	/// <summary>
	/// Creates table for log storage.
	/// </summary>
	private static DataTable CreateStorage()
	{
		DataTable table = new DataTable();
		DataColumn column = null;

		// Adds timestamp column.
		column = table.Columns.Add(Columns.m_Timestamp, typeof(DateTime));
		column.AllowDBNull = false;

		// Adds logLevel column.
		column = table.Columns.Add(Columns.m_Level, typeof(byte));
		column.AllowDBNull = false;

		// Adds logLevel string column.
		column = table.Columns.Add(Columns.m_Level_str, typeof(string));
		column.AllowDBNull = false;

		// Adds message column.
		column = table.Columns.Add(Columns.m_Message, typeof(string));
		column.AllowDBNull = true;

		// Adds details column.
		column = table.Columns.Add(Columns.m_Details, typeof(string));
		column.AllowDBNull = true;

		return table;
	}

	#endregion
	///////////////////////////////////////////////////////////////////////////
}

/// <summary>
/// MemoryLogWriter class for logging of 'trace' level messages.
/// </summary>
/// <remarks>
/// This log writer cannot write 'admin' level logs.
/// </remarks>
public class TraceMemoryLogWriter : MemoryLogWriter
{
	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="name">Log-file name</param>
	public TraceMemoryLogWriter(string name) : base(name)
	{
	}

	protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
	{
		// Takes every level except Admin, so Admin entries go only to AdminMemoryLogWriter.
		return level != LogLevel.Admin;
	}
}

/// <summary>
/// MemoryLogWriter class for logging of 'admin' level messages.
/// </summary>
/// <remarks>
/// This log writer can write only 'admin' level logs.
/// </remarks>
public class AdminMemoryLogWriter : MemoryLogWriter
{
	/// <summary>
	/// Constructor.
	/// </summary>
	/// <param name="name">Log-file name</param>
	public AdminMemoryLogWriter(string name) : base(name)
	{
	}

	protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
	{
		// Takes only Admin entries, the counterpart of TraceMemoryLogWriter.
		return level == LogLevel.Admin;
	}
}
}
