/*
 * Runs an update behind the upgrade window and exposes its progress for binding. Start first
 * applies the schema file's settings (a custom logo and a certificate check), then launches a
 * BackgroundWorker whose SimpleDownLoad clears a backup folder, downloads through AssemblyDown,
 * registers controls and libraries, starts the login process and shuts down. AssemblyDown events
 * feed the progress properties, including a taskbar fraction. Log lines gather in _tempmessage and
 * reach Message only while the details panel is expanded. Two commands switch the window between a
 * narrow and a wide width.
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
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

using System.Reflection;
using System.Net;
using System.Windows.Shell;

namespace Melralia.SmartiU.Client.Update
{
	class MainViewModel2 : INotifyPropertyChanged
	{
		/// <summary>
		/// Paths of controls to register. Both the watcher's thread and the worker write to this
		/// list, so each access locks on the list itself.
		/// </summary>
		List<string> _ocxs = new List<string>();
		/// <summary>
		/// Empty until SimpleDownLoad sets it to StartupPath\download\ocx, which happens before
		/// SetRegisterOcxFiles combines its fixed names with it.
		/// </summary>
		string _ocxFolder = String.Empty;

		#region - Notify Properties	-

		string _header;
		string _message;
		string _caption;
		string _infomation;
		double _total;
		double _count;
		/// <summary>
		/// Holds Count / Maximum as computed in OnCountProgress; with Maximum at its starting 100,
		/// a Count of 40 gives 0.4.
		/// </summary>
		double _progressvalue;
		double _maximum;
		string _progressMessage1;
		string _progressMessage2;

		/// <summary>
		/// Holds the whole log text and starts null. Concatenating null with a string gives just
		/// the string, so the first line needs no special case.
		/// </summary>
		string _tempmessage;
		bool _isExpanded;

		ICommand _detailbuttonComand;
		ICommand _closebuttonComand;

		TaskbarItemProgressState _thumbnailProgressState;

		public MainViewModel2()
		{
			_header = "More Information";
			_caption = "ERP-iU Upgrade";
			_infomation = string.Empty;
			_progressMessage1 = string.Empty;
			_progressMessage2 = string.Empty;
			_total = 0;
			_count = 0;
			_maximum = 100;
			_progressvalue = 0;

			_isExpanded = false;
			_thumbnailProgressState = TaskbarItemProgressState.Normal;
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


		public TaskbarItemProgressState ThumbnailProgressState
		{
			get { return _thumbnailProgressState; }
			private set
			{
				_thumbnailProgressState = value;
				OnPropertyChanged("ThumbnailProgressState");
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

		public double ProgressValue
		{
			get
			{
				return _progressvalue;
			}
			private set
			{
				_progressvalue = value;
				OnPropertyChanged("ProgressValue");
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

		public string ProgressMessage1
		{
			get { return _progressMessage1; }
			private set
			{
				_progressMessage1 = value;
				OnPropertyChanged("ProgressMessage1");
			}
		}

		public string ProgressMessage2
		{
			get { return _progressMessage2; }
			private set
			{
				_progressMessage2 = value;
				OnPropertyChanged("ProgressMessage2");
			}
		}

		/// <summary>
		/// Expanding copies the log gathered so far into Message, while collapsing leaves Message
		/// showing its last text. Header switches label and notifies before IsExpanded does.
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
				if (_isExpanded)
					Message = _tempmessage;

				OnPropertyChanged("IsExpanded");
			}
		}
		#endregion

		#region - 레이블 출력을 위한 메시지 통지 프로퍼티 -

		/// <summary>
		/// Copying the delegate to a local first keeps a handler removed on another thread, between
		/// the check and the call, from causing a NullReferenceException.
		/// </summary>
		protected void OnPropertyChanged(string name)
		{
			PropertyChangedEventHandler handler = PropertyChanged;

			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Appends one line on the UI thread while the calling worker waits. While the panel is
		/// expanded, the box shows the full log.
		/// </summary>
		void SendMessage(string msg)
		{
			// Example: with the panel collapsed, "A" then "B" leave _tempmessage as "A\r\nB\r\n"
			// and Message untouched until the panel opens.
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new System.Action
				(
					() =>
					{
						_tempmessage += msg + System.Environment.NewLine;

						if (IsExpanded)
							Message = _tempmessage;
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
			// Runs synchronously before the worker starts, so the certificate callback and logo
			// are set before any download and before MainView checks CustomizeResouce.
			Initialize();

			try
			{
				// Assigning 0.1 and then 0 raises two Count notifications, so bindings read a
				// change even though the value ends where it started.
				Count = 0.1;
				Count = 0;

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
		/// file named after the entry assembly. A missing file returns at once, and a missing
		/// element or bad value only leaves its flag false.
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
				// "C:\App\Upd.exe.custom.schema".
				string fileName = string.Format("{0}{1}.custom.schema", LocalService.StartupPath, configFile);
				if (!File.Exists(fileName)) return;

				XDocument xmlDoc = XDocument.Load(fileName);

				try
				{
					XElement useExclusiveImageElement = xmlDoc.Element("CustomSchema").Element("Configuration").Element("UseExclusiveImage");
					string value = useExclusiveImageElement.Value;
					// Upper-casing makes the match case-insensitive: "true" and "True" both count,
					// and any other text does not.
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

					// When the image is absent, CustomizeResouce is left untouched, so MainView
					// leaves _logo as it is.
					if (fileinfo.Exists)
					{
						CustomizeResouce.Logo = new BitmapImage(new Uri(fileinfo.FullName));
						CustomizeResouce.Use = true;
					}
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

				// The callback is process-wide: every later certificate check through
				// ServicePointManager goes through it, not only those of this download.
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
				// Each AssemblyDown event carries its value in sender rather than in the event
				// args, and the handlers below convert it.
				asmDown.ProgressBarCaller += OnProgressBarCall;
				asmDown.MessageCaller += OnMessageCall;
				asmDown.MessageProgress += OnMessageProgress;
				asmDown.CountProgress += OnCountProgress;
				asmDown.DownloadProgressMessage += OnDownloadProgressMessage;
				asmDown.DownloadChanged += OnDownloadChanged;

				// 다운로드 ocx 폴더 생성
				_ocxFolder = Path.Combine(LocalService.StartupPath, @"download\ocx");

				// The folder must exist before fsw.Path is set, since FileSystemWatcher throws
				// ArgumentException for a missing directory.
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
				// Both events share one handler whose Contains check keeps a file that is created
				// and then written to a single entry.
				fsw.Created += new FileSystemEventHandler(OnWatcherChanged);

				// Watcher 가동
				fsw.EnableRaisingEvents = true; // FSW 가동

				bool success = true;
				bool isFileSets = false;

				try
				{
					//다운로드 시작
					asmDown.StartAssemblyDown(ref isFileSets);
					// Disposing here stops collection, so _ocxs holds only files seen during
					// StartAssemblyDown, plus the fixed names added next.
					fsw.Dispose();
					UpdateHelper.CompleteUpgrade();
					Thread.Sleep(500);
					Trace.WriteLine("........다운로드 완료.....");

					// Must run before RegisterOcxs, which registers a snapshot of _ocxs taken at
					// that moment.
					SetRegisterOcxFiles();

					RegisterOcxs();
					RegisterFiles();
				}
				catch (Exception exception)
				{
					// Any failure in the download block, WebException included, lands here and
					// puts the previous files back before the login program starts.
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

				// Set before MessageBox.Show so the taskbar already shows the error state while
				// the box waits for the user.
				ThumbnailProgressState = TaskbarItemProgressState.Error;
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

				ThumbnailProgressState = TaskbarItemProgressState.Error;

				// 로그 파일 생성
				LogManager.WriteLog(exception.ToString());
				MessageBox.Show(msg);
				Exit();
			}
		}

		/// <summary>
		/// Shutdown must run on the UI thread, so it is queued there and the worker blocks until it
		/// has run.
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
			// The format "#,##0" groups digits, so 1234567 gives "1,234,567KB / " and 0 gives
			// "0KB / ".
			ProgressMessage1 = string.Format("{0:#,##0}KB / ", e.Current);
			ProgressMessage2 = string.Format("{0:#,##0}KB", e.Total);
		}
		void OnDownloadProgressMessage(object sender, DownloadProgressMessageEventArgs e)
		{
		}
		void OnCountProgress(object sender, EventArgs e)
		{
			Count = Convert.ToDouble(sender);

			// TaskbarItemInfo.ProgressValue runs from 0 to 1.
			ProgressValue = Count / Maximum;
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
		/// Runs on a watcher thread during the download, hence the lock shared with
		/// SetRegisterOcxFiles and RegisterOcxs.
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
			// Only a certificate with no name mismatch, chain error or missing certificate is
			// accepted; any of these makes the request fail.
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		#endregion

		#region - ocx 파일 등록 -
		void SetRegisterOcxFiles()
		{
			// The .dll cannot match the *.ocx filter, so it reaches _ocxs only here; both paths
			// are added whether or not the files came down.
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

			// Major version 6 and above is Windows Vista or later; 5.x systems such as XP register
			// one extra file in the second list.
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


		/// <summary>
		/// Created on first read and cached, so every binding gets the same UCommand instance; its
		/// CanExecute always returns true.
		/// </summary>
		public ICommand DetailButtonButtonComand
		{
			get
			{
				return _detailbuttonComand ?? (_detailbuttonComand =
					new UCommand(OnDetailButtonExcute, CanDetailButtonExcute));
			}
		}

		/// <summary>
		/// Acts only when the command parameter is a Window. It sets the width from IsExpanded as
		/// it stands when the command runs: 579 when expanded, 270 otherwise.
		/// </summary>
		void OnDetailButtonExcute(object obj)
		{
			if (!(obj is Window)) return;

			Window window = obj as Window;

			if (IsExpanded)
			{
				window.Width = 579;
			}
			else
			{
				window.Width = 270;
			}
		}

		bool CanDetailButtonExcute(object obj)
		{
			return true;
		}


		public ICommand CloseButtonButtonComand
		{
			get
			{
				return _closebuttonComand ?? (_closebuttonComand =
					new UCommand(OnCloseButtonExcute, CanCloseButtonExcute));
			}
		}


		/// <summary>
		/// Collapses the details first, so a Window passed as the parameter always ends at the
		/// narrow width of 270.
		/// </summary>
		void OnCloseButtonExcute(object obj)
		{
			IsExpanded = false;

			if (!(obj is Window)) return;

			Window window = obj as Window;

			if (IsExpanded)
			{
				window.Width = 579;
			}
			else
			{
				window.Width = 270;
			}
		}

		bool CanCloseButtonExcute(object obj)
		{
			return true;
		}
	}
}
