/*
 * Runs AssemblyDown against an UpdateServer that serves in-memory files, in the shared program
 * folder. One test gives the server one changed, one unchanged and one new file, then checks
 * progress values, downloads, backups and the saved list. The other shows that a listed file the
 * server lacks fails the whole call.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Linq;
using Melralia.SmartiU.Client.Update;
using Xunit;

namespace AutoUpgrade.Tests
{
	public class AssemblyDownTests : ProgramFolder
	{
		[Fact]
		public void DownloadsOnlyChangedFilesAndKeepsTheReplacedOnes()
		{
			Write("AssemblyInfo.xml", List(@"lib\a.dll", "1", @"lib\b.dll", "1"));
			Write(@"lib\a.dll", "old a");
			Write(@"lib\b.dll", "b");
			string serverList = List(@"lib\a.dll", "2", @"lib\b.dll", "1", @"download\ocx\DMail.ocx", "1");

			using (UpdateServer server = new UpdateServer())
			{
				server.Files["AssemblyInfo.xml"] = serverList;
				server.Files["lib/a.dll"] = "new a";
				server.Files["lib/b.dll"] = "b";
				server.Files["download/ocx/DMail.ocx"] = "DMail";

				AssemblyDown asmDown = new AssemblyDown();
				object total = null;
				List<double> counts = new List<double>();
				asmDown.ProgressBarCaller += (sender, e) => total = sender;
				asmDown.CountProgress += (sender, e) => counts.Add(Convert.ToDouble(sender));
				bool isFileSets = false;

				asmDown.StartAssemblyDown(ref isFileSets);

				Assert.True(isFileSets);
				Assert.Equal(2, Convert.ToInt32(total));
				// Two files are downloaded: after the first, 1 * 100 / 2 = 50; after the second, 2
				// * 100 / 2 = 100.
				Assert.Equal(new double[] { 50, 100 }, counts);
				Assert.Equal("new a", Read(@"lib\a.dll"));
				Assert.Equal("old a", Read(@"backup\lib\a.dll"));
				Assert.Equal("DMail", Read(@"download\ocx\DMail.ocx"));
				// The Version of b.dll matches the local list, so b.dll is never requested.
				Assert.DoesNotContain("lib/b.dll", server.Requests);
				Assert.Equal(XDocument.Parse(serverList).ToString(), XDocument.Load(LocalService.StartupPath + @"download\AssemblyInfo.xml").ToString());
			}
		}

		[Fact]
		public void ListedFileThatTheServerLacksThrows()
		{
			using (UpdateServer server = new UpdateServer())
			{
				server.Files["AssemblyInfo.xml"] = List(@"lib\a.dll", "1");
				bool isFileSets = false;

				// The server answers 404 for lib/a.dll, and WebRequest's GetResponse throws
				// WebException on that status.
				Assert.Throws<WebException>(() => new AssemblyDown().StartAssemblyDown(ref isFileSets));
			}
		}
	}
}
