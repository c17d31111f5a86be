/*
 * Performs the installation while advancing a progress bar. PerformInstall writes an embedded
 * 7-Zip decoder and a package archive to a temp folder. It unpacks that archive and each inner
 * .7z, then moves each package's folders and files into the install folder. It then creates
 * shortcuts, sets a machine environment variable, records the folder in the shared applications
 * list, and grants Everyone access. The first exception stops the sequence and its message is
 * returned; the temp folder is cleaned up in either case. The work runs on the UI thread, so
 * MovePrBar pumps the dispatcher, and log appends to a daily file once its path is set.
 */
using Setup.Properties;
using System;
using IWshRuntimeLibrary;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;
using System.Threading;
using File = System.IO.File;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace Setup
{
    /// <summary>
    /// Interaction logic for UserControl3.xaml
    /// </summary>
    public partial class UserControl3 : UserControl
    {
        /// <summary>
        /// Key written to the applications list, and the name and description of each shortcut.
        /// </summary>
        private const string JONASAPP = "FieldTime";
        /// <summary>
        /// Win32 broadcast handle and setting-change message, used to tell top-level windows that
        /// the environment block changed.
        /// </summary>
        const int HWND_BROADCAST = 0xffff;
        const uint WM_SETTINGCHANGE = 0x001A;
        /// <summary>
        /// Null until PerformInstall sets it, so log calls made before then write nothing.
        /// </summary>
        private string _logFile;

        /// <summary>
        /// SendNotifyMessage posts to the windows and returns without waiting for them to handle
        /// it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam);

        public UserControl3()
        {
            InitializeComponent();
            DoEvents();
        }

        public string PerformInstall(string installationFolder)
        {
            string error = null;
            DoEvents(); //force progress bar movement
            uc3PrBar.Value = 0;
            // The nominal step count; the real count depends on how many inner archives and
            // packages there are. WPF coerces any extra steps to Maximum, and the final value is
            // logged.
            uc3PrBar.Maximum = 16;
            // Fixed temp folder name; a stale copy from an earlier run is removed first, and
            // failures there are ignored.
            string tempDir = Path.Combine(Path.GetTempPath(), "~FT~Tmp");
            try
            {
                if (Directory.Exists(tempDir))
                {
                    try
                    {
                        DeleteDirectory(tempDir);
                    }
                    catch (Exception)
                    {
                    }
                }

                Directory.CreateDirectory(installationFolder);
                Directory.CreateDirectory($@"{installationFolder}\Logs");

                MovePrBar();

                // One log per yyyyMMdd date; deleting it means a rerun on the same day starts a
                // fresh log.
                _logFile = string.Format(@"{0}\Logs\{1}.install.log", installationFolder, DateTime.Now.Date.ToString("yyyyMMdd"));
                File.Delete(_logFile);

                log("Extracting 7zDec.exe");
                string _7z = $@"{installationFolder}\7zDec.exe";
                // File.Delete does not throw on a missing file, so this only removes an older
                // copy.
                File.Delete(_7z);
                File.WriteAllBytes(_7z, Properties.Resources._7zDec);
                log("Extracting 7zDec.exe - done.");
                MovePrBar();

                Directory.CreateDirectory(tempDir);

                log("Extracting Packages from resources");
                string pckg = $@"{tempDir}\Packages.7zip";
                File.WriteAllBytes(pckg, Properties.Resources.Packages);
                log("Extracting Packages from resources - done.");
                MovePrBar();

                log("Extracting Packages from 'Packages.7zip'");
                // The 7-Zip "e" command extracts without paths, so the inner archives land flat in
                // tempDir, where the next loop finds them.
                RunCmd(_7z, $@"e ""{pckg}""", tempDir);
                log("Extracting Packages from  'Packages.7zip' - done.");
                MovePrBar();

                foreach (var f in Directory.GetFiles(tempDir, "*.7z"))
                {
                    log($@"Extracting files from '{f}'");
                    // "x" keeps paths; the archives are expected to create
                    // tempDir\Packages\<package> and tempDir\_repository.list. RunCmd throws on a
                    // non-zero exit code.
                    RunCmd(_7z, $@"x ""{f}""", tempDir);
                    Thread.Sleep(1024);
                    MovePrBar();
                    log($@"Extracting files from '{f}' - done.");
                    MovePrBar();
                }

                // Each top-level folder replaces the whole same-named folder in the install
                // folder, and each top-level file overwrites its namesake. Packages processed
                // later win on name clashes.
                foreach (var p in Directory.GetDirectories($@"{tempDir}\Packages"))
                {
                    log($@"Moving files of '{p}' to Installation folder");
                    foreach (var d in Directory.GetDirectories(p))
                    {
                        string destDir = Path.Combine(installationFolder, Path.GetFileName(d));
                        if (Directory.Exists(destDir))
                        {
                            DeleteDirectory(destDir);
                        }
                        MoveDirectory(d, destDir);
                    }
                    foreach (var fl in Directory.GetFiles(p))
                    {
                        string fullPath = Path.Combine(installationFolder, Path.GetFileName(fl));
                        if (File.Exists(fullPath))
                        {
                            File.Delete(fullPath);
                        }
                        File.Move(fl, fullPath);
                    }
                    log($@"Moving files of '{p}' to Installation folder - done.");
                    MovePrBar();
                }

                // If extraction produced no _repository.list, File.Move throws and the install
                // fails; MainWindow reads the version from this file.
                string tempFile = $@"{tempDir}\_repository.list";
                string file = $@"{installationFolder}\_repository.list";
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                File.Move(tempFile, file);

                log($@"Creating shortcuts");
                // The launcher file serves as shortcut target and icon, environment value and
                // access target.
                string sAppTargetPath = Path.Combine(installationFolder, "FennotraFieldTime.FennotraApp");

                string commonProgramsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Fennotra Software");
                Directory.CreateDirectory(commonProgramsFolder);
                // Three shortcuts with the same name: in the common Programs menu subfolder, on
                // the common desktop and in the install folder.
                CreateAppShortcut(JONASAPP, commonProgramsFolder, sAppTargetPath, installationFolder);

                //Desktop shortcut
                CreateAppShortcut(JONASAPP, Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), sAppTargetPath, installationFolder);

                //Instalation folder - launcher
                CreateAppShortcut(JONASAPP, installationFolder, sAppTargetPath, installationFolder);
                MovePrBar();

                //Environment variable
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true))
                {
                    if (key != null)
                    {
                        // Quotes keep a path containing spaces as one token.
                        string val = $@"""{sAppTargetPath}""";
                        key.SetValue("FennotraFieldTimePath", val);

                        // Notify all windows of environment block change
                        SendNotifyMessage((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, (UIntPtr)0, "Environment");
                    }
                }
                MovePrBar();

                log($@"Creating shortcuts - done.");

                //Fennotra applications list
                string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string fennotraProgramDataFolder = Path.Combine(commonApplicationData, "Fennotra Software");
                string appFile = Path.Combine(commonApplicationData, @"Fennotra Software\Applications.cfg");
                // Rebuilding from the existing file keeps other applications' entries; on
                // duplicate keys, the later line wins.
                Dictionary<string, string> rows = new Dictionary<string, string>();

                if (File.Exists(appFile))
                {
                    foreach (var row in File.ReadAllLines(appFile))
                    {
                        string[] keyVal = row.Split(new char[] { '=' }, 2);
                        if (keyVal.Count() > 1)
                        {
                            rows[keyVal[0].Trim()] = keyVal[1].Trim();
                        }
                    }
                }

                rows[JONASAPP] = installationFolder;

                // Drops the entry with that literal key and writes "key=value" lines without
                // spaces, sorted, in the form MainWindow parses.
                var lines = rows.Where(t => t.Key != "FennotraFieldTime").Select(p => $@"{p.Key}={p.Value}").OrderBy(p => p).ToList();

                Directory.CreateDirectory(fennotraProgramDataFolder);
                // Overwrites the whole file.
                File.WriteAllLines(appFile, lines);

                //Grant  access rights
                //Installation
                GrantDirAccess(installationFolder, FileSystemRights.ReadAndExecute);
                //logsDir 
                GrantDirAccess(Path.GetDirectoryName(_logFile), FileSystemRights.Modify);
                //Launcher
                GrantFileAccess(Path.Combine(installationFolder, "FennotraFieldTime.FennotraApp"), FileSystemRights.ReadAndExecute);

                // Access is added to the install tree, the log folder and the launcher before this
                // final step.
                MovePrBar();
            }
            catch (Exception ex)
            {
                // Only the outer message is returned; the inner message, if any, is just logged.
                error = ex.Message;
                if (ex.Message != null)
                {
                    log(ex.Message);
                }
                if (ex.InnerException != null && ex.InnerException.Message != null)
                {
                    log(ex.InnerException.Message);
                }
            }

            // Cleanup runs after success and after failure alike; errors here are ignored.
            if (Directory.Exists(tempDir))
            {
                try
                {
                    DeleteDirectory(tempDir);
                }
                catch (Exception)
                {
                }
            }

            MovePrBar();
            // Logs the final bar value, capped at Maximum.
            log($"Steps: {uc3PrBar.Value}");
            return error;
        }

        /// <summary>
        /// Each call adds one step and lets the UI repaint.
        /// </summary>
        private double MovePrBar()
        {
            uc3PrBar.Value++;
            DoEvents();
            return uc3PrBar.Value;
        }

        /// <summary>
        /// The empty delegate at Background priority waits until render and input work have been
        /// processed, so the bar repaints during long synchronous work.
        /// </summary>
        private void DoEvents()
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(delegate { }));
        }

        /// <summary>
        /// Opens, appends to and closes the file on each call; it does nothing while _logFile is
        /// unset.
        /// </summary>
        private void log(string txt)
        {
            if (!string.IsNullOrWhiteSpace(_logFile))
            {
                File.AppendAllText(_logFile, txt + Environment.NewLine);
            }
        }

        /// <summary>
        /// Runs the command hidden and waits for it to end. Standard output is buffered and logged
        /// once after exit, while error lines are logged as they arrive. A non-zero exit code
        /// throws with the command line, and PerformInstall returns that message as its error.
        /// </summary>
        private void RunCmd(string cmd, string args, string workingDir)
        {
            StringBuilder sbOutput = new StringBuilder();
            Process process = new Process()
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
            process.OutputDataReceived += delegate (object s, DataReceivedEventArgs output) {
                sbOutput.AppendLine(output.Data);
            };
            process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs output) {
                // Data is null at end of stream, which logs an empty line.
                log(output.Data);
            };
            process.Start();
            // Both asynchronous reads start before WaitForExit, so a full pipe cannot stall the
            // child. WaitForExit() without a timeout also waits for the redirected streams to
            // finish.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            process.WaitForExit();
            int exitCode = process.ExitCode;
            process.Close();
            log(sbOutput.ToString());
            if (exitCode != 0)
            {
                throw new Exception($@"'{cmd} {args}' ended with exit code {exitCode}.");
            }
        }

        /// <summary>
        /// Builds a .lnk through the Windows Script Host COM object; an existing shortcut is
        /// deleted first, and the icon is taken from the target file.
        /// </summary>
        public static void CreateAppShortcut(string shortcutName, string shortcutPath, string targetFileLocation, string installDir)
        {
            string shortcutLocation = Path.Combine(shortcutPath, shortcutName + ".lnk");

            if (File.Exists(shortcutLocation))
            {
                File.Delete(shortcutLocation);
            }

            WshShell shell = new WshShell();

            IWshShortcut shortcut = shell.CreateShortcut(shortcutLocation) as IWshShortcut;

            shortcut.IconLocation = targetFileLocation;
            shortcut.Description = JONASAPP;
            shortcut.TargetPath = targetFileLocation;
            shortcut.WorkingDirectory = installDir;
            shortcut.WindowStyle = 3; // 1= Normal, 3= Maximize, 7= Minimize
            shortcut.Save();
        }

        private void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            GrantDirInfoAccess(dInfo, fsr);
        }
        /// <summary>
        /// Adds an Allow rule for the Everyone (World) SID to the existing ACL, inheritable by
        /// direct children only because of NoPropagateInherit. It then recurses to set the rule
        /// explicitly on every subfolder and file.
        /// </summary>
        private void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                            fsr,
                                                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                            PropagationFlags.NoPropagateInherit,
                                                            AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);

            dInfo.GetDirectories().ToList().ForEach(d =>
            {
                GrantDirInfoAccess(d, fsr);
            });
            dInfo.GetFiles().ToList().ForEach(f =>
            {
                GrantFileInfoAccess(f, fsr);
            });
        }
        private void GrantFileAccess(string fullPath, FileSystemRights fsr)
        {
            FileInfo fInfo = new FileInfo(fullPath);
            GrantFileInfoAccess(fInfo, fsr);
        }
        /// <summary>
        /// The file rule carries no inheritance flags.
        /// </summary>
        private void GrantFileInfoAccess(FileInfo fInfo, FileSystemRights fsr)
        {
            var dSecurity = fInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                            fsr,
                                                            AccessControlType.Allow));
            fInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Recursive delete, then a poll of up to 128 checks 256 ms apart (about 33 s) until the
        /// folder is gone. Even a folder that never existed costs one 256 ms sleep.
        /// </summary>
        private void DeleteDirectory(string dir)
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            for (int i = 0; i < 128; i++)
            {
                Thread.Sleep(256);
                if (!Directory.Exists(dir))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Recreates the folder tree under dest, then copies every file into it, overwriting
        /// existing files.
        /// </summary>
        private void CopyDirectory(string src, string dest)
        {
            Directory.CreateDirectory(dest);

            foreach (string dirPath in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(src, dest));
            }

            foreach (string fileName in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
            {
                File.Copy(fileName, fileName.Replace(src, dest), true);
            }
        }
        /// <summary>
        /// Copy then delete, which also works across volumes, where Directory.Move does not.
        /// </summary>
        private void MoveDirectory(string src, string dest)
        {
            CopyDirectory(src, dest);
            DeleteDirectory(src);
        }
    }
}
