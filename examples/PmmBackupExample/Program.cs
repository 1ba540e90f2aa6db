using System;
using System.IO;
using pmm_back_compat_common;

namespace PmmBackupExample
{
	/// <summary>
	/// PmmBackupExample CONFIG ANSWER: prints the backup task description that pmmcli would get
	/// for the backup config file CONFIG, then what pmmcli's answer in the file ANSWER tells.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("Usage: PmmBackupExample CONFIG ANSWER");
				return 1;
			}
			PmmCliBackupParams backup = new PmmCliBackupParams();
			backup.ParseConfigFile(args[0]);
			Console.WriteLine(backup.GetBackupTaskDescription());

			PmmCliResponseParser answer = new PmmCliResponseParser(File.ReadAllText(args[1]));
			Console.WriteLine("Error code: " + (answer.GetErrorCode() ?? "none"));
			Console.WriteLine("Task id: " + (answer.GetTaskId() ?? "none"));
			Console.Write(answer.GetFinishedMessage());
			return 0;
		}
	}
}
