using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
	/// <summary>
	/// mssqldump as its caller starts it. No SQL Server runs here, so a dump ends at the connection.
	/// </summary>
	public class MsSqlDumpTests
	{
		[Fact]
		public void HelpListsTheOptions()
		{
			var (exitCode, output) = Programs.Run("mssqldump", null, "--help");
			Assert.Equal(0, exitCode);
			Assert.Contains("--format=native|script|nativelocal|nativeifpossible", output);
		}

		[Fact]
		public void MissingOptionOrUnknownFormatEndsWithOne()
		{
			var (exitCode, output) = Programs.Run("mssqldump", null, "--host=127.0.0.1", "--user=sa", "--database=db");
			Assert.Equal(1, exitCode);
			Assert.Contains("--format", output);
			(exitCode, output) = Programs.Run("mssqldump", null, "--format=Native");
			Assert.Equal(1, exitCode);
			Assert.Contains("Invalid dump format: Native", output);
		}

		/// <summary>
		/// The dump is logged in the session, the connection fails with the SQL error printed; the
		/// result file is written only after a dump that returns. The code's connect timeout is at
		/// least 60 s, for which SqlClient retries.
		/// </summary>
		[Fact]
		public void RefusedConnectionEndsWithOneAndTheSessionLog()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			string session = Programs.TempDir();
			Environment.SetEnvironmentVariable("USER_PASSWORD", "pw");
			try
			{
				var (exitCode, output) = Programs.Run("mssqldump", null, "--host=127.0.0.1," + port, "--user=sa", "--database=db1",
					"--format=script", "--file=" + Path.Combine(session, "db1.dump"), "--session-path=" + session);
				Assert.Equal(1, exitCode);
				Assert.Contains("Error Number:", output);
				Assert.Contains("Dump MS SQL database 'db1' of '127.0.0.1," + port + "' as a script", File.ReadAllText(Path.Combine(session, "psadump.log")));
				Assert.False(File.Exists(Path.Combine(session, "mssqldump.result")));
			}
			finally
			{
				Environment.SetEnvironmentVariable("USER_PASSWORD", null);
				Directory.Delete(session, true);
			}
		}
	}
}
