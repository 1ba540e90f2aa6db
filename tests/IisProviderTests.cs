/*
 * Writes a site configuration into a temporary folder and points SystemRoot there, so that each
 * ServerManagerFactory created in a test reads and writes that file; Dispose puts the old
 * SystemRoot back and deletes the folder. xUnit makes a new instance for each test, so every test
 * starts from the same freshly written file. The tests map virtual paths to folders and back, find
 * the application or virtual directory above a path, and commit changed sections, including a
 * commit whose result is not well formed.
 */
using System;
using System.IO;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The IIS provider (002) over a site of its own: SystemRoot points at a folder of the test
	/// whose System32/inetsrv/config holds the applicationHost.config.
	/// </summary>
	public class IisProviderTests : IDisposable
	{
		const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
		/// <summary>
		/// Saved before the constructor overwrites it; an absent value is written back as an empty
		/// string.
		/// </summary>
		readonly object systemRoot = Registry.GetValue(Key, "SystemRoot", null);
		readonly string dir = Programs.TempDir();
		readonly string config;

		public IisProviderTests()
		{
			// Real folders under the site roots; www/pics exists so that it can be shown to be
			// hidden by the /pics virtual directory.
			foreach (string folder in new[] { "www/docs", "www/pics", "pictures", "shop/img" })
				Directory.CreateDirectory(Path.Combine(dir, folder));
			string configDir = Path.Combine(dir, "windows", "System32", "inetsrv", "config");
			Directory.CreateDirectory(configDir);
			config = Path.Combine(configDir, "applicationHost.config");
			// The root application maps / to www and /pics to pictures; the /shop application maps
			// its own root to shop.
			File.WriteAllText(config, $@"<configuration>
	<system.applicationHost>
		<sites>
			<site name=""example.com"" id=""1"">
				<application path=""/"">
					<virtualDirectory path=""/"" physicalPath=""{dir}/www"" />
					<virtualDirectory path=""/pics"" physicalPath=""{dir}/pictures"" />
				</application>
				<application path=""/shop"">
					<virtualDirectory path=""/"" physicalPath=""{dir}/shop"" />
				</application>
			</site>
		</sites>
	</system.applicationHost>
	<system.webServer>
		<defaultDocument enabled=""true""><files><add value=""index.html"" /></files></defaultDocument>
	</system.webServer>
</configuration>");
			Registry.SetValue(Key, "SystemRoot", Path.Combine(dir, "windows"));
		}

		public void Dispose()
		{
			Registry.SetValue(Key, "SystemRoot", systemRoot ?? "");
			Directory.Delete(dir, true);
		}

		[Fact]
		public void MapsVirtualPathsToFoldersAndBack()
		{
			using (ServerManagerFactory factory = ServerManagerFactory.create())
			{
				// /docs falls under the root application's / directory, so it becomes www/docs;
				// /shop/img/ resolves under /shop despite the trailing slash, and /missing, which
				// has no folder, gives null.
				Assert.Equal(Path.Combine(dir, "www", "docs"), factory.getPhysicalDirPathFromVirtual("example.com", "/docs"));
				Assert.Equal(Path.Combine(dir, "shop", "img"), factory.getPhysicalDirPathFromVirtual("example.com", "/shop/img/"));
				Assert.Equal(Path.Combine(dir, "pictures"), factory.getPhysicalDirPathFromVirtual("example.com", "/pics"));
				Assert.Null(factory.getPhysicalDirPathFromVirtual("example.com", "/missing"));

				Assert.Equal("/docs", factory.getVirtualDirPathFromPhysical("example.com", Path.Combine(dir, "www", "docs")));
				Assert.Equal("/shop/img", factory.getVirtualDirPathFromPhysical("example.com", Path.Combine(dir, "shop", "img")));
				Assert.Equal("/pics", factory.getVirtualDirPathFromPhysical("example.com", Path.Combine(dir, "pictures")));
				// www/pics is hidden by the virtual directory /pics, which maps elsewhere.
				Assert.Null(factory.getVirtualDirPathFromPhysical("example.com", Path.Combine(dir, "www", "pics")));
				// The temporary folder lies above every mapped folder, so it has no virtual path.
				Assert.Null(factory.getVirtualDirPathFromPhysical("example.com", dir));
			}
		}

		[Fact]
		public void FindsTheParentApplicationAndVirtualDirectoryOfAPath()
		{
			using (ServerManagerFactory factory = ServerManagerFactory.create())
			{
				// With false, an application whose path equals the given one is returned (/shop
				// for /shop); with true it is passed over, giving the root application.
				Assert.Equal("/shop", factory.getParentApplicationForPath("example.com", "/shop/img/a.png", false).Path);
				Assert.Equal("/shop", factory.getParentApplicationForPath("example.com", "/shop", false).Path);
				Assert.Equal("/", factory.getParentApplicationForPath("example.com", "/shop", true).Path);
				Assert.Equal("/", factory.getParentApplicationForPath("example.com", "/docs/a", false).Path);
				Assert.Null(factory.getParentApplicationForPath("no.such.site", "/docs", false));

				// Each path resolves to the nearest virtual directory or application root above
				// it; / has nothing above it and gives null.
				Assert.Equal("/pics", factory.getParentVirtualDirectoryPath("example.com", "/pics/2020"));
				Assert.Equal("/shop", factory.getParentVirtualDirectoryPath("example.com", "/shop/img/a"));
				Assert.Equal("/", factory.getParentVirtualDirectoryPath("example.com", "/docs"));
				Assert.Null(factory.getParentVirtualDirectoryPath("example.com", "/"));
			}
		}

		[Fact]
		public void CommitsAChangedSectionThatReadsBack()
		{
			using (ServerManagerFactory factory = ServerManagerFactory.create())
			{
				// Three sections are changed in one session and committed once; the second factory
				// reads the file anew, so its checks show what commit wrote.
				factory.getDefaultDocumentSection("example.com/shop").files.Add("default.aspx");
				factory.getGlobalDefaultDocumentSection().enabled = false;
				factory.getGlobalHandlerSection().setAccessPolicyFlag(AccessPolicyAttribute.Read | AccessPolicyAttribute.Script, true);
				factory.commit();
			}
			using (ServerManagerFactory factory = ServerManagerFactory.create())
			{
				// The shop section holds exactly one entry, the added one.
				Assert.Equal("default.aspx", Assert.Single(factory.getDefaultDocumentSection("example.com/shop").files).file);
				DefaultDocumentSection global = factory.getGlobalDefaultDocumentSection();
				// Turning the global section off keeps its index.html list.
				Assert.False(global.enabled);
				Assert.Equal("index.html", global.files[0].file);
				HandlerSection handlers = factory.getGlobalHandlerSection();
				// Only Read and Script were set, so Write stays off.
				Assert.True(handlers.getAccessPolicyFlag(AccessPolicyAttribute.Script));
				Assert.False(handlers.getAccessPolicyFlag(AccessPolicyAttribute.Write));
			}
		}

		[Fact]
		public void CommitPutsBackThePreviousFileWhenTheResultIsNotWellFormed()
		{
			// Kept so that the file can be compared byte for byte after the failed commit.
			byte[] before = File.ReadAllBytes(config);
			using (ServerManagerFactory factory = ServerManagerFactory.create())
			{
				// IIS writes values as given; a control character makes the file unreadable.
				factory.getGlobalDefaultDocumentSection().files.Add("index\u0001.html");
				Exception e = Assert.Throws<Exception>(() => factory.commit());
				Assert.Equal("applicationHost.config file corruption detected.", e.Message);
			}
			// After the failure the file is back as it was, the broken result is kept beside it as
			// .corrupted, and no .bak file is left in the folder.
			Assert.Equal(before, File.ReadAllBytes(config));
			Assert.True(File.Exists(config + ".corrupted"));
			Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(config), "*.bak"));
		}
	}
}
