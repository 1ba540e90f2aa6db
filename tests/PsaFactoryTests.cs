/*
 * Exercises the panel's database handle and settings end to end: placeholder substitution and
 * escaping in query and execute, recovery after the server drops the session, string and DWORD
 * settings in the registry, and a password encryption round trip. Tests that create rows or
 * registry values remove them in finally blocks, so a rerun starts from the same state.
 */
using System;
using PsaFactory;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The panel's settings and database as the dump agents reach them, through Psafactory: the
	/// registry and the MariaDB database of this checkout (both made by stubs/setup).
	/// </summary>
	public class PsaFactoryTests
	{
		/// <summary>
		/// The reconnect test depends on this property returning the handle whose session it kills.
		/// </summary>
		static IPSADatabase Db => Psafactory.psa.db;

		/// <summary>
		/// Returns the server's id for the session behind Db, or null when no row comes back.
		/// </summary>
		static string ConnectionId()
		{
			using (IPSARecordset rs = Db.query("SELECT CONNECTION_ID()"))
				return rs.next() ? rs[0] : null;
		}

		[Fact]
		public void PlaceholdersTakeEscapedValuesInQueryAndExecute()
		{
			string name = "test-" + Guid.NewGuid().ToString("N");
			// A single quote, double quotes, a backslash and a '?' round-trip only if values are
			// escaped and substituted text is not scanned again for placeholders.
			string value = "it's \"quoted\", back\\slashed and asks?";
			string executed = null;
			// The handler keeps the SQL text that execute reports, so the test can see that the
			// name was substituted.
			OnQueryEvent onExec = sql => executed = sql;
			Db.OnSqlExec += onExec;
			try
			{
				// The value, with its '?', fills the first placeholder; the name still the second.
				Db.execute("REPLACE misc SET val='?', param='?'", value, name);
				Assert.Contains(name, executed);

				// The second placeholder is unquoted and takes an int, and comparing LENGTH(val)
				// checks that the stored text was not altered.
				using (IPSARecordset rs = Db.query("SELECT param, val FROM MISC WHERE param='?' AND LENGTH(val) = ?", name, value.Length))
				{
					Assert.Equal(1, rs.Count);
					Assert.True(rs.next());
					Assert.Equal(value, rs.getItemByName("val"));
					Assert.False(rs.next());
				}
				Assert.Equal(value, Db.getParam(name));
				// A placeholder with no argument to fill it makes query throw FormatException.
				Assert.Throws<FormatException>(() => Db.query("SELECT val FROM misc WHERE param='?'"));
			}
			finally
			{
				Db.OnSqlExec -= onExec;
				Db.execute("DELETE FROM misc WHERE param='?'", name);
			}
			// getParam gives null once the row is gone.
			Assert.Null(Db.getParam(name));
		}

		[Fact]
		public void QueryAndExecuteReconnectWhenTheConnectionIsLost()
		{
			// KILL from a second PSADatabase ends Db's session, so the INSERT must reconnect, and
			// a different id proves it did.
			string first = ConnectionId();
			using (IPSADatabase other = new PSADatabase())
				other.execute("KILL ?", first);
			string name = "test-" + Guid.NewGuid().ToString("N");
			Db.execute("INSERT INTO misc (param, val) VALUES ('?', 'x')", name);
			string second = ConnectionId();
			Assert.NotEqual(first, second);

			// The second kill checks that query reconnects as well as execute.
			using (IPSADatabase other = new PSADatabase())
				other.execute("KILL ?", second);
			using (IPSARecordset rs = Db.query("SELECT val FROM misc WHERE param='?'", name))
				Assert.True(rs.next() && rs[0] == "x");
			Db.execute("DELETE FROM misc WHERE param='?'", name);
		}

		[Fact]
		public void SettingsAreReadAndWritten()
		{
			try
			{
				Psafactory.psa.setConfig("TestSetting", "a value");
				Assert.Equal("a value", Psafactory.psa.getConfig("TestSetting"));
				Psafactory.psa.set_ConfigDWORD("TestNumber", 42);
				Assert.Equal(42, Psafactory.psa.get_ConfigDWORD("TestNumber"));
				Assert.Equal("42", Psafactory.psa.getConfig("TestNumber"));
			}
			finally
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Zalnotor\PSA Config\Config", true))
				{
					// With false, DeleteValue does not throw if a failed set never wrote the
					// value.
					key.DeleteValue("TestSetting", false);
					key.DeleteValue("TestNumber", false);
				}
			}

			Assert.Null(Psafactory.psa.getConfig("NoSuchSetting"));
			// A missing string setting reads as null, but a missing DWORD throws.
			Assert.ThrowsAny<Exception>(() => Psafactory.psa.get_ConfigDWORD("NoSuchSetting"));
			Assert.Null(Psafactory.psa.ComponentVersionInfo("NoSuchComponent"));
			Assert.Equal("12.0.18", Psafactory.psa.BuildVersion);
		}

		[Fact]
		public void PasswordsAreStoredEncrypted()
		{
			string encrypted = Psafactory.psa.EncryptPassword("pa$$ wörd");
			Assert.DoesNotContain("pa$$", encrypted);
			// The space and the non-ASCII letter must survive the round trip.
			Assert.Equal("pa$$ wörd", Psafactory.psa.DecryptPassword(encrypted));
			Assert.Equal("", Psafactory.psa.EncryptPassword(""));
		}
	}
}
