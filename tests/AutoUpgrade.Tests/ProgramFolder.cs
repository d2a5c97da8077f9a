using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Melralia.SmartiU.Client.Update;
using Xunit;

// The tests share the program folder (the test output folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoUpgrade.Tests
{
	/// <summary>
	/// The program folder that the classes under test work in, emptied of what the tests make.
	/// </summary>
	public abstract class ProgramFolder : IDisposable
	{
		protected ProgramFolder()
		{
			Dispose();
		}

		public void Dispose()
		{
			foreach (string folder in new[] { "lib", "download", "backup" })
				if (Directory.Exists(LocalService.StartupPath + folder))
					Directory.Delete(LocalService.StartupPath + folder, true);
			foreach (string file in new[] { "AssemblyInfo.xml", "regsvr32.log", "NeoWeb.log" })
				File.Delete(LocalService.StartupPath + file);
		}

		protected static void Write(string name, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(LocalService.StartupPath + name));
			File.WriteAllText(LocalService.StartupPath + name, text);
		}

		protected static string Read(string name)
		{
			return File.ReadAllText(LocalService.StartupPath + name);
		}

		protected static string List(params string[] nameVersions)
		{
			StringBuilder list = new StringBuilder("<AssemblyInfo>");
			for (int i = 0; i < nameVersions.Length; i += 2)
				list.AppendFormat("<File Name=\"{0}\" Version=\"{1}\" />", nameVersions[i], nameVersions[i + 1]);
			return list.Append("</AssemblyInfo>").ToString();
		}
	}

	/// <summary>
	/// The update server on this machine, at the tests' UpdateUrl: it serves Files by path and
	/// answers 404 for any other.
	/// </summary>
	sealed class UpdateServer : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		public readonly Dictionary<string, string> Files = new Dictionary<string, string>();
		public readonly List<string> Requests = new List<string>();

		public UpdateServer()
		{
			_listener.Prefixes.Add(ConfigurationManager.AppSettings["UpdateUrl"]);
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		void Serve()
		{
			try
			{
				while (true)
				{
					HttpListenerContext context = _listener.GetContext();
					string path = context.Request.Url.AbsolutePath.TrimStart('/');
					string body;

					lock (Requests)
						Requests.Add(path);
					if (Files.TryGetValue(path, out body))
					{
						byte[] data = Encoding.UTF8.GetBytes(body);
						context.Response.ContentLength64 = data.Length;
						context.Response.OutputStream.Write(data, 0, data.Length);
					}
					else
						context.Response.StatusCode = 404;
					context.Response.Close();
				}
			}
			catch (Exception)
			{
				// The listener was closed.
			}
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}
}
