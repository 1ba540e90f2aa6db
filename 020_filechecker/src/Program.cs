/*
 * Checks installed files against package list files. It reads an install root from the 32-bit
 * registry view of HKLM and finds every "*-package.list" file beneath it. For each non-empty line,
 * it compares the named file's MD5 with the hash recorded on that line. All results build up in
 * one static CheckingResult shared by DoCheck and Main. Main serializes that result to JSON on
 * standard output and returns its code as the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using psacommon;
using System.Web.Script.Serialization;

namespace filechecker
{
	class Program
	{
		/// <summary>
		/// Per-list outcome: bFound is set once the list is seen on disk, and bOK is computed only
		/// after every entry in it has been checked.
		/// </summary>
		internal class ListFileResult
		{
			public bool         bFound = false;
			public bool         bOK = false;
			public List<string> missingFiles = new List<string>();
			public List<string> curruptedFiles = new List<string>();
		}
		internal class CheckingResult
		{
			public int                     checkingResultCode = 0;
			public List<string>            checkingResultMessages = new List<string>();
			public int                     nFoundListFilesCount = 0;
			public int                     nLostListFilesCount = 0;
			public int                     nCheckedFiles = 0;
			public int                     nMissingFiles = 0;
			public int          		   nCorruptedFiles = 0;
			/// <summary>
			/// Seeded with the required list names. Any name still unfound after the scan counts as
			/// lost. Extra lists found on disk are added later, so they can count as found but
			/// never as lost.
			/// </summary>
			public Dictionary<string, ListFileResult> listFiles = new Dictionary<string, ListFileResult>
			{
				{"zalnotor-control-panel-package.list",                      new ListFileResult()},
				{"zalnotor-core-package.list",                               new ListFileResult()},
				{"zalnotor-db-upgrader-package.list",                        new ListFileResult()},
				{"zalnotor-l10n-package.list",                               new ListFileResult()},
				{"zalnotor-locale-base-en-US-package.list",                  new ListFileResult()},
				{"zalnotor-nssm-package.list",                               new ListFileResult()},
				{"zalnotor-release-package.list",                            new ListFileResult()},
				{"zalnotor-repair-kit-package.list",                         new ListFileResult()},
				{"zalnotor-startup-package.list",                            new ListFileResult()},
				{"zalnotor-ui-library-package.list",                         new ListFileResult()},
				{"panel-desktop-msi-package.list",                        new ListFileResult()},
				{"zalnotor-backend-msi-package.list",                        new ListFileResult()},
				{"zalnotor-engine-msi-package.list",                         new ListFileResult()}
			};
		}
		static CheckingResult checkingResult = new CheckingResult();

		static string CalculateMD5(string filename)
		{
			using (var md5 = MD5.Create())
			{
				using (var stream = File.OpenRead(filename))
				{
					var hash = md5.ComputeHash(stream);
					// Produces 32 lowercase hex digits, and the comparison with the list's hash is
					// an exact string match, so an uppercase hash in a list counts as corrupted.
					return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
				}
			}
		}

		static void DoCheck()
		{
			// Registry32 selects the 32-bit view, so on 64-bit Windows this key is read under
			// WOW6432Node.
			using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Zalnotor\PSA Config\Config"))
			{
				if (key == null)
				{
					checkingResult.checkingResultMessages.Add("ERROR: Cannot open Zalnotor registry configuration key!");
					checkingResult.checkingResultCode = 101;
					// Returning here skips the found/lost counting below, so the counters stay
					// zero and the code stays 101.
					return;
				}
				string panelD = (string)key.GetValue("PRODUCT_ROOT_D");
				if (panelD == null)
				{
					checkingResult.checkingResultMessages.Add("ERROR: Cannot read PRODUCT_ROOT_D registry value!");
					checkingResult.checkingResultCode = 102;
					return;
				}

				foreach (string fileName in Directory.EnumerateFiles(panelD, "*-package.list", SearchOption.AllDirectories))
				{
					string file = Path.GetFileName(fileName);
					// Lists are keyed by file name only, so same-named lists in different
					// subdirectories share one entry and their missing and corrupted files merge.
					if(!checkingResult.listFiles.ContainsKey(file))
					{
						checkingResult.listFiles.Add(file, new ListFileResult());
					}
					checkingResult.listFiles[file].bFound = true;
					using (StreamReader reader = new StreamReader(fileName))
					{
						while (reader.Peek() >= 0)
						{
							string line = reader.ReadLine().Trim();
							if(line.Length > 0)
							{
								checkingResult.nCheckedFiles++;
								// Expects a quoted path followed by a hash, as in "bin\a.dll"
								// 0f3c...: splitting on quotes yields the path, then the hash with
								// a leading space that is trimmed below. A line with no second
								// part throws, which Main reports as code 110.
								string[] parts = line.Split(new char[] { '\"' }, StringSplitOptions.RemoveEmptyEntries);
								// Entry paths are resolved relative to the directory holding the
								// list file, not to the install root.
								string filetoCheck = Path.Combine(Path.GetDirectoryName(fileName), parts[0]);
								string md5hash = parts[1].Trim();

								if(File.Exists(filetoCheck) == false)
								{
									checkingResult.nMissingFiles++;
									checkingResult.listFiles[file].missingFiles.Add(filetoCheck);
								}
								else
								{
									if(CalculateMD5(filetoCheck) != md5hash)
									{
										checkingResult.nCorruptedFiles++;
										checkingResult.listFiles[file].curruptedFiles.Add(filetoCheck);
									}
								}
							}
						}
					}
					checkingResult.listFiles[file].bOK =  checkingResult.listFiles[file].missingFiles.Count == 0
					                                   && checkingResult.listFiles[file].curruptedFiles.Count == 0;
				}
			}

			foreach (KeyValuePair<string, ListFileResult> item in checkingResult.listFiles)
			{
				if(item.Value.bFound)
				{
					checkingResult.nFoundListFilesCount++;
				}
				else
				{
					checkingResult.nLostListFilesCount++;
				}
			}
			// Later assignments override earlier ones. For example, one lost list plus two
			// corrupted files first sets 3, then ends at 1; no checked entries at all ends at 2.
			if(checkingResult.nLostListFilesCount > 0)
			{
				checkingResult.checkingResultMessages.Add("ERROR: Not all required list files were found!");
				checkingResult.checkingResultCode = 3;
			}
			if(checkingResult.nCheckedFiles == 0)
			{
				checkingResult.checkingResultMessages.Add("ERROR: Cannot check files. List files were not found or empty!");
				checkingResult.checkingResultCode = 2;
			}
			else if(checkingResult.nMissingFiles > 0 || checkingResult.nCorruptedFiles > 0)
			{
				checkingResult.checkingResultMessages.Add("ERROR: There are missing or corrupted files!");
				checkingResult.checkingResultCode = 1;
			}
			// The success message is added only when no earlier step set a nonzero code.
			if(checkingResult.checkingResultCode == 0)
			{
				checkingResult.checkingResultMessages.Add("Missing or corrupted files were not found.");
			}
		}

		static int Main(string[] args)
		{
			CmdArgsParser parser = new CmdArgsParser(args);
			// Exit codes: 0 for help or no arguments, 100 for any other unrecognized first
			// argument.
			if(parser.Count == 0 || parser[0] == "-h" || parser[0] == "--help")
			{
				Usage();
				return 0;
			}
			if(parser[0] != "--check")
			{
				Usage();
				return 100;
			}
			try
			{
				DoCheck();
			}
			catch(Exception ex)
			{
				// An exception thrown during the check still lets the partial result be serialized
				// and printed below, with code 110.
				checkingResult.checkingResultMessages.Add($"ERROR: Unexpected error: '{ex.Message}'! Stack trace: {ex.StackTrace}");
				checkingResult.checkingResultCode = 110;
			}

			try
			{
				var json = new JavaScriptSerializer().Serialize(checkingResult);
				Console.WriteLine(json);
				return checkingResult.checkingResultCode;
			}
			catch(Exception ex)
			{
				Console.WriteLine($"ERROR: Checking result serialization error: '{ex.Message}'! Stack trace: {ex.StackTrace}");
			}
			// Reached only when serialization or writing the JSON failed, in which case plain text
			// is printed instead of JSON.
			return 120;
		}

		public static void Usage()
		{
			Console.WriteLine(
@"USAGE: filechecker --check");
		}
	}
}
