using System.Diagnostics;
using System.IO;

namespace Melralia.SmartiU.Client.Update
{
	/// <summary>
	/// Registers COM controls and libraries with regsvr32.
	/// </summary>
	class RegisterHelper
	{
		bool _silent;
		bool _inStartupPath;
		bool _skipMissing;

		/// <param name="silent">Runs regsvr32 with /s, so that it shows no message box.</param>
		/// <param name="inStartupPath">The names are of files in the program folder.</param>
		/// <param name="skipMissing">A file that is not there is passed over.</param>
		public RegisterHelper(bool silent, bool inStartupPath, bool skipMissing)
		{
			_silent = silent;
			_inStartupPath = inStartupPath;
			_skipMissing = skipMissing;
		}

		/// <summary>
		/// Runs regsvr32 on each file in turn and returns true only when every run exited 0.
		/// </summary>
		public bool Register(string[] files)
		{
			bool success = true;

			foreach (string file in files)
			{
				string fileName = _inStartupPath ? LocalService.StartupPath + file : file;

				if (_skipMissing && !File.Exists(fileName)) continue;

				ProcessStartInfo startInfo = new ProcessStartInfo("regsvr32",
					string.Format("{0}\"{1}\"", _silent ? "/s " : string.Empty, fileName));
				startInfo.UseShellExecute = false;

				using (Process process = Process.Start(startInfo))
				{
					process.WaitForExit();

					if (process.ExitCode != 0)
						success = false;
				}
			}

			return success;
		}
	}
}
