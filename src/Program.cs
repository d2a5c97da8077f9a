/*
 * Runs the WPF application with MainView, passing it the command-line arguments.
 */
using System;
using System.Windows;

namespace Melralia.SmartiU.Client.Update
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			new Application().Run(new MainView(args));
		}
	}
}
