using System;
using System.IO;

namespace Melralia.SmartiU.Client.Update
{
	static class LogManager
	{
		/// <summary>
		/// Appends the text, with date and time, to AutoUpgrade.log in the program folder.
		/// </summary>
		public static void WriteLog(string text)
		{
			File.AppendAllText(LocalService.StartupPath + "AutoUpgrade.log",
				string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine));
		}
	}
}
