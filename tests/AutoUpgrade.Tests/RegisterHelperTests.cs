/*
 * Runs RegisterHelper against the regsvr32 in the program folder and reads which paths it logged.
 */
using System;
using System.IO;
using Melralia.SmartiU.Client.Update;
using Xunit;

namespace AutoUpgrade.Tests
{
	/// <summary>
	/// Through the regsvr32 stand-in, which the build copies into the program folder.
	/// </summary>
	public class RegisterHelperTests : ProgramFolder
	{
		public RegisterHelperTests()
		{
			string path = Environment.GetEnvironmentVariable("PATH");
			// Puts the program folder at the front of PATH; the check keeps it from being added
			// again, since xUnit builds a new instance for each test.
			if (!path.StartsWith(LocalService.StartupPath))
				Environment.SetEnvironmentVariable("PATH", LocalService.StartupPath + Path.PathSeparator + path);
			Write(@"lib\a.dll", "a");
		}

		[Fact]
		public void FilesInTheProgramFolderFailWhenOneFails()
		{
			// With skipMissing false, missing.dll still goes to regsvr32, so Register returns
			// false.
			bool success = new RegisterHelper(true, true, false).Register(new[] { @"lib\a.dll", @"lib\missing.dll" });

			Assert.False(success);
			Assert.Equal(LocalService.StartupPath + "lib/a.dll", Read("regsvr32.log").Trim());
		}

		[Fact]
		public void OcxsPassOverAMissingFile()
		{
			string[] ocxs = { LocalService.StartupPath + @"lib\missing.ocx", LocalService.StartupPath + @"lib\a.dll" };

			// Register skips the missing ocx, so only a.dll runs and the call returns true.
			Assert.True(new RegisterHelper(true, false, true).Register(ocxs));
			Assert.Equal(LocalService.StartupPath + "lib/a.dll", Read("regsvr32.log").Trim());
		}
	}
}
