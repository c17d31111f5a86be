/*
 * Runs in one of two modes chosen by the command line, after looking up the application's install
 * folder in a shared key=value config file under the common application data folder. With
 * /clear_tmp and a temp folder, it moves each staged package's folders and files into the install
 * folder, replacing existing ones. It then grants everyone read/execute on the install tree and
 * modify on Logs, deletes the temp folder, and deletes every installed file that the
 * _repofiles.list manifest does not name. Otherwise it uninstalls: it empties the install folder
 * except its own executable, removes the shortcuts and the machine environment variable, and hands
 * its own deletion to a delayed hidden cmd.exe. It also clears uninstall registry entries through
 * UpdateUninstall and rewrites the config file without the application. Most steps catch their own
 * exceptions, so one locked file or folder does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.AccessControl;
using System.Threading;

namespace Uninstall
{
   class Program
   {
      /// <summary>
      /// Key looked up in the config file, and part of the machine environment variable name
      /// removed on uninstall.
      /// </summary>
      private const string APPLICATION  = "FieldTime";
      /// <summary>
      /// Base name of the shortcut files and part of the application file name granted read/execute
      /// after an update.
      /// </summary>
      private const string JONASAPP     = "FieldTime";
      /// <summary>
      /// Matched exactly against the DisplayName value of uninstall registry entries.
      /// </summary>
      private const string DISPLAY_NAME = "Fennotra FieldTime";

      /// <summary>
      /// Posts the message to the windows without waiting for them to handle it, so an unresponsive
      /// window cannot block the uninstaller.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "SendNotifyMessage", CharSet = CharSet.Auto, SetLastError = true)]
      private static extern bool SendNotifyMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, string lParam);

      /// <summary>
      /// Broadcast handle: the message goes to every top-level window.
      /// </summary>
      const int HWND_BROADCAST = 0xffff;
      const uint WM_SETTINGCHANGE = 0x001A;

      /// <summary>
      /// Returns the length of the short path, or 0 on failure; the managed overload below turns 0
      /// into the unchanged long path.
      /// </summary>
      [DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Auto, SetLastError = true)]
      private static extern int GetShortPathName(
         [MarshalAs(UnmanagedType.LPTStr)] string path,
         [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
         int shortPathLength);

      static void Main(string[] args)
      {
         // Holds every entry of the config file; in uninstall mode it is written back without the
         // application's entry.
         Dictionary<string, string> appToPath = new Dictionary<string, string>();

         // Stays empty when the config file or the APPLICATION entry is missing; the uninstall
         // branch then skips all install-folder deletions.
         string appDir = string.Empty;

         string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
         string appConfig = Path.Combine(commonApplicationData, @"Fennotra Software\Applications.cfg");

         if (File.Exists(appConfig))
         {
            foreach (string line in File.ReadAllLines(appConfig))
            {
               // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c"; lines
               // with no '=' are skipped and a repeated key keeps its last value.
               string[] parts = line.Split(new char[] { '=' }, 2);
               if (parts.Count() > 1)
               {
                  appToPath[parts[0].Trim()] = parts[1].Trim();
               }
            }

            if (appToPath.ContainsKey(APPLICATION))
            {
               appDir = appToPath[APPLICATION];
            }
         }

         string fennotraShortcut = JONASAPP + ".lnk";

         // Update mode: args[0] must be /clear_tmp and args[1] is the temp folder; any other
         // arguments, or none, select uninstall.
         if (args != null && args.Length > 1 && args[0] == "/clear_tmp")
         {
            string app_tmp_dir = args[1];

            if (Directory.Exists(Path.Combine(app_tmp_dir, "Packages")))
            {
               string[] dirs = Directory.GetDirectories(app_tmp_dir + @"\Packages");

               // 4 * 1024 ms is 4096 ms, about four seconds.
               Thread.Sleep(4 * 1024);   // Wait a little - trying to avoid getting a file lock

               // Each Packages subfolder is a package whose direct children are moved into the
               // install folder, so a package enumerated later overwrites same-named items from an
               // earlier one.
               foreach (string dir in dirs)
               {
                  foreach (string subdir in Directory.GetDirectories(dir))
                  {
                     try
                     {
                        // An existing folder of the same name is deleted first because
                        // Directory.Move fails when the destination exists; a failure skips only
                        // this item.
                        string destPath = Path.Combine(appDir, Path.GetFileName(subdir));
                        if (Directory.Exists(destPath))
                        {
                           Directory.Delete(destPath, true);
                        }
                        Directory.Move(subdir, destPath);
                     }
                     catch (Exception) { }
                  }
                  foreach (string file in Directory.GetFiles(dir))
                  {
                     string fileName = Path.GetFileName(file);
                     try
                     {
                        // File.Move also fails on an existing destination, so the old file is
                        // deleted first.
                        string destPath = Path.Combine(appDir, fileName);
                        if (File.Exists(destPath))
                        {
                           File.Delete(destPath);
                        }
                        File.Move(file, destPath);
                     }
                     catch (Exception) { }
                  }
               }

               // GrantDirAccess throws on the first folder or file it cannot change, and this
               // single catch then skips the remaining grants as well.
               try
               {
                  GrantDirAccess(appDir, FileSystemRights.ReadAndExecute);
                  GrantDirAccess(Path.Combine(appDir, "Logs"), FileSystemRights.Modify);
                  GrantFileAccess(Path.Combine(appDir, "Fennotra" + JONASAPP + ".FennotraApp"), FileSystemRights.ReadAndExecute);
               }
               catch (Exception) { }

               try
               {
                  // Runs after the moves, so only leftover staging content is removed here.
                  if (Directory.Exists(app_tmp_dir))
                  {
                     Directory.Delete(app_tmp_dir, true);
                  }
               }
               catch (Exception) { }

               try
               {
                  // The manifest lists install-relative paths to keep; when it is absent, no
                  // cleanup happens.
                  string rev_file_in_app = Path.Combine(appDir, "_repofiles.list");
                  if (File.Exists(rev_file_in_app))
                  {
                     List<string> fileList = File.ReadAllLines(rev_file_in_app).ToList();
                     // These names are kept in addition to the manifest entries.
                     fileList.AddRange(new string[] { "7zDec.exe", "_repository.list", fennotraShortcut });
                     List<string> deleteFiles = new List<string>();

                     string[] files = Directory.GetFiles(appDir, "*.*", SearchOption.AllDirectories);
                     // The +1 skips the separator: with appDir "C:\App" (6 characters),
                     // "C:\App\Logs\a.log" gives relPath "Logs\a.log". This assumes appDir has no
                     // trailing separator.
                     int appDirLen = appDir.Length + 1;
                     foreach (string file in files)
                     {
                        string relPath = file.Substring(appDirLen);
                        // Anything under Logs is kept regardless of the manifest; Contains
                        // compares exact, case-sensitive strings.
                        if (!relPath.StartsWith(@"Logs\") && !fileList.Contains(relPath))
                        {
                           deleteFiles.Add(file);
                        }
                     }
                     foreach (string delFile in deleteFiles)
                     {
                        try
                        {
                           // delFile is already a full path, so Path.Combine returns it unchanged.
                           File.Delete(Path.Combine(appDir, delFile));
                        }
                        catch (Exception) { }
                     }
                  }
               }
               catch (Exception) { }
            }
         }
         else
         {
            // Uninstall mode; with no known install folder, only the registry entries and the
            // config file are touched.
            if (!string.IsNullOrEmpty(appDir) && Directory.Exists(appDir))
            {
               foreach (string subdir in Directory.GetDirectories(appDir))
               {
                  try
                  {
                     // Each subfolder is deleted recursively on its own, so one locked folder does
                     // not stop the others.
                     Directory.Delete(subdir, true);
                  }
                  catch (Exception) { }
               }

               foreach (string file in Directory.GetFiles(appDir))
               {
                  try
                  {
                     if (!file.EndsWith(@"\Uninstall.exe")) // Can not delete itself yet - just wait
                     {
                        File.Delete(file);
                     }
                  }
                  catch (Exception) { }
               }

               try
               {
                  string programsShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), @"Fennotra Software\" + fennotraShortcut);
                  File.Delete(programsShortcut);
               }
               catch (Exception) { }

               try
               {
                  string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), fennotraShortcut);
                  File.Delete(desktopShortcut);
               }
               catch (Exception) { }

               // Opened writable under HKLM; the catch also covers a missing value, which
               // DeleteValue reports by throwing.
               using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true))
               {
                  try
                  {
                     if (key != null)
                     {
                        key.DeleteValue("Fennotra" + APPLICATION + "Path");
                        // Tells running programs that environment settings changed so they can
                        // reload them; this is sent only when the delete succeeded.
                        SendNotifyMessage((IntPtr)HWND_BROADCAST, WM_SETTINGCHANGE, (UIntPtr)0, "Environment");
                     }
                  }
                  catch (Exception) { }
               }

               // Drops the application's entry so it is not written back below.
               if (appToPath.ContainsKey(APPLICATION))
               {
                  appToPath.Remove(APPLICATION);
               }

               {
                  // If the short form cannot be obtained, the long path is used.
                  string uninstallShortPath = GetShortPathName(Path.Combine(appDir, "Uninstall.exe"));
                  // ping with -n 4 waits about three seconds, giving this process time to exit
                  // before del /s /q removes its executable.
                  string cmdArgs = string.Format(@"/c ""ping 127.0.0.1 -n 4 > nul & del /s /q ""{0}""""", uninstallShortPath);
                  // Started hidden and not awaited, so this process can exit while cmd.exe is
                  // still pausing.
                  StartProcess("cmd.exe", cmdArgs, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
               }
            }

            // Runs even when appDir is empty; registry entries are matched by display name only.
            UpdateUninstall uu = new UpdateUninstall(DISPLAY_NAME, appDir);
            uu.DeleteAllUninstalls();

            {
               // Entries are written back sorted, as trimmed key=value lines, which normalizes
               // spacing from the original file.
               List<string> appList = appToPath.Where(t => t.Key != "Fennotra" + APPLICATION).Select(p => p.Key + "=" + p.Value).OrderBy(p => p).ToList();
               File.WriteAllLines(appConfig, appList);
            }
         }
      }

      /// <summary>
      /// The buffer holds the long path's length plus one for the terminator; a zero return
      /// (failure) yields the input unchanged.
      /// </summary>
      public static string GetShortPathName(string longPath)
      {
         StringBuilder shortPath = new StringBuilder(longPath.Length + 1);
         if (GetShortPathName(longPath, shortPath, shortPath.Capacity) == 0)
         {
            return longPath;
         }

         return shortPath.ToString();
      }

      static void GrantDirAccess(string fullPath, FileSystemRights fsr)
      {
         GrantDirInfoAccess(new DirectoryInfo(fullPath), fsr);
      }

      /// <summary>
      /// Adds an Allow rule for the world SID to the folder, inherited by its files and subfolders,
      /// then walks the tree and adds the same rule explicitly to each subfolder and file.
      /// NoPropagateInherit limits inheritance to direct children, so the recursion covers the
      /// deeper levels.
      /// </summary>
      static void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
      {
         DirectorySecurity dSecurity = dInfo.GetAccessControl();
         dSecurity.AddAccessRule(new FileSystemAccessRule(
               new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
               fsr, // FileSystemRights.ReadAndExecute / FileSystemRights.Modify
               InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
               PropagationFlags.NoPropagateInherit,
               AccessControlType.Allow));
         dInfo.SetAccessControl(dSecurity);

         dInfo.GetDirectories().ToList().ForEach(d => GrantDirInfoAccess(d, fsr));
         dInfo.GetFiles().ToList().ForEach(f => GrantFileInfoAccess(f, fsr));
      }

      static void GrantFileAccess(string fullPath, FileSystemRights fsr)
      {
         GrantFileInfoAccess(new FileInfo(fullPath), fsr);
      }

      /// <summary>
      /// Adds a non-inheriting Allow rule for the world SID to one file; a missing file or denied
      /// access throws to the caller.
      /// </summary>
      static void GrantFileInfoAccess(FileInfo fInfo, FileSystemRights fsr)
      {
         FileSecurity fSecurity = fInfo.GetAccessControl();
         fSecurity.AddAccessRule(new FileSystemAccessRule(
               new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
               fsr, // FileSystemRights.ReadAndExecute
               AccessControlType.Allow));
         fInfo.SetAccessControl(fSecurity);
      }

      /// <summary>
      /// Starts the process without waiting; disposing the Process object releases only the handle,
      /// and the child keeps running.
      /// </summary>
      static void StartProcess(string cmd, string args, string workingDir)
      {
         using (System.Diagnostics.Process p = new System.Diagnostics.Process())
         {
            p.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
               CreateNoWindow = true,
               UseShellExecute = false,
               WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
               FileName = cmd,
               WorkingDirectory = workingDir,
               Arguments = args
            };
            p.Start();
         }
      }
   }
}
