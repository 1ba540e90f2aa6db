/*
 * Profiling events are appended to a file, one JSON-style array per line. Constructing an Action
 * starts its stopwatch and logs a begin line. Disposing it logs the elapsed milliseconds. Both go
 * through Singleton<ProfLogger>.Instance, so Init must set a filename first, or nothing is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ixvarel.ProfLogger
	{
	public class ProfLogger
		{
		private ProfLogger()
			{
			}

		public void Init(string filename, string component)
			{
			Filename = filename;
			this.component = component;
			}

		public void LogBegin(Action action)
			{
			// With null descriptions the line looks like ["comp", "Main", "", ""].
			serializeToJson(this.component, action.Type, action.ShortDesc, action.LongDesc);
			}

		public void LogEnd(Action action)
			{
			// The end line holds only the number, for example [152], so it pairs with its begin
			// line only by position in the file.
			serializeToJson(action.Stopwatch.ElapsedMilliseconds);
			}

		public string Filename { get; private set; }

		private void serializeToJson(params object[] values)
			{
			// An empty or blank filename turns every call into a no-op.
			if (string.IsNullOrWhiteSpace(Filename)) {
				return;
				}

			var l = new List<string>();
			foreach (var o in values) {
				if (o == null) {
					l.Add("\"\"");
					continue;
					}

				if (o is string) {
					// Backslashes are doubled before quotes are escaped, so the backslashes added
					// for quotes are not doubled again.
					l.Add(string.Format("\"{0}\"", ((string)o).Replace("\\", "\\\\").Replace("\"", "\\\"")));
					continue;
					}

				if (o is Enum) {
					l.Add(string.Format("\"{0}\"", o.ToString()));
					continue;
					}

				l.Add(o.ToString());
				}

			// The lock keeps lines appended through this instance from interleaving.
			lock (this.lockObject) {
				File.AppendAllText(Filename, "[" + string.Join(", ", l) + "]" + Environment.NewLine);
				}
			}

		private string component;
		private object lockObject = new object();
		}

		public class Action : IDisposable
			{
			public Action(ActionType type)
				: this(type, null, null)
				{
				}

			public Action(ActionType type, string shortDesc)
				: this(type, shortDesc, null)
				{
				}

			public Action(ActionType type, string shortDesc, string longDesc)
				{
				this.Stopwatch = new Stopwatch();
				this.Stopwatch.Start();

				this.Type = type;
				this.ShortDesc = shortDesc;
				this.LongDesc = longDesc;

				Singleton<ProfLogger>.Instance.LogBegin(this);
				}

			public ActionType Type { get; private set; }

			public string ShortDesc { get; private set; }

			public string LongDesc { get; private set; }

			public Stopwatch Stopwatch { get; private set; }

			public void Dispose()
				{
				this.Stopwatch.Stop();
				Singleton<ProfLogger>.Instance.LogEnd(this);
				}

			~Action()
				{
				// A stopped stopwatch means Dispose already ran, so no second end line is written.
				if (this.Stopwatch.IsRunning) {
					this.Dispose();
					}
				}
			}

		public enum ActionType : byte
			{
			Unknown = 0,
			Main,
			BackupReseller,
			BackupCustomer,
			BackupSubscription,
			BackupAdmin,
			BackupServerSettings,
			PackContent,
			ExecUtil,
			BackupDatabase,

			// The names the dump agents give the same actions.
			Reseller = BackupReseller,
			Client = BackupCustomer,
			Domain = BackupSubscription,
			AT_DUMP_ADMIN = BackupAdmin,
			AT_DUMP_SERVER_SETTINGS = BackupServerSettings,
			}
	}
