using System;
using psacommon;
using psaobsolete;

namespace reconfigurator
{
	/// <summary>
	/// Runs the panel's tools.
	/// </summary>
	public class Utility
	{
		/// <summary>
		/// Runs PRODUCT_ROOT_D\admin\bin\name with its arguments and returns what it printed; a
		/// tool that fails (its exit code is not 0) throws with its error output. With logOutput
		/// the output is also written to the log.
		/// </summary>
		public static string execUtil(string name, string args, bool logOutput)
		{
			UtilExecutionResult result = psa.execBinUtil(System.IO.Path.Combine((string)Reconfigurator.zalnotorConfigKey.GetValue("PRODUCT_ROOT_D"), @"admin\bin\" + name), args, null);
			if (logOutput)
				Log.Write(LogType.Info, name + " " + args + ": " + result.StdOut + result.StdErr);
			if (0 != result.ExitCode)
				throw new Exception(String.Format("{0} {1} failed ({2}): {3}", name, args, result.ExitCode, result.StdErr.Trim()));
			return result.StdOut;
		}
	}
}
