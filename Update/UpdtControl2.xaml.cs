/*
 * Downloads each named archive from the repository URL into a fresh temp folder, unpacks it with
 * 7zDec.exe, and moves the unpacked Packages contents into the application folder. Each step is
 * written to a daily log under Logs. A folder or file that can't be moved is logged and left in
 * the temp folder, and the update goes on. Any other exception is logged and makes PerformUpdate
 * return false. Only on success is the server's repository list written over the local
 * _repository.list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Controls;

namespace Update
{
	/// <summary>
	/// Interaction logic for UpdtControl2.xaml
	/// </summary>
	public partial class UpdtControl2 : UserControl
	{
		/// <summary>
		/// Set at the start of PerformUpdate; until then log() writes nothing.
		/// </summary>
		private string _logFile;

		public UpdtControl2()
		{
			InitializeComponent();
		}

		public bool PerformUpdate(MainWindow mainWindow, string appDir, List<string> urlList)
		{
			updtPrBar.Value = 0;
			// For 3 archives the maximum is 8: one step once the temp folder is ready, two per
			// archive (download, extract) and one after the list is written.
			updtPrBar.Maximum = 2 * urlList.Count + 2;
			try
			{
				Directory.CreateDirectory(appDir + "\\Logs");
				// The name holds only the date, so all runs on the same day append to one file.
				_logFile = string.Format("{0}\\Logs\\{1}.update.log", appDir, DateTime.Now.Date.ToString("yyyyMMdd"));

				var tmpDir = mainWindow.TmpDir;
				if (Directory.Exists(tmpDir))
				{
					// The old temp folder is removed first so leftovers from an earlier run are
					// not moved into the application folder.
					Directory.Delete(tmpDir, true);
				}
				Directory.CreateDirectory(tmpDir);
				MovePrBar(mainWindow);

				var _7z = appDir + "\\7zDec.exe";
				using (var client = new WebClient())
				{
					foreach (var name in urlList)
					{
						var file = Path.Combine(tmpDir, name);
						log($"Downloading '{mainWindow.RepoUrl + name}'");
						client.DownloadFile(mainWindow.RepoUrl + name, file);
						log($"Downloading '{mainWindow.RepoUrl + name}' - done.");
						MovePrBar(mainWindow);

						log($"Extracting files from '{file}'");
						// "x" extracts with folders into tmpDir; a nonzero exit code throws in
						// RunCmd, which ends the whole update with false.
						RunCmd(_7z, $"x \"{file}\"", tmpDir);
						log($"Extracting files from '{file}' - done.");
						MovePrBar(mainWindow);
					}
				}

				// The archives are expected to unpack into Packages\<package>; without that folder
				// GetDirectories throws and the update returns false.
				foreach (var p in Directory.GetDirectories(tmpDir + "\\Packages"))
				{
					log($"Moving files of '{p}' to Installation folder");
					foreach (var d in Directory.GetDirectories(p))
					{
						try
						{
							// Each subfolder replaces the same-named folder in appDir as a whole,
							// not file by file.
							MoveDirectory(d, Path.Combine(appDir, Path.GetFileName(d)));
						}
						catch (Exception ex)
						{   // Uninstall.exe /clear_tmp moves it when the window closes
							log($"'{d}' is left for later: {ex.Message}");
						}
					}
					foreach (var fl in Directory.GetFiles(p))
					{
						try
						{
							var fullPath = Path.Combine(appDir, Path.GetFileName(fl));
							if (File.Exists(fullPath))
							{
								// The target is deleted first because File.Move fails when the
								// destination exists.
								File.Delete(fullPath);
							}
							File.Move(fl, fullPath);
						}
						catch (Exception ex)
						{   // Update.exe itself, while it runs
							log($"'{fl}' is left for later: {ex.Message}");
						}
					}
					log($"Moving files of '{p}' to Installation folder - done.");
				}

				// Written only after all moves, so a failed update keeps the old list and thus the
				// old installed version.
				File.WriteAllLines(appDir + "\\_repository.list", mainWindow.ServerRepoList);
				MovePrBar(mainWindow);
				log("Update - done.");
				return true;
			}
			catch (Exception ex)
			{
				log(ex.Message);
				if (ex.InnerException != null)
				{
					log(ex.InnerException.Message);
				}
				return false;
			}
		}

		private void MovePrBar(MainWindow mainWindow)
		{
			updtPrBar.Value++;
			// DoEvents lets the window repaint the bar during this long synchronous work on the UI
			// thread.
			mainWindow.DoEvents();
		}

		private void log(string txt)
		{
			if (!string.IsNullOrWhiteSpace(_logFile))
			{
				File.AppendAllText(_logFile, txt + Environment.NewLine);
			}
		}

		private void RunCmd(string cmd, string args, string workingDir)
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
					Arguments = args,
					RedirectStandardError = true,
					RedirectStandardOutput = true
				}
			};
			proc.Start();
			// Stderr is read asynchronously while stdout is read to its end, so neither redirected
			// pipe can fill up and block the child.
			var error = proc.StandardError.ReadToEndAsync();
			log(proc.StandardOutput.ReadToEnd());
			log(error.Result);
			proc.WaitForExit();
			if (proc.ExitCode != 0)
			{
				throw new Exception($"'{cmd} {args}' ended with exit code {proc.ExitCode}.");
			}
		}

		/// <summary>
		/// The destination is cleared first, so files missing from src don't survive. The folder
		/// tree is then rebuilt, every file is copied with overwrite, and only then is src deleted.
		/// If a copy throws, src stays in place.
		/// </summary>
		private void MoveDirectory(string src, string dest)
		{
			if (Directory.Exists(dest))
			{
				Directory.Delete(dest, true);
			}
			Directory.CreateDirectory(dest);
			foreach (var dirPath in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
			{
				Directory.CreateDirectory(dirPath.Replace(src, dest));
			}
			foreach (var fileName in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
			{
				File.Copy(fileName, fileName.Replace(src, dest), true);
			}
			Directory.Delete(src, true);
		}
	}
}
