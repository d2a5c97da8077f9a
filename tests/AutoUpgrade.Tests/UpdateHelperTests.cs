/*
 * Checks that CompleteUpgrade and then RestoreAssemblyInformation bring the earlier files back,
 * and that StartLoginProcess2 runs NeoWeb.exe.
 */
using System.IO;
using System.Threading;
using Melralia.SmartiU.Client.Update;
using Xunit;

namespace AutoUpgrade.Tests
{
	public class UpdateHelperTests : ProgramFolder
	{
		[Fact]
		public void CompleteUpgradeThenRestorePutsTheEarlierFilesAndListBack()
		{
			// As the download leaves them: the replaced file in backup\, the server's list in download\.
			string earlierList = List(@"lib\a.dll", "1");
			string serverList = List(@"lib\a.dll", "2");
			Write("AssemblyInfo.xml", earlierList);
			Write(@"backup\lib\a.dll", "old a");
			Write(@"lib\a.dll", "new a");
			Write(@"download\AssemblyInfo.xml", serverList);

			UpdateHelper.CompleteUpgrade();
			Assert.Equal(serverList, Read("AssemblyInfo.xml"));

			// CompleteUpgrade copied the earlier list into backup\, so the restore puts back both
			// it and lib\a.dll.
			UpdateHelper.RestoreAssemblyInformation();
			Assert.Equal(earlierList, Read("AssemblyInfo.xml"));
			Assert.Equal("old a", Read(@"lib\a.dll"));
		}

		[Fact]
		public void StartLoginProcess2StartsTheUpgradedProgram()
		{
			UpdateHelper.StartLoginProcess2();

			// NeoWeb.exe runs as a separate process, so this waits up to 100 × 100 ms for its log.
			for (int i = 0; i < 100 && !File.Exists(LocalService.StartupPath + "NeoWeb.log"); i++)
				Thread.Sleep(100);
			Assert.True(File.Exists(LocalService.StartupPath + "NeoWeb.log"));
		}
	}
}
