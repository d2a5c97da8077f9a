// Stand-in for NeoWeb.exe, the program that AutoUpgrade upgrades and whose login it starts: it
// only records, in NeoWeb.log beside itself, that it started.
using System;
using System.IO;

static class Program
{
	static void Main()
	{
		File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NeoWeb.log"),
			string.Format("{0:yyyy-MM-dd HH:mm:ss} started{1}", DateTime.Now, Environment.NewLine));
	}
}
