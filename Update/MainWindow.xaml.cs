/*
 * Drives an update wizard window that finds the install folder from a shared config file, compares
 * the server's repository list with the local one and downloads only the new entries. The
 * constructor fills AppDir, LocalRepoList and ServerRepoList, then either waits for the Next
 * button or, in auto mode, queues NextStep itself. NextStep asks matching browser pipes to close,
 * hands the new entries to updtControl2, and on success appends the host URL to a script file and
 * records the version with UpdateUninstall. Closing the window always launches the installed
 * uninstaller to clear TmpDir.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Setup;
using Update.Properties;

namespace Update
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		const string APPLICATION = "FieldTime";
		const string DISPLAY_NAME = "Fennotra FieldTime";
		const string ENV_VAR_KEY = "FennotraWebApi";
		const string DEFAULT_HOST_URL = "https://apps.portal.example";
		/// <summary>
		/// Install folder, taken from the first config line whose key equals APPLICATION; it stays
		/// null when the file or key is missing, and then no local list is loaded.
		/// </summary>
		public string AppDir { get; set; }
		public bool AutoUpdate { get; set; }
		public string RepoUrl { get; set; }
		public string TmpDir { get; set; }
		public string[] ServerRepoList { get; set; }
		public List<string> LocalRepoList { get; set; }

        public MainWindow()
        {
			System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
			
			InitializeComponent();

			// Synchronously runs an empty action at Background priority, so queued higher-priority
			// dispatcher work such as layout and rendering is processed first and the window can
			// repaint between the blocking steps of this constructor.
			DoEvents();

			var args = System.Environment.GetCommandLineArgs();
			// Auto mode is on only when the first argument is exactly "/auto".
			AutoUpdate = (args != null) && (args.Length > 1) && (args[1] == "/auto");
			TmpDir = Path.Combine(Path.GetTempPath(), "~FT~Tmp");
			LocalRepoList = new List <string>();

			var mainRegPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fennotra Software\Applications.cfg");
			if (File.Exists(mainRegPath))
			{   // Get AppDir from file
				foreach (var line in System.IO.File.ReadAllLines(mainRegPath))
				{
					// Splitting into at most two parts keeps any '=' inside the value, so
					// "KEY=C:\a=b" yields the value "C:\a=b".
					var keyAndValue = line.Split(new[] { '=' }, 2);
					if (keyAndValue.Count() > 1 && keyAndValue[0].Trim() == APPLICATION)
                    {
						AppDir = keyAndValue[1].Trim();
						break;
					}
				}
			}
			if (!string.IsNullOrEmpty(AppDir))
			{   // Get LocalRepoList
				var listfile = AppDir + "\\_repository.list";
				if (File.Exists(listfile))
				{
					foreach (var line in File.ReadAllLines(listfile))
					{
						LocalRepoList.Add(line.Trim());
					}
				}
			}

			updtControl1.Init(this);
			DoEvents();

			// Get ServerRepoList from server
			ServerRepoList = updtControl1.GetServerRepoList();
			// Get ServerVersion from server
			var versionOK = updtControl1.SetServerVersion();
			btnNext.IsEnabled = versionOK;

			DoEvents();

			if (AutoUpdate)
			{
				// BeginInvoke defers NextStep or Close until the constructor has returned and the
				// dispatcher is idle.
				if (versionOK)
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { NextStep(); }));
				else
					Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { Close(); }));

			}

		}
		private void btnClose_Click(object sender, RoutedEventArgs e)
        {
			Close();
        }

		public void DoEvents()
        {
			Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(()=> { }));
		}
		private void btnNext_Click(object sender, RoutedEventArgs e)
		{
			NextStep();
		}
		private void NextStep()
		{
			updtControl1.Visibility = Visibility.Hidden;
			updtControl2.Visibility = Visibility.Visible;
			lblHeader.Content = "Updating FieldTime";
			btnNext.IsEnabled = false;
			List<string> urlList = new List<string>();
			foreach (var repoFile in ServerRepoList)
			{
				// Keeps server entries not already listed locally, in server order, and drops the
				// "Version:" line.
				if (!LocalRepoList.Contains(repoFile) && !repoFile.StartsWith("Version:"))
				{
					urlList.Add(repoFile);
				}
			}
			var ok = true;
			// Without a RepoUrl or any new entry, ok stays true and the completion steps below
			// still run.
			if (!string.IsNullOrEmpty(RepoUrl) && urlList.Any())
			{
				var pipeFolder = "//./pipe/";

				// Named pipes are listed as files under the pipe namespace, so this finds every
				// pipe whose name starts with the browser prefix and APPLICATION.
				IEnumerable<string> Pipes = Directory.GetFiles(pipeFolder, string.Format("FennotraBrowser_{0}_*", APPLICATION));
				foreach (string sPipe in Pipes)
				{
					try
					{
						string pipeName = sPipe.Substring(pipeFolder.Length);

						// tell browser to close and update first
						using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
						using (var sw = new StreamWriter(client))
						{
							// Waits up to 1024 ms; a pipe that does not connect throws and is
							// skipped by the empty catch.
							client.Connect(1024);
							sw.AutoFlush = true;
							var msg = new StringBuilder();
							// Appending a zero char after each character makes the UTF-8 writer
							// emit the bytes of the same text in UTF-16 little-endian form.
							foreach (char c in "close,update")
							{ msg.Append(c).Append((char)0); }
							sw.Write(msg.ToString());
						}
					}
					catch (Exception) { }
				}

				ok = updtControl2.PerformUpdate(this, AppDir, urlList);
			}

			updtControl2.Visibility = Visibility.Hidden;
			updtControl1.Visibility = Visibility.Visible;
			lblHeader.Content = "Completing Updates";
			
			if (ok)
			{
				// These sleeps block the UI thread for three seconds each around the version file
				// update.
				Thread.Sleep(3000);
				UpdateVersionFileWithHostingServerUrl();
				Thread.Sleep(3000);

				updtControl1.lblText1.Content = "Click Finish to exit the Fennotra FieldTime Wizard.";
				updtControl1.lblText2.Content = "";
				updtControl1.lblText3.Content = "";

				const string verKey = "Version:";
				// Reads the version from the local list after the update, e.g. "Version:2.1" gives
				// "2.1".
				var version = File.ReadAllLines(AppDir + "\\_repository.list").FirstOrDefault(line => line.StartsWith(verKey)).Trim().Substring(verKey.Length);
				var uninst = new UpdateUninstall(DISPLAY_NAME, AppDir);
				uninst.DeleteAllUninstalls();
				uninst.UpdateVersion(version);
			}
			else
			{   // update failed
				updtControl1.lblText1.Content = "Click Finish to exit the Fennotra FieldTime Wizard.";
				updtControl1.lblText2.Content = "Update was not successful.";
				updtControl1.lblText3.Content = " Please see log in installation folder and/or try update again.";
			}

			btnClose.Content = "Finish";

            btnNext.Visibility = Visibility.Hidden;
            if (AutoUpdate)
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { Close(); }));
		}

		private void UpdateVersionFileWithHostingServerUrl()
        {
			// Fetch the latest Fennotra PU webapi url from the environment variables. If not found, use the default location
			string hostingServerUrl = Environment.GetEnvironmentVariable(ENV_VAR_KEY, EnvironmentVariableTarget.Machine);
            if (string.IsNullOrWhiteSpace(hostingServerUrl))
			{
				hostingServerUrl = Environment.GetEnvironmentVariable(ENV_VAR_KEY, EnvironmentVariableTarget.User);
			}
			hostingServerUrl = (string.IsNullOrWhiteSpace(hostingServerUrl)) 
				? DEFAULT_HOST_URL 
				: new Uri(hostingServerUrl).GetLeftPart(UriPartial.Authority);
			
			// The line is appended only when the file exists, and each successful run appends one
			// more line.
			var versionFileName = AppDir + "\\_FieldTimeVersion.js"; if (File.Exists(versionFileName))
				using (var sw = File.AppendText(versionFileName))
					sw.WriteLine(@"var hostingServerUrl = """ + hostingServerUrl + @""";");
		}

		private void Window_Closing(object sender, CancelEventArgs e)
        {
			// Delete the Temp folder through the uninstall
			var uninst = AppDir + "\\Uninstall.exe"; 
			if (File.Exists(uninst))
			{
				// The temp path is quoted so a path with spaces reaches the uninstaller as one
				// argument.
				StartProcess(uninst, string.Format("/clear_tmp \"{0}\"", TmpDir), AppDir);
			}
		}

		private void StartProcess(string cmd, string args, string workingDir)
		{
			var proc = new Process
			{
				StartInfo = new ProcessStartInfo
				{
					CreateNoWindow = true,
					UseShellExecute = false,
					WindowStyle = ProcessWindowStyle.Hidden,
					FileName = cmd,
					WorkingDirectory = workingDir,
					Arguments = args
				}
			};
			// Starts the process without waiting for it, so closing continues at once.
			proc.Start();
		}
	}
}
