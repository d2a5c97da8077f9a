using System.Diagnostics;
using System.IO;

namespace Melralia.SmartiU.Client.Update
{
	/// <summary>
	/// The steps around the download: the files it replaces are kept under backup\ until the next
	/// upgrade, and the program's AssemblyInfo.xml lists what the last completed upgrade brought.
	/// </summary>
	static class UpdateHelper
	{
		internal static string BackupFolder
		{
			get { return LocalService.StartupPath + "backup"; }
		}

		public static void RemoveBackUpDir()
		{
			if (Directory.Exists(BackupFolder))
				Directory.Delete(BackupFolder, true);
		}

		/// <summary>
		/// Keeps the program's list in backup\ and replaces it with the server's list that the
		/// download saved, so that the next run downloads only what changed since.
		/// </summary>
		public static void CompleteUpgrade()
		{
			string infoFile = LocalService.StartupPath + "AssemblyInfo.xml";

			if (File.Exists(infoFile))
				CopyFile(infoFile, Path.Combine(BackupFolder, "AssemblyInfo.xml"));

			File.Copy(LocalService.StartupPath + @"download\AssemblyInfo.xml", infoFile, true);
		}

		/// <summary>
		/// Copies everything under backup\ back over the program folder.
		/// </summary>
		public static void RestoreAssemblyInformation()
		{
			if (!Directory.Exists(BackupFolder)) return;

			foreach (string file in Directory.GetFiles(BackupFolder, "*", SearchOption.AllDirectories))
				CopyFile(file, LocalService.StartupPath + file.Substring(BackupFolder.Length + 1));
		}

		/// <summary>
		/// Starts the upgraded program's login.
		/// </summary>
		public static void StartLoginProcess2()
		{
			Process.Start(LocalService.StartupPath + "NeoWeb.exe");
		}

		internal static void CopyFile(string source, string destination)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(destination));
			File.Copy(source, destination, true);
		}
	}
}
