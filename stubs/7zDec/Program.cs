// Stand-in for 7zDec.exe, 7-Zip's decoder, which Setup writes into the installation folder and
// Setup and Update run as `7zDec e "<archive>"` (extract without folders) and `7zDec x "<archive>"`
// (extract with folders) in their working folder. It hands both on to 7-Zip's `7z` command
// (Debian's p7zip-full), which must be on PATH, and passes on its exit code.
using System;
using System.Diagnostics;

namespace SevenZipDec
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 || (args[0] != "e" && args[0] != "x"))
            {
                Console.Error.WriteLine("Usage: 7zDec e|x <archive>");
                return 1;
            }

            var startInfo = new ProcessStartInfo("7z", $"{args[0]} -y \"{args[1]}\"") { UseShellExecute = false };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
