/*
 * Carries an exception to error and warning handlers. A handler sets Canceled to mark the
 * exception handled, which makes Logger stop calling further handlers and not rethrow.
 */
using System;


namespace ForeignMigratorCore.Logger
{
	/// <summary>
	/// Summary description for ErrorEventArgs.
	/// </summary>
	[Serializable]
	public class ErrorEventArgs: EventArgs
	{
		private Exception		m_error;
		private bool			m_canceled;

		public Exception Error
		{
			get { return m_error; }
		}
		public bool Canceled
		{
			get { return m_canceled; }
			set { m_canceled = value; }
		}
		public ErrorEventArgs(Exception error)
		{
			m_error = error;
		}
	}

	#region ErrorEventHandler
	public delegate void ErrorEventHandler(object sender, ErrorEventArgs args);
	#endregion
}
