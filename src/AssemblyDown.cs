using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace Melralia.SmartiU.Client.Update
{
	/// <summary>
	/// Downloads from the update server (the UpdateUrl setting) the files that changed since the
	/// last completed upgrade. Each event carries its value as sender.
	/// </summary>
	class AssemblyDown
	{
		public event EventHandler ProgressBarCaller;
		public event EventHandler MessageCaller;
		public event EventHandler MessageProgress;
		public event EventHandler CountProgress;
		public event EventHandler<DownloadProgressMessageEventArgs> DownloadProgressMessage;
		public event EventHandler<DownloadChangedEventArgs> DownloadChanged;

		/// <summary>
		/// Downloads each file that the server's AssemblyInfo.xml lists and the program's own list
		/// lacks or lists with another Version, keeping the file it replaces under backup\, and
		/// saves the server's list as download\AssemblyInfo.xml. A server or file that can't be
		/// had throws a WebException.
		/// </summary>
		public void StartAssemblyDown(ref bool isFileSets)
		{
			string updateUrl = ConfigurationManager.AppSettings["UpdateUrl"];
			XDocument serverInfo = XDocument.Load(updateUrl + "AssemblyInfo.xml");

			Dictionary<string, string> localVersions = new Dictionary<string, string>();
			string localInfoFile = LocalService.StartupPath + "AssemblyInfo.xml";

			if (File.Exists(localInfoFile))
			{
				foreach (XElement file in XDocument.Load(localInfoFile).Root.Elements("File"))
					localVersions[(string)file.Attribute("Name")] = (string)file.Attribute("Version");
			}

			List<string> names = new List<string>();
			foreach (XElement file in serverInfo.Root.Elements("File"))
			{
				string name = (string)file.Attribute("Name");
				string version;

				if (!localVersions.TryGetValue(name, out version) || version != (string)file.Attribute("Version"))
					names.Add(name);
			}

			Raise(ProgressBarCaller, names.Count);

			for (int i = 0; i < names.Count; i++)
			{
				string fileName = LocalService.StartupPath + names[i];

				Raise(MessageProgress, names[i]);
				Raise(MessageCaller, "Download " + names[i]);

				if (File.Exists(fileName))
					UpdateHelper.CopyFile(fileName, Path.Combine(UpdateHelper.BackupFolder, names[i]));

				Download(updateUrl + names[i].Replace('\\', '/'), fileName);

				Raise(CountProgress, (i + 1) * 100 / names.Count);
			}

			string downloadInfoFile = LocalService.StartupPath + @"download\AssemblyInfo.xml";
			Directory.CreateDirectory(Path.GetDirectoryName(downloadInfoFile));
			serverInfo.Save(downloadInfoFile);

			isFileSets = names.Count > 0;
		}

		void Download(string url, string fileName)
		{
			using (WebResponse response = WebRequest.Create(url).GetResponse())
			using (Stream input = response.GetResponseStream())
			{
				Directory.CreateDirectory(Path.GetDirectoryName(fileName));

				using (FileStream output = File.Create(fileName))
				{
					byte[] buffer = new byte[8192];
					long received = 0;
					int read;

					while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						output.Write(buffer, 0, read);
						received += read;

						if (DownloadChanged != null)
							DownloadChanged(this, new DownloadChangedEventArgs(received / 1024, response.ContentLength / 1024));
						if (DownloadProgressMessage != null)
							DownloadProgressMessage(this, new DownloadProgressMessageEventArgs());
					}
				}
			}
		}

		void Raise(EventHandler handler, object value)
		{
			if (handler != null)
				handler(value, EventArgs.Empty);
		}
	}
}
