/*
 * Writes directory listings of a site's virtual host and error documents and adds them to the dump
 * as incremental content, user-data and error_docs. A listing is a temporary text file with one
 * tab-separated line per entry: relative path, type, size, modification time and order number. It
 * is made by walking the directory recursively, optionally under the system user's account.
 * AddDomainVhost passes each listing together with the previous index and increment file to the
 * base class, then registers the new index files with the file-system creator. A static map
 * records each domain's user-data cid by domain name across all builder instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ixvarel;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
	/// <summary>
	/// Responsible for adding objects with virtual hosting content metadata (cid_user-data, cid_error-docs) to .pmd file
	/// </summary>
	public class VHostContentBuilder : ContentBuilder
	{
		/// <summary>
		/// Store for domain vhosts content. It is necessary for sub-domains of the domain to share Cid object representing domain vhosts dir content.
		/// </summary>
		static Dictionary<string, DomainContent> s_domainVhost = new Dictionary<string, DomainContent>();
		/// <summary>
		/// Pairs a vhost root directory with the cid made for it, so later lookups by domain name
		/// get both.
		/// </summary>
		protected class DomainContent
		{
			public DomainContent(string RootPath, Cid domainVhost)
			{
				 this.RootPath = RootPath;
				 this.domainVhost = domainVhost;
			}

			public string RootPath;
			public Cid domainVhost;
		}

		public VHostContentBuilder(PsaDumpagent dumpAgent)
			: base(dumpAgent.DumpEnv, dumpAgent.FsCreator)
		{
		}

		/// <summary>
		/// Matched against relative paths exactly, so these names exclude only entries directly
		/// under the vhost root; error_docs is dumped separately below.
		/// </summary>
		string[] getDomainVhostExcludes()
		{
			return new string[] { ".zalnotor", "logs", "error_docs" };
		}

	
		/// <summary>
		/// Add domain vhost and error_docs file cids
		/// </summary>
		public void AddDomainVhost(Site domain, Phosting phosting,
			string vhostPath)
		{
			m_dumpEnv.addDebug("Add virtual host content incrementally");
			string vhostListing = null;
			string vhostIndex = null;
			string errDocsLsting = null;
			string errDocsIndex = null;
			try
			{
				string user = "";
				string pwd = "";
				// Leaves both strings empty when there is no system user, so the listing runs
				// under the current account.
				getSysuserNameAndPassword(phosting, ref user, ref pwd);

				string[] vhostExludes = getDomainVhostExcludes();
				vhostListing = DumpDirectoryListing(vhostPath, m_dumpEnv.Params.ExtensionIncludeFiles, vhostExludes, user, pwd);
				// Only a name for the new index is chosen here; the base class fills it while
				// adding the content.
				vhostIndex = CommonEnv.GetTempFileName("vcb-adv-ud-index");
				
				if (domain.relatedDumps == null)
				{
					domain.relatedDumps = new SortedSet<string>();
				}

				// The previous index path and increment file let the base class add only what
				// changed since the last dump; related dump names are gathered into
				// domain.relatedDumps.
				Cid domainVhost = AddDirectoryToContentIncrementally(
								phosting, CidType.user_data,
								vhostListing,
									m_dumpEnv.Params.m_lastIndexPath,
									m_dumpEnv.Params.m_lastIncrementFile,
								vhostPath,
								phosting, "user-data", vhostIndex, domain.relatedDumps, user, pwd);

				try
				{
					domainVhost.indexed = new CBoolean(true);
					// The map is static and keyed by domain name, so a second vhost for the same
					// name throws ArgumentException and the first entry is kept.
					s_domainVhost.Add(domain.name, new DomainContent(vhostPath, domainVhost));	
				}catch(ArgumentException)
				{
					m_dumpEnv.addDebug(string.Format("Directory \'{0}\' already added to domain Vhosts", vhostPath));
				}

				// Error documents are dumped only when the flag is present and true.
				if (phosting.errdocs != null && phosting.errdocs.Value)
				{
					string errDocsPath = Path.Combine(vhostPath, "error_docs");
					// Calls the overload without an include list, so the whole error_docs tree is
					// listed with no exclusions.
					errDocsLsting = DumpDirectoryListing(errDocsPath, null, user, pwd);
					errDocsIndex = CommonEnv.GetTempFileName("vcb-adv-ed-index");
					Cid errDocs = AddDirectoryToContentIncrementally(
							phosting, CidType.error_docs,
							errDocsLsting,
								m_dumpEnv.Params.m_lastIndexPath,
								m_dumpEnv.Params.m_lastIncrementFile,
							errDocsPath,
							phosting, "error_docs", errDocsIndex, domain.relatedDumps, user, pwd);
					errDocs.indexed = new CBoolean(true);
					m_fsCreator.RegistryContentIndex(domain, errDocsIndex, "cid_error_docs");
				}
				
				// Registering the index makes the finally block keep the file instead of deleting
				// it.
				m_fsCreator.RegistryContentIndex(domain, vhostIndex, "cid_user-data");
			}
			finally
			{
				// Listing files are always temporary; index files are deleted only when an error
				// came before their registration.
				if (!string.IsNullOrEmpty(vhostListing))
				{
					FileUtils.TryDeleteFile(vhostListing);
				}
				if (!string.IsNullOrEmpty(vhostIndex) && !IsContentIndexRegistered(domain, vhostIndex))
				{
					FileUtils.TryDeleteFile(vhostIndex);
				}

				if (!string.IsNullOrEmpty(errDocsLsting))
				{
					FileUtils.TryDeleteFile(errDocsLsting);
				}
				if (!string.IsNullOrEmpty(errDocsIndex) && !IsContentIndexRegistered(domain, errDocsIndex))
				{
					FileUtils.TryDeleteFile(errDocsIndex);
				}
			}
		}

		/// <summary>
		/// Recursion is done here one level at a time, not by a recursive search, so reparse points
		/// are listed but not entered and an unreadable subdirectory is logged and skipped without
		/// ending the walk.
		/// </summary>
		void dumpDirectoryListing(string dirPath, StreamWriter ostm, int szPathTrim, IEnumerable<string> include, IEnumerable<string> exclude, ref ulong orderNumber)
		{
			IEnumerable<string> entries = Directory.EnumerateFileSystemEntries(dirPath, "*", SearchOption.TopDirectoryOnly);
			foreach (string path in entries)
			{
				// Backslashes become forward slashes so listings look the same on Windows and
				// Unix.
				string relativePath = path.Substring(szPathTrim).Replace('\\', '/');
				bool writeToOutput = true;
				// An entry is skipped only when no include path matches. With include
				// "httpdocs/wp-content/uploads", entry "httpdocs" is shorter and a prefix of it,
				// so it is kept for recursion but not written; "httpdocs/wp-content/uploads/a.jpg"
				// starts with it and is written; "logs" matches nothing and is skipped.
				if (include != null && include.FirstOrDefault(inc =>
								{
									if (relativePath.Length >= inc.Length)
									{
										writeToOutput = relativePath.StartsWith(inc);
										return writeToOutput;
									}
									writeToOutput = false;
									// Add all items that are on the way to include paths 
									// 
									// Example is: The item path can be ".com.apple.backupd.plist", the inc list item is "..com.apple.backupd.03BF4FDB-6795-4C78-B6EA-59048C05C2CD.plist"
									// The we have to store this item. It is a preconfition to find included files more quickly
									return inc.StartsWith(relativePath);
								}) == null
					)              
				{
					continue;
				}

				// Exclusion compares the whole relative path, so "logs" excludes the top-level
				// logs entry but not "httpdocs/logs".
				if (exclude != null && exclude.Contains(relativePath))
				{
					continue;
				}

				FileInfo info = new FileInfo(path);
				bool dir = (info.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
				bool reparsePoint = (info.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
				char type = dir ? 'd' : 'f';
				// Seconds since 1970-01-01 taken from the local LastWriteTime, truncated to a
				// whole number.
				ulong mtime = (ulong)info.LastWriteTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
				// Directories are written with size 0; the order number is incremented only for
				// written lines, so numbering starts at 1 and has no gaps.
				if (writeToOutput)
					ostm.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}", relativePath, type, dir ? 0 : info.Length, mtime, ++orderNumber);

				if (dir && !reparsePoint)
				{
					try
					{
						dumpDirectoryListing(path, ostm, szPathTrim, include, exclude, ref orderNumber);
					}
					catch (Exception ex)
					{
						m_dumpEnv.addDebug(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// The include list holding one empty string is treated below as "no include filter", so
		/// everything except the excludes is listed.
		/// </summary>
		public string DumpDirectoryListing(string dirPath, string[] exclude, string user = null, string password = null)
		{
			return DumpDirectoryListing(dirPath, new List<string> { "" }, exclude, user, password);
		}

		/// <summary>
		/// Returns the path of a new temporary file that the caller must delete; the writer is
		/// closed before the path is returned.
		/// </summary>
		public string DumpDirectoryListing(string dirPath, IEnumerable<string> include, IEnumerable<string> exclude, string user = null, string password = null)
		{
			string listingFile = CommonEnv.GetTempFileName("vcb-ddl-listing");
			// UTF-8 is written without a byte order mark.
			using (StreamWriter outputWriter = new StreamWriter(listingFile, false, new System.Text.UTF8Encoding(false)))
			{
				DumpDirectoryListing(outputWriter, dirPath, include, exclude, user, password);				
			}
			return listingFile;
		}
		
		// include/exlude syntax
		// file path are relative to dirPath and hasn't slash in the beginning
		// include: httpdocs/wp-content/uploads
		public void DumpDirectoryListing(StreamWriter outputWriter, string dirPath, IEnumerable<string> include, IEnumerable<string> exclude, string user = null, string password = null)
		{
			m_dumpEnv.addDebug(string.Format("Dump \'{0}\' directory listing for user \'{1}\'", dirPath, user));
			// A null include list means no filtering, while an empty one produces an empty listing
			// and returns before any logon.
			if (include != null)
			{
				if (include.Count() == 0)
				{
					m_dumpEnv.addDebug("DumpDirectoryListing. Include list is empty so the listing will be empty too.");
					return;
				}

				// Any list holding exactly one null or empty entry switches filtering off,
				// whatever else it holds.
				if (include.Count(i => string.IsNullOrEmpty(i)) == 1)
				{
					// This mean that no need to consider include list because it contanis one item - empty string
					include = null;
				}
			}

			// Assumes dirPath has no trailing separator: "/var/www/vhosts/a.com" has length 21, so
			// 22 characters are cut and "/var/www/vhosts/a.com/httpdocs" becomes "httpdocs".
			int szPathTrim = dirPath.Length + 1;
			ulong orderNumber = 0;
			// Lines end in "\n" on every platform so the listing format does not depend on the
			// host.
			outputWriter.NewLine = "\n";
			System.IntPtr handle = System.IntPtr.Zero;
			try
			{
				if (!string.IsNullOrEmpty(user))
				{
					// Falls back to "." for the local machine when no domain server is found for
					// the user.
					string domainName = psaobsolete.psa.getUserDomainServerName(psaobsolete.psa.getUserNameWithoutDomain(user));

					// Check whether the return value of LogonUser is nonzero, indicating success.
					if (!Legacy.Advapi32.Security.LogonUser(user, string.IsNullOrEmpty(domainName) ? "." : domainName, password,
						(int)Legacy.Advapi32.Security.LogonUserParam.LOGON32_LOGON_NETWORK,
						(int)Legacy.Advapi32.Security.LogonUserParam.LOGON32_PROVIDER_WINNT50,
							ref handle))
					{
						// Logon failure stops the listing and carries the Win32 error code as the
						// inner exception.
						throw new ApplicationException("Unable to logon under sysuser account: '" + user + "' (domain: '" + domainName + "'). Webspace content will not be dumped.",
							new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
					}

					// Mono impersonates a token for the whole process, while the mail content is saved
					// on another thread: on Unix only this thread takes the sysuser's file access.
					if (Path.DirectorySeparatorChar == '/')
						using (new psaobsolete.ImpersonateToUser(user))
							dumpDirectoryListing(dirPath, outputWriter, szPathTrim, include, exclude, ref orderNumber);
					else
					using (System.Security.Principal.WindowsIdentity newId = new System.Security.Principal.WindowsIdentity(handle))
					{
						using (System.Security.Principal.WindowsImpersonationContext impersonatedUser = newId.Impersonate())
						{
							try
							{
								dumpDirectoryListing(dirPath, outputWriter, szPathTrim, include, exclude, ref orderNumber);
							}
							finally
							{
								impersonatedUser.Undo();
							}
						}
					}
				}
				else
				{
					dumpDirectoryListing(dirPath, outputWriter, szPathTrim, include, exclude, ref orderNumber);
				}
				
			}
			catch (Exception ex)
			{
				m_dumpEnv.addDebug(ex.Message);
				throw;
			}
			finally
			{
				// The logon token is closed whether the listing succeeded or threw; the catch
				// above only logs and rethrows.
				if (handle != System.IntPtr.Zero)
				{
					Legacy.Kernel.Handle.CloseHandle(handle);
					handle = System.IntPtr.Zero;
				}
			}
			
		}

		void getSysuserNameAndPassword(Phosting phosting, ref string user, ref string password)
		{
			// Reads the system user from the hosting preferences; without one, user and password
			// keep the caller's values.
			SysUser sysuser = phosting.preferences.sysuser;
			if (sysuser != null)
			{
				user = sysuser.name;
				// Passwords marked pcs_internal are decrypted before use; any other type is used
				// as stored.
				password = (sysuser.password.type.Value == PasswordType.pcs_internal)
					? PsaFactory.Psafactory.psa.DecryptPassword(((TextTypeEntity)sysuser.password).Value)
					: ((TextTypeEntity)sysuser.password).Value;
			}
		}
	}
}
