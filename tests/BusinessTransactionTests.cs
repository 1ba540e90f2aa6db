/*
 * Tests two parts of the program against real state: transaction items that copy, back up and
 * remove files in a fresh temporary folder, and the mail provider proxy, whose features follow
 * registry values under HKLM. The transaction tests queue items on a Transaction and call Commit
 * once. They then compare file contents and the sorted list of names left in the folder. The proxy
 * test rewrites two registry values, reads them through new proxies and puts the earlier values
 * back in a finally block.
 */
using System;
using System.IO;
using Microsoft.Win32;
using psainterfaces.Base;
using welraria;
using Xunit;

namespace Tests
{
	/// <summary>
	/// welraria's transactions with the file items that 036 queues in them, on files of a test
	/// folder.
	/// </summary>
	public class BusinessTransactionTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so every test works in a folder of its own.
		/// </summary>
		readonly string dir = Programs.TempDir();

		string FileWith(string name, string text)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		string[] Files()
		{
			// The bare names are sorted so the assertions compare a fixed order, whatever order
			// the directory listing returns.
			string[] names = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
			Array.Sort(names);
			return names;
		}

		[Fact]
		public void CommitRunsItemsByLevelAndInOrderWithinALevel()
		{
			// local.cf starts as "old" and template.cf as "new"; the empty temp file is queued as
			// a temp item below.
			string config = FileWith("local.cf", "old"), template = FileWith("template.cf", "new"), temp = FileWith("temp", "");
			string copy = Path.Combine(dir, "copy.cf"), second = Path.Combine(dir, "second.cf");
			var trans = new Transaction();
			new CopyFileTransactionItem(trans, config, copy, false, TransactionPhase.COMMIT, -1);
			new CopyFileTransactionItem(trans, copy, second, false, TransactionPhase.COMMIT, -1);
			// This item is queued last but at level -5, so it must run before the two -1 copies.
			// Only then does local.cf hold "new" when it is copied to copy.cf and on to second.cf,
			// which the first assertion checks.
			new CopyFileTransactionItem(trans, template, config, true, TransactionPhase.COMMIT, -5);
			new BackupFileTransactionItem(trans, config);
			new TempFileTransactionItem(trans, temp);

			trans.Commit();

			Assert.Equal("new", File.ReadAllText(second));
			// After a successful commit no backup file is left, and the temp file is gone.
			Assert.Equal(new[] { "copy.cf", "local.cf", "second.cf", "template.cf" }, Files());
		}

		[Fact]
		public void FailingItemRollsBackAndTheBackedUpFileIsBack()
		{
			string config = FileWith("local.cf", "old"), template = FileWith("template.cf", "new");
			var trans = new Transaction();
			new BackupFileTransactionItem(trans, config);
			// 036's phase names: Execute is OK, Commit is COMMIT.
			new CopyFileTransactionItem(trans, template, config, true, TransactionPhase.Execute, 0);
			// Its source never exists, so this item throws and makes Commit fail.
			new CopyFileTransactionItem(trans, Path.Combine(dir, "missing.cf"), Path.Combine(dir, "user_prefs"), false, TransactionPhase.Commit, 0);

			Assert.Throws<FileNotFoundException>(() => trans.Commit());

			// Rollback put the backed-up "old" text back into local.cf, created no user_prefs and
			// left no backup file behind.
			Assert.Equal("old", File.ReadAllText(config));
			Assert.Equal(new[] { "local.cf", "template.cf" }, Files());
		}
	}

	/// <summary>
	/// DisableParallelization keeps xUnit from running this collection alongside any other, since
	/// the registry values it changes are machine-wide.
	/// </summary>
	[CollectionDefinition("Mail provider settings", DisableParallelization = true)]
	public class MailProviderSettings
	{
	}

	/// <summary>
	/// MailProviderProxy on the mail server's stand-in, whose settings the test changes for a while
	/// (no other test runs meanwhile).
	/// </summary>
	[Collection("Mail provider settings")]
	public class MailProviderProxyTests
	{
		const string Key = @"SOFTWARE\Stand-ins\Mail Provider";

		/// <summary>
		/// Writes a value under HKLM, or deletes it for null, and returns the previous value (null
		/// if there was none). Passing that result back later restores the exact earlier state,
		/// including the value's absence.
		/// </summary>
		static string Set(string name, string value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
			{
				string old = (string)key.GetValue(name);
				if (value == null)
					key.DeleteValue(name, false);
				else
					key.SetValue(name, value);
				return old;
			}
		}

		[Fact]
		public void FeaturesAndSpamFilterConfigFollowTheServersSettings()
		{
			// The old values are kept for the finally block; SpamFilterConfigFile is removed so
			// the empty-path case can be checked.
			string features = Set("Features", "LISTEN_PORTS"), config = Set("SpamFilterConfigFile", null);
			try
			{
				using (var proxy = MailProviderProxy.MailProviderProxy.getMailProvider())
				{
					Assert.True(proxy.hasFeature(PSA.mailmng.MailProviderFeature.LISTEN_PORTS));
					Assert.False(proxy.hasFeature(PSA.mailmng.MailProviderFeature.IPV6));
					Assert.False(proxy.hasFeature(PSA.mailmng.MailProviderFeature.SpamFilters));
				}
				// With the value absent, the site configs file comes back as an empty string.
				Assert.Equal("", MailProviderProxy.MailProviderProxy.SpamFilterSiteConfigsFile());

				// In a comma-separated list both names count as features, and LISTEN_PORTS, no
				// longer listed, stops counting.
				Set("Features", "SpamFilters, IPV6");
				Set("SpamFilterConfigFile", "/etc/local.cf");
				// A new proxy is taken after the change.
				using (var proxy = MailProviderProxy.MailProviderProxy.getMailProvider())
				{
					Assert.False(proxy.hasFeature(PSA.mailmng.MailProviderFeature.LISTEN_PORTS));
					Assert.True(proxy.hasFeature(PSA.mailmng.MailProviderFeature.IPV6));
					Assert.True(proxy.hasFeature(PSA.mailmng.MailProviderFeature.SpamFilters));
				}
				Assert.Equal("/etc/local.cf", MailProviderProxy.MailProviderProxy.SpamFilterSiteConfigsFile());
			}
			finally
			{
				// This runs even if an assertion failed; a null old value deletes the value again.
				Set("Features", features);
				Set("SpamFilterConfigFile", config);
			}
		}
	}
}
