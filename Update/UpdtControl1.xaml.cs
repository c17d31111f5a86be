/*
 * Downloads the server's repository list and compares its version line with the local list's, to
 * decide whether an update is offered. The outcome is shown in three labels. Init must run first,
 * because it sets the main window's repository URL that GetServerRepoList reads. SetServerVersion
 * reads ServerRepoList and LocalRepoList from the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Controls;
using Update.Properties;

namespace Update
{
	/// <summary>
	/// Interaction logic for UpdtControl1.xaml
	/// </summary>
	public partial class UpdtControl1 : UserControl
	{
		const string VERSION_KEY = "Version:";
		private MainWindow _mainWindow;

		public UpdtControl1()
		{
			InitializeComponent();
		}

		public void Init(MainWindow mainWindow)
		{
			_mainWindow = mainWindow;
			// The repository URL is the trimmed WEB_API setting plus a fixed subfolder, and both
			// the list and the packages are fetched from it.
			_mainWindow.RepoUrl = Settings.Default.WEB_API.Trim() + "/FieldTime/";
		}

		public string[] GetServerRepoList()
		{
			try
			{
				using (var client = new WebClient())
				{
					// The text is split on CR or LF, each line trimmed and blank lines dropped, so
					// "Version: 1.2\r\n\r\na.7z" gives two entries.
					return client.DownloadString(_mainWindow.RepoUrl + "_repository.list")
						.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(line => line.Trim())
						.Where(line => line.Length > 0)
						.ToArray();
				}
			}
			catch (Exception ex)
			{
				// On any failure the reason goes to lblText3 and an empty list is returned, so
				// SetServerVersion later finds no server version.
				lblText3.Content = "The update server can not be reached: " + ex.Message;
				return new string[0];
			}
		}

		public bool SetServerVersion()
		{
			var serverVersion = GetVersion(_mainWindow.ServerRepoList);
			var localVersion = GetVersion(_mainWindow.LocalRepoList);
			lblText2.Content = "Installed version: " + localVersion;
			if (string.IsNullOrEmpty(serverVersion))
			{   // lblText3 tells why, when the server gave no answer
				lblText1.Content = "No new version was found. Click Cancel to exit.";
				return false;
			}
			lblText3.Content = "New version: " + serverVersion;
			// An exact string comparison: any difference, even an older server version, offers the
			// update.
			if (serverVersion == localVersion)
			{
				lblText1.Content = "FieldTime is up to date. Click Cancel to exit.";
				return false;
			}
			lblText1.Content = "Click Next to update FieldTime.";
			return true;
		}

		private static string GetVersion(IEnumerable<string> repoList)
		{
			// The first line starting with the key wins, so "Version: 2.1 " yields "2.1"; a list
			// without such a line yields "".
			var versionLine = repoList.FirstOrDefault(line => line.StartsWith(VERSION_KEY));
			return versionLine == null ? "" : versionLine.Substring(VERSION_KEY.Length).Trim();
		}
	}
}
