/*
 * Runs an update and reports its progress through bindable properties. Start launches a
 * BackgroundWorker whose DoWork calls SimpleDownLoad, which clears a backup folder, downloads
 * through AssemblyDown, registers controls and libraries, starts the login process and shuts the
 * application down. AssemblyDown events become Total, Count, Infomation and ProgressMessage, and
 * log lines are appended to Message on the UI thread. During the download a FileSystemWatcher
 * fills _ocxs with .ocx paths for RegisterOcxs. Failures restore the previous assemblies, write a
 * log, show a message box and end the application.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Threading;

using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

using System.Reflection;
using System.Net;
using System.Windows.Shell;

namespace Melralia.SmartiU.Client.Update
{
	class MainViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// Full paths to register. The watcher's event thread and the worker both use this list, so
		/// every access locks on the list itself. A Contains check keeps each path once, even when
		/// Created and Changed both fire for the same file.
		/// </summary>
		List<string> _ocxs = new List<string>();
		/// <summary>
		/// SimpleDownLoad sets this to StartupPath\download\ocx before the watcher starts.
		/// SetRegisterOcxFiles combines its fixed names with this value, so it must run after that
		/// assignment.
		/// </summary>
		string _ocxFolder = String.Empty;

		#region - Notify Properties	-

		bool _isExpanded;
		string _header;
		string _message;
		string _caption;
		string _infomation;
		double _total;
		double _count;
		double _maximum;
		string _progressMessage;

		public MainViewModel()
		{ 
			_header = "More Information";
			_caption = "ERP-iU Upgrade";
			_isExpanded = false;
			_infomation = string.Empty;
			_progressMessage = string.Empty;
			_total = 0;
			_count = 0;
			_maximum = 100;
		}

		#region - INotifyPropertyChanged Event handler -

		public event PropertyChangedEventHandler PropertyChanged;
		#endregion

		#endregion

		#region - Bind Properties -

		public string Caption
		{
			get { return _caption; }
			private set
			{
				_caption = value;
				OnPropertyChanged("Caption");
			}
		}

		/// <summary>
		/// Setting this also switches Header between "More Information" and "Less Information", so
		/// two notifications fire, with Header's first.
		/// </summary>
		public bool IsExpanded
		{
			get
			{
				return _isExpanded;
			}
			set
			{
				_isExpanded = value;
				Header = _isExpanded ? "Less Information" : "More Information";
				OnPropertyChanged("IsExpanded");
			}
		}

		public string Header
		{
			get
			{
				return _header;
			}
			private set
			{
				_header = value;
				OnPropertyChanged("Header");
			}
		}

		public string Message
		{
			get
			{
				return _message;
			}
			private set
			{
				_message = value;
				OnPropertyChanged("Message");
			}
		}

		public double Total
		{
			get
			{
				return _total;
			}
			private set
			{
				_total = value;
				OnPropertyChanged("Total");
			}
		}

		public double Count
		{
			get
			{
				return _count;
			}
			private set
			{
				_count = value;
				OnPropertyChanged("Count");
			}
		}

		public double Maximum
		{
			get
			{
				return _maximum;
			}
			private set
			{
				_maximum = value;
				OnPropertyChanged("Maximum");
			}
		}

		public string Infomation
		{
			get { return _infomation; }
			private set
			{
				_infomation = value;
				OnPropertyChanged("Infomation");
			}
		}

		public string ProgressMessage
		{
			get { return _progressMessage; }
			private set
			{
				_progressMessage = value;
				OnPropertyChanged("ProgressMessage");
			}
		}

		#endregion

		#region - 레이블 출력을 위한 메시지 통지 프로퍼티 -

		/// <summary>
		/// The delegate is copied to a local before the null check, so a handler removed on another
		/// thread in between cannot turn the call into a NullReferenceException.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = PropertyChanged;

			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		void SendMessage(string msg)
		{
			// Invoke blocks the worker until the append has run on the UI thread, so lines keep
			// the order they were sent in. For example, "A" then "B" leaves "A\r\nB\r\n" at the
			// end of Message.
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new System.Action
				(
					() =>
					{
						Message += msg + System.Environment.NewLine;
					}
				)
			);
		}

		#endregion

		#region - 업그레이드 시작 -

		/// <summary>
		/// 업그레이드 시작
		/// </summary>
		public void Start()
		{
			// Only creating and launching the worker is covered here; anything thrown later inside
			// DoWork is left to SimpleDownLoad's own handlers.
			try
			{
				var task = new BackgroundWorker();

				task.DoWork += new DoWorkEventHandler(DoWork);
				task.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnRunWorkerCompleted);
				task.WorkerReportsProgress = true;
				task.ProgressChanged += new ProgressChangedEventHandler(OnProgressChanged);

				task.RunWorkerAsync();
			}
			catch (Exception exception)
			{
				string msg = "<< error message 2>>\n " + exception.Message;

				// 로그 파일 생성
				LogManager.WriteLog(exception.ToString());
				MessageBox.Show(msg);
				Application.Current.Shutdown();
			}
		}

		#region - Backgroundworker's work -

		/// <summary>
		/// Runs on a thread-pool thread, which is why SendMessage and Exit go through
		/// Application.Current.Dispatcher.
		/// </summary>
		void DoWork(object sender, DoWorkEventArgs e)
		{
			SimpleDownLoad();
		}

		void OnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
		}

		void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{ 
		}

		#endregion

		/// <summary>
		/// Reads two true/false flags from &lt;CustomSchema&gt;&lt;Configuration&gt; in a schema
		/// file named after the entry assembly, with one assembly name mapped to a different file
		/// name. A missing file returns at once. A missing element or unreadable value only leaves
		/// its flag false, because every step sits inside an empty catch.
		/// </summary>
		void Initialize()
		{
			try
			{
				bool useExclusiveImage = false;
				bool useSecureSocketLayer = false;

				string configFile = string.Empty;

				Assembly callingAssm = Assembly.GetEntryAssembly();
				if (callingAssm != null)
				{
					if (callingAssm.ManifestModule.Name.Equals("AutoUpgrade.exe"))
						configFile = "NeoWeb.exe";
					else
						configFile = callingAssm.ManifestModule.Name;
				}

				// No separator is inserted, so StartupPath "C:\App\" with "Upd.exe" gives
				// "C:\App\Upd.exe.custom.schema"; the path is only well formed when StartupPath
				// ends in one.
				string fileName = string.Format("{0}{1}.custom.schema", LocalService.StartupPath, configFile);
				if (!File.Exists(fileName)) return;

				XDocument xmlDoc = XDocument.Load(fileName);

				try
				{
					XElement useExclusiveImageElement = xmlDoc.Element("CustomSchema").Element("Configuration").Element("UseExclusiveImage");
					string value = useExclusiveImageElement.Value;
					// The match ignores case by upper-casing first: "true", "True" and "TRUE" all
					// set the flag, and any other text leaves it false.
					if (!string.IsNullOrEmpty(value) && value.ToUpper().Equals("TRUE"))
						useExclusiveImage = true;
				}
				catch
				{
				}

				if (useExclusiveImage)
				{
					string newAutoImageFile = Path.Combine(LocalService.StartupPath, @"Theme\auto.png");
					FileInfo fileinfo = new FileInfo(newAutoImageFile);
				}

				try
				{
					XElement useSecureSocketLayerElement = xmlDoc.Element("CustomSchema").Element("Configuration").Element("UseSecureSocketLayer");
					string value = useSecureSocketLayerElement.Value;
					if (!string.IsNullOrEmpty(value) && value.ToUpper().Equals("TRUE"))
						useSecureSocketLayer = true;
				}
				catch
				{
				}

				// The callback is process-wide, so once set it decides every later certificate
				// check made through ServicePointManager, not only those of this download.
				if (useSecureSocketLayer)
					ServicePointManager.ServerCertificateValidationCallback = OnCertificateValidationCallBack;
			}
			catch
			{
			}
		}

		/// <summary>
		/// 업그레이드 처리
		/// </summary>
		void SimpleDownLoad()
		{
			try
			{
				// 파일 초기화
				SendMessage("Initialize ...");
				UpdateHelper.RemoveBackUpDir();
				Thread.Sleep(500);

				SendMessage("Start Upgrade ...");
				Thread.Sleep(500);
				
				AssemblyDown asmDown = new AssemblyDown();
				// AssemblyDown passes each value in sender instead of the event args, which is why
				// the handlers below convert sender.
				asmDown.ProgressBarCaller += OnProgressBarCall;
				asmDown.MessageCaller += OnMessageCall;
				asmDown.MessageProgress += OnMessageProgress;
				asmDown.CountProgress += OnCountProgress;
				asmDown.DownloadProgressMessage += OnDownloadProgressMessage;
				asmDown.DownloadChanged += OnDownloadChanged;

				// 다운로드 ocx 폴더 생성
				_ocxFolder = Path.Combine(LocalService.StartupPath, @"download\ocx");
				
				// The folder has to exist before fsw.Path is assigned, because FileSystemWatcher
				// throws ArgumentException for a directory that does not exist.
				if (!Directory.Exists(_ocxFolder))
				{
					Directory.CreateDirectory(_ocxFolder);
					Thread.Sleep(500);
				}

				// watcher created
				FileSystemWatcher fsw = new FileSystemWatcher();
				fsw.Path = _ocxFolder;
				fsw.NotifyFilter = NotifyFilters.FileName	// 파일명 변경
							 | NotifyFilters.Size				// 파일크기 변경
							 | NotifyFilters.LastWrite		// 마지막 삽입 변경
							 | NotifyFilters.LastAccess;		// 마지막 엑세스 변경

				// 특정 확장자만을 모니터링 하고싶다면 *.확장자로 설정
				fsw.Filter = "*.ocx";

				// 이벤트 핸들러 초기화
				fsw.Changed += new FileSystemEventHandler(OnWatcherChanged);
				fsw.Created += new FileSystemEventHandler(OnWatcherChanged);

				// Watcher 가동
				fsw.EnableRaisingEvents = true; // FSW 가동

				bool success = true;
				bool isFileSets = false;
				
				try
				{
					//다운로드 시작
					asmDown.StartAssemblyDown(ref isFileSets);
					// Disposing the watcher here limits _ocxs to files seen while
					// StartAssemblyDown ran. SetRegisterOcxFiles then adds its fixed names whether
					// or not they were seen.
					fsw.Dispose();
					UpdateHelper.CompleteUpgrade();
					Thread.Sleep(500);
					Trace.WriteLine("........다운로드 완료.....");

					// SetRegisterOcxFiles must come before RegisterOcxs, which takes a snapshot of
					// _ocxs and would otherwise miss the fixed names.
					SetRegisterOcxFiles();

					RegisterOcxs();
					RegisterFiles();
				}
				catch (Exception exception)
				{
					// Any failure inside the download block, WebException included, ends here
					// and puts the previous files back before the login program starts.
					UpdateHelper.RestoreAssemblyInformation();
					success = false;
					string msg = "Downloading failure! Execute program again"; 
					
					LogManager.WriteLog(exception.ToString());
					MessageBox.Show(msg);
				}

				if (!success)
				{
					SendMessage("Failed Upgrade !");
					SendMessage("Start Browser ...");
					Thread.Sleep(500);
					UpdateHelper.StartLoginProcess2();
					Exit();
				}
				else
				{
					SendMessage("Completed Upgrade !");
					Thread.Sleep(200);
					SendMessage("Start Browser ...");
					Thread.Sleep(500);

					UpdateHelper.StartLoginProcess2();
					Exit();
				}
			}
			catch (WebException webException)
			{
				UpdateHelper.RestoreAssemblyInformation();
				string msg = "<< error message >>\n " + webException.Message;

				// 로그 파일 생성
				LogManager.WriteLog(webException.ToString());
				MessageBox.Show(msg);

				Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new System.Action
				(
					() =>
					{
						Application.Current.Shutdown();
					}
				)
			);
			}
			catch (Exception exception)
			{
				UpdateHelper.RestoreAssemblyInformation();

				string msg = "<< error message >>\n " + exception.Message;

				// 로그 파일 생성
				LogManager.WriteLog(exception.ToString());
				MessageBox.Show(msg);
				Exit();
			}
		}

		/// <summary>
		/// Shutdown has to run on the UI thread, so it is queued through the Dispatcher and the
		/// worker waits until it has run.
		/// </summary>
		void Exit()
		{
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new System.Action
				(
					() => 
					{
						Application.Current.Shutdown();
					}
				)
			);
		}

		void OnDownloadChanged(object sender, DownloadChangedEventArgs e)
		{
			ProgressMessage = string.Format("{0}kbyte / {1}kbyte", e.Current, e.Total);
		}
		void OnDownloadProgressMessage(object sender, DownloadProgressMessageEventArgs e)
		{
		}
		void OnCountProgress(object sender, EventArgs e)
		{
			Count = Convert.ToDouble(sender);
		}

		void OnMessageProgress(object sender, EventArgs e)
		{
			Infomation = sender.ToString();
		}

		void OnMessageCall(object sender, EventArgs e)
		{
			SendMessage(sender.ToString());
		}

		void OnProgressBarCall(object sender, EventArgs e)
		{
			Total = Convert.ToDouble(sender);
		}
		#endregion

		#region - WatchHandler -

		/// <summary>
		/// Runs on a watcher thread while the download is in progress, hence the lock it shares
		/// with SetRegisterOcxFiles and RegisterOcxs.
		/// </summary>
		void OnWatcherChanged(object sender, FileSystemEventArgs e)
		{
			lock (_ocxs)
				if (!_ocxs.Contains(e.FullPath))
					_ocxs.Add(e.FullPath);
		}

		bool OnCertificateValidationCallBack(object sender,
						X509Certificate certificate,
						X509Chain chain,
						SslPolicyErrors sslPolicyErrors)
		{
			// Accepts a server certificate only when no policy error was found, so a name
			// mismatch, missing certificate or chain problem makes the request fail.
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		#endregion

		#region - ocx 파일 등록 -
		void SetRegisterOcxFiles()
		{
			// The .dll entry cannot match the watcher's *.ocx filter, so this is the only way it
			// reaches _ocxs. Both names are added even if they were not downloaded.
			string[] ocxFiles = new string[] { "DMail.ocx", "SymEncryptWeb.dll" };
			foreach (var item in ocxFiles)
			{
				string fullName = Path.Combine(_ocxFolder, item);

				lock (_ocxs)
					if (!_ocxs.Contains(fullName))
						_ocxs.Add(fullName);
			}
		}
		#endregion

		#region - ocx file register -
		void RegisterOcxs()
		{
			if (_ocxs != null || _ocxs.Count > 0)
			{
				RegisterHelper helper = new RegisterHelper(true, false, true);
				string[] ocxs;
				lock (_ocxs)
					ocxs = _ocxs.ToArray();
				helper.Register(ocxs);
			}
		}
		#endregion

		#region - dll file register -
		void RegisterFiles()
		{
			RegisterHelper helper = new RegisterHelper(true, true, false);
			string[] dllFiles = null;

			// A major version above 5 means Windows Vista or later; 5.x systems such as XP take
			// the second list, which has one extra file.
			if (Environment.OSVersion.Version.Major > 5)
			{
				dllFiles = new string[]
												{
														"DzEBankSDK.dll",
														"DZReportViewer.dll",
														"I_PrintDialog.dll",
														"xlsgen.dll",
														"PDFCreatorPilot.DLL",
														"ChartFX.ClientServer.Core.dll",
														"LicenseManagerCom.dll",
														"ModuleInfoManagerCom.dll",
														"SymEncrypt.dll",
														"Melralia.BizOn.Erpu.Security.dll",														 
														"capicom.dll",
														"Melralia.Security.Cryptography.dll",
														"Melralia.Security.Cryptography.iPlus.dll",
														"ERPiULoader.dll"
												};
			}
			else
			{
				dllFiles = new string[]
												{
														"DzEBankSDK.dll",
														"DZReportViewer.dll",
														"I_PrintDialog.dll",
														"xlsgen.dll",
														"PDFCreatorPilot2.DLL",
														"PDFCreatorPilot.DLL",
														"ChartFX.ClientServer.Core.dll",
														"LicenseManagerCom.dll",
														"ModuleInfoManagerCom.dll",
														"SymEncrypt.dll",
														"Melralia.BizOn.Erpu.Security.dll",	
														"capicom.dll",
														"Melralia.Security.Cryptography.dll",
														"Melralia.Security.Cryptography.iPlus.dll",
														"ERPiULoader.dll"
												};
			}

			helper.Register(dllFiles);
		}
		#endregion
	}
}
