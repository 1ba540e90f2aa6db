/*
 * Runs pmmcli.exe from the product's admin\bin64 folder and turns error responses into a
 * PmmCliException with code 4.
 */
using psacommon;
using System.IO;

namespace pmm_back_compat_common
{
	public static class PmmCliUtils
	{
		const string PMMCLI = "pmmcli.exe";

		public static PmmCliResponseParser RunPmmCli(string args, string input)
		{
			string response = ExecPmmCli(args, input);

			PmmCliResponseParser parser = new PmmCliResponseParser(response);

			// may throw exception
			CheckPmmCliParser(parser);

			return parser;
		}

		public static string ExecPmmCli(string args, string input)
		{
			string pmmCliPath = Path.Combine(psaobsolete.psa.getInstance()["PRODUCT_ROOT_D"], @"admin\bin64\pmmcli.exe");
			ExecUtils.ExecResult res = ExecUtils.execExtUtil(pmmCliPath, args, input, null);

			// A nonzero exit throws only if the output parses as XML and holds an errcode;
			// otherwise the output is returned as if the run had succeeded. Output that is not XML
			// makes the parser's constructor throw.
			if (res.ExitCode != 0)
			{
				PmmCliResponseParser parser = new PmmCliResponseParser(res.OutputString);

				// may throw exception
				CheckPmmCliParser(parser);
			}

			return res.OutputString;
		}

		static void CheckPmmCliParser(PmmCliResponseParser parser)
		{
			string code = parser.GetErrorCode();
			string msg  = parser.GetErrorMsg();
			
			if (code != null)
			{
				// ?? binds looser than +, so a missing errmsg gives "Error " followed by the code.
				throw new PmmCliException(4, msg ?? "Error " + code);
			}
		}
	}
}
