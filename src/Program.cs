/*
 * Shows a crash-report window for one folder of crash logs. If another copy of this same
 * executable is already running, it brings that copy's window forward and exits. With arguments,
 * it takes the log folder, a display name and a process id, and waits for that process to end.
 * Without arguments, it uses the most recently written folder under the fallback directory. It
 * then writes a Crash.report header, gathers the permitted log files and runs the CrashReporter
 * form, showing any exception in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Acclimate_Crash_Reporter
{
    static class Program
    {
        /// <summary>
        /// Relative path resolved against the current directory; used only when no arguments are
        /// given.
        /// </summary>
        private static readonly string FALLBACK_DIRECTORY = "../../CrashLogs";
        /// <summary>
        /// Matched exactly against Path.GetExtension, which includes the dot and compares
        /// case-sensitively, so ".TXT" is not picked up.
        /// </summary>
        private static readonly string[] ALLOWED_EXTENSIONS = { ".txt", ".dmp", ".record", ".report" };

        [DllImport("User32.dll", SetLastError = true)]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// Matches on both process name and full executable path, so an unrelated program with the
        /// same name is not treated as a prior copy; returns null if none.
        /// </summary>
        private static Process HasPriorProcess()
        {
            Process curr = Process.GetCurrentProcess();
            return Process.GetProcessesByName(curr.ProcessName)
                .FirstOrDefault(p => (p.Id != curr.Id) && (p.MainModule.FileName == curr.MainModule.FileName));
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Process prior = HasPriorProcess();
            if (prior != null) {
                SwitchToThisWindow(prior.MainWindowHandle, true);
                return;
            }

            try
            {
                string directory = null;
                string name;
                if (args.Length > 0) {
                    // Sets the current directory to the executable's folder, so relative paths
                    // resolve from there instead of from the caller's working directory.
                    Directory.SetCurrentDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
                    directory = args[0];
                    name = args[1];
                    // Drops the first and last character when the path begins with a quote, e.g.
                    // "\"C:\Logs\Run7\"" becomes C:\Logs\Run7.
                    if (directory.StartsWith("\"")) directory = directory.Substring(1, directory.Length - 2);

                    int PID = int.Parse(args[2]);
                    // Polls every 50 ms until the crashed process exits; if it is already gone,
                    // GetProcessById throws and the wait is skipped.
                    try {
                        Process p = Process.GetProcessById(PID);
                        while (!p.HasExited)
                            Thread.Sleep(50);
                    } catch (Exception) {}
                }
                else {
                    name = "TEST-PROJECT";
                    if (Directory.Exists(FALLBACK_DIRECTORY)) {
                        directory = Directory.EnumerateDirectories(FALLBACK_DIRECTORY, "*", SearchOption.TopDirectoryOnly)
                            .OrderByDescending(d => Directory.GetLastWriteTime(d))
                            .FirstOrDefault();
                    }
                    // No log folder was found, so it exits without showing anything.
                    if (string.IsNullOrEmpty(directory)) return;
                }

                // Must run before any form or control is created.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var config = CrashReporter.GetConfig();

                // Overwrites any earlier Crash.report; because ".report" is allowed, the file
                // appears in the list gathered below.
                using (var fs = File.Create(Path.Combine(directory, "Crash.report")))
                using (var sw = new StreamWriter(fs)) {
                    sw.Write("CrashLog 1\n");
                    sw.Write(config.originalBuild);
                }
                
                string[] files = Directory.GetFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(f => ALLOWED_EXTENSIONS.Contains(Path.GetExtension(f))).ToArray();

                // Title example: name "Game" with directory "C:\Logs\Run7\" has the trailing
                // backslash trimmed, giving "Game (Run7)".
                Application.Run(new CrashReporter(
                    name + " (" + Path.GetFileName(directory.TrimEnd('\\')) + ")",
                    files,
                    config,
                    directory
                ));
            }
            catch (Exception e) { 
                string message = null;
                // The resource lookup can fail on its own, so a built-in English text is used when
                // it throws or is empty.
                try {
                    message = Strings.Exception_Msg;
                }
                catch (Exception) { }
                if (string.IsNullOrEmpty(message))
                    message = "The application ended unexpectedly, but there was a problem with the automatic crash-reporter. Please report this to the developer";
                MessageBox.Show(message + ":\n\n" + e.Message);
            }
        }

        public static string[] SplitSingle (this string s, char c) { return s.Split(c); }
    }
}
