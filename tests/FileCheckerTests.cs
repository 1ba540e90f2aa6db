/*
 * Builds a temporary product tree in which thirteen package lists each name one file with its MD5
 * hash, then runs filechecker with --check, PRODUCT_ROOT_D pointing at that tree through
 * Programs.Registry. The three cases check the exit code and summary for an intact tree (0), one
 * missing plus one altered file (1), and no PRODUCT_ROOT_D at all (102).
 */
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace Tests
{
	public class FileCheckerTests
	{
		/// <summary>
		/// Thirteen names, one file each, which is why an intact tree reports nCheckedFiles 13.
		/// </summary>
		static readonly string[] Lists =
		{
			"zalnotor-control-panel", "zalnotor-core", "zalnotor-db-upgrader", "zalnotor-l10n",
			"zalnotor-locale-base-en-US", "zalnotor-nssm", "zalnotor-release", "zalnotor-repair-kit",
			"zalnotor-startup", "zalnotor-ui-library", "panel-desktop-msi", "zalnotor-backend-msi",
			"zalnotor-engine-msi",
		};

		/// <summary>
		/// BitConverter gives uppercase byte pairs joined by dashes; dropping the dashes and
		/// lowercasing yields the 32-character hex form that the list lines carry.
		/// </summary>
		static string Md5(string file)
		{
			using (var md5 = MD5.Create())
				return System.BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
		}

		/// <summary>
		/// A product tree in which every list names one file in a subfolder, by a backslashed path.
		/// </summary>
		static string GoodTree()
		{
			string root = Programs.TempDir();
			foreach (string name in Lists)
			{
				string dir = Path.Combine(root, "admin", name);
				Directory.CreateDirectory(Path.Combine(dir, "lib"));
				File.WriteAllText(Path.Combine(dir, "lib", "file.txt"), "content of " + name);
				// Each line of admin/<name>/<name>-package.list is the quoted path relative to the
				// list's folder, with a backslash separator, then a space and the hash.
				File.WriteAllText(Path.Combine(dir, name + "-package.list"),
					"\"lib\\file.txt\" " + Md5(Path.Combine(dir, "lib", "file.txt")) + "\n");
			}
			return root;
		}

		[Fact]
		public void GoodTreePasses()
		{
			var (code, output) = Programs.Run("filechecker", Programs.Registry("PRODUCT_ROOT_D", GoodTree()), "--check");
			Assert.Equal(0, code);
			Assert.Contains("\"nCheckedFiles\":13", output);
			Assert.Contains("Missing or corrupted files were not found.", output);
		}

		[Fact]
		public void MissingAndCorruptFilesGiveOne()
		{
			string root = GoodTree();
			// The deletion counts as the one missing file, and the appended text changes the other
			// file's hash so that it counts as the one corrupted file.
			File.Delete(Path.Combine(root, "admin", "zalnotor-core", "lib", "file.txt"));
			File.AppendAllText(Path.Combine(root, "admin", "zalnotor-l10n", "lib", "file.txt"), "changed");
			var (code, output) = Programs.Run("filechecker", Programs.Registry("PRODUCT_ROOT_D", root), "--check");
			Assert.Equal(1, code);
			Assert.Contains("\"nMissingFiles\":1", output);
			Assert.Contains("\"nCorruptedFiles\":1", output);
		}

		[Fact]
		public void NoProductRootGives102()
		{
			// Only HTTPD_VHOSTS_D is given, so PRODUCT_ROOT_D cannot be read.
			var (code, output) = Programs.Run("filechecker", Programs.Registry("HTTPD_VHOSTS_D", "/tmp"), "--check");
			Assert.Equal(102, code);
			Assert.Contains("Cannot read PRODUCT_ROOT_D", output);
		}
	}
}
