/*
 * Runs the setup wizard by switching between three panels with a step counter, and on launch hands
 * over to an existing installation's updater if one is found. The constructor reads the shared
 * applications list that UserControl3.PerformInstall writes. If the list names a folder for this
 * app that contains Update.exe, the constructor starts it and closes the window. Otherwise Next
 * moves from the welcome panel to the folder chooser, and then runs the install. After a
 * successful install it appends the hosting server URL to the version script and registers the
 * uninstall entry through UpdateUninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Setup
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Wizard step used by btnNext_Click: 0 shows the folder page and 1 runs the install. The
        /// install branch increments it twice, to 3, and hides Next, so no branch runs after that.
        /// </summary>
        private int _ucCounter;

        /// <summary>
        /// Key looked up in the applications list; UserControl3 writes its entry under the same
        /// value.
        /// </summary>
        private const string APPLICATION = "FieldTime";
        /// <summary>
        /// Display name used both to find existing uninstall entries and to name the new one.
        /// </summary>
        private const string DISPLAY_NAME = "Fennotra FieldTime";

        /// <summary>
        /// Environment variable read at machine scope first, then at user scope.
        /// </summary>
        private const string ENV_VAR_KEY = "FennotraWebApi";
        /// <summary>
        /// Used when neither variable is set; it is written as is, without being cut down to its
        /// authority.
        /// </summary>
        private const string DEFAULT_HOST_URL = "https://apps.portal.example";

        public string AppDir { get; set; }

        public MainWindow()
        {
            InitializeComponent();

            // Invoking an empty delegate at Background priority waits until the dispatcher has
            // handled pending higher-priority work, such as the first render, before the file
            // checks run.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));

            _ucCounter = 0;

            //Read app installation directory from environment  applications list
            var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var appFile = Path.Combine(commonApplicationData, @"Fennotra Software\Applications.cfg");

            if (File.Exists(appFile))
            {
                foreach (var row in File.ReadAllLines(appFile))
                {
                    // A limit of two parts keeps any further '=' in the value: "FieldTime =
                    // C:\A=B" gives the key "FieldTime" and the value "C:\A=B" after trimming.
                    string[] keyVal = row.Split(new char[] { '=' }, 2);
                    // Lines without '=' are skipped, and the first matching entry wins.
                    if (keyVal.Count() > 1 && keyVal[0].Trim() == APPLICATION)
                    {
                        AppDir = keyVal[1].Trim();
                        break;
                    }
                }
            }

            // With no entry, or an empty value, the wizard stays open for a fresh install.
            if (!string.IsNullOrEmpty(AppDir))
            {
                string updateFile = AppDir + @"\Update.exe";
                if (File.Exists(updateFile))
                {
                    StartProcess(updateFile, "", AppDir);
                    // Close is queued so that it runs after the constructor returns. The updater
                    // is not waited on.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { Close(); }));
                }
            }
        }

        /// <summary>
        /// Starts the process hidden and returns at once, without waiting or reading an exit code.
        /// </summary>
        private void StartProcess(string cmd, string args, string workingDir)
        {
            Process process = new Process()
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
            process.Start();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_ucCounter == 0)
            {
                userControl1.Visibility = System.Windows.Visibility.Hidden;
                userControl2.Visibility = System.Windows.Visibility.Visible;

                lblHeader.Content = "Installation Folder";

                _ucCounter++;
            }
            else if (_ucCounter == 1)
            {
                // The folder text is used as typed. The install runs synchronously on the UI
                // thread, and the screen only updates through UserControl3's dispatcher pumping.
                AppDir = userControl2.GetInstallationFolder();
                userControl2.Visibility = System.Windows.Visibility.Hidden;
                userControl3.Visibility = System.Windows.Visibility.Visible;
                lblHeader.Content = "Installing FieldTime";

                //disable button
                btnNext.IsEnabled = false;

                // null means success; otherwise this holds the exception message.
                string error = userControl3.PerformInstall(AppDir);
                _ucCounter++;

                if (error == null)
                {
                    // These pauses block the UI thread; the URL is written only on success.
                    System.Threading.Thread.Sleep(1000 * 3);
                    UpdateVersionFileWithHostingServerUrl();
                    System.Threading.Thread.Sleep(1000 * 3);
                }

                userControl3.Visibility = System.Windows.Visibility.Hidden;
                userControl1.Visibility = System.Windows.Visibility.Visible;
                lblHeader.Content = "Completing the FieldTime Wizard";
                // Panel 1 is reused as the final page, with the outcome text.
                userControl1.lblText.Content = error == null
                    ? "Click Finish to exit the FieldTime Wizard."
                    : $"Installation was not successful: {error}{Environment.NewLine}Please see log in installation folder and/or try installation again.{Environment.NewLine}Click Finish to exit the FieldTime Wizard.";
                btnClose.Content = "Finish";
                btnNext.Visibility = System.Windows.Visibility.Hidden;

                if (error == null)
                {
                    try
                    {
                        var verKey = "Version:";
                        // Takes the first line starting with "Version:" and cuts off the key, so
                        // "Version:2.1" gives "2.1". If no line matches, the null result throws,
                        // the empty catch absorbs it, and registration is skipped.
                        var ver = File.ReadAllLines(AppDir + @"\_repository.list").FirstOrDefault(line => line.StartsWith(verKey)).Trim().Substring(verKey.Length);
                        var uu = new UpdateUninstall(DISPLAY_NAME, AppDir);
                        // Clears same-named entries in both hives, so UpdateVersion then takes its
                        // create branch.
                        uu.DeleteAllUninstalls();
                        uu.UpdateVersion(ver);
                    }
                    catch (Exception)
                    {
                    }
                }

                _ucCounter++;
            }
        }

        /// <summary>
        /// Appends a JavaScript variable assignment to _FieldTimeVersion.js; if the file is
        /// missing, nothing is written.
        /// </summary>
        private void UpdateVersionFileWithHostingServerUrl()
        {
            string hostingServerUrl = Environment.GetEnvironmentVariable(ENV_VAR_KEY, EnvironmentVariableTarget.Machine);
            if(string.IsNullOrWhiteSpace(hostingServerUrl))
            {
                hostingServerUrl = Environment.GetEnvironmentVariable(ENV_VAR_KEY, EnvironmentVariableTarget.User);
            }
            hostingServerUrl = string.IsNullOrWhiteSpace(hostingServerUrl) ? DEFAULT_HOST_URL : new Uri(hostingServerUrl).GetLeftPart(UriPartial.Authority);            
            string verFilePath = AppDir + @"\_FieldTimeVersion.js";
            if (File.Exists(verFilePath))
            {
                // Each run appends another line; under JavaScript var semantics, the last
                // assignment wins.
                using (StreamWriter fileStream = File.AppendText(verFilePath))
                {
                    fileStream.WriteLine($"var hostingServerUrl = \"{hostingServerUrl}\";");
                }
            }
        }
    }
}
