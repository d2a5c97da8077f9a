using System;
using System.IO;

namespace Melralia.SmartiU.Client.Update
{
	static class LocalService
	{
		/// <summary>
		/// The program's folder, always ending with a separator, since callers join names to it
		/// without one.
		/// </summary>
		public static string StartupPath
		{
			get
			{
				string path = AppDomain.CurrentDomain.BaseDirectory;

				if (!path.EndsWith(Path.DirectorySeparatorChar.ToString()))
					path += Path.DirectorySeparatorChar;

				return path;
			}
		}
	}
}
