/*
 * Drives the real program from start to finish: each test runs the assembly's entry point on an
 * STA thread, waits for its first form, and acts on that form through the form's own thread. It
 * then checks that Main returns within five seconds. Crash folders are created under a fresh temp
 * directory. One test runs a minimal SMTP server on the configured port to capture the mail that
 * Send produces.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Acclimate_Crash_Reporter
{
    /// <summary>
    /// Runs Main as users do. One class: the tests share OpenForms and the current directory.
    /// </summary>
    public class CrashReporterTests
    {
        private Thread main;

        // Returns Main's first form, or null when it ends without one.
        private Form Start(params string[] args)
        {
            // Main runs on its own thread so this thread stays free to poll OpenForms, and Windows
            // Forms needs the STA apartment.
            main = new Thread(() => typeof(CrashReporter).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            while (main.IsAlive && Application.OpenForms.Count == 0) Thread.Sleep(50);
            return main.IsAlive ? Application.OpenForms[0] : null;
        }

        private void Ends(Form form, Action action)
        {
            // Invoke runs the action on the form's UI thread, and the join then shows that the
            // action let Main finish.
            form.Invoke(action);
            Assert.True(main.Join(5000));
        }

        private static T Find<T>(Form form, int index = 0)
        {
            // Controls[0] is the FlowLayoutPanel, and index counts controls of type T in layout
            // order, so Button 0 is Send and Button 1 is Don't Send.
            return form.Controls[0].Controls.OfType<T>().ElementAt(index);
        }

        private static string NewFolder(params string[] files)
        {
            // A random directory name keeps tests from seeing each other's files, and the folder
            // itself is named crash.
            string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "crash")).FullName;
            foreach (string file in files)
                File.WriteAllText(Path.Combine(directory, file), file);
            return directory;
        }

        [Fact]
        public void ReportsTheCrashFolderAndDontSendCloses()
        {
            string directory = NewFolder("log.txt", "core.dmp", "play.record", "x.TXT", "notes.md");
            Form form = Start("\"" + directory + "\"", "Game", "-1");
            Assert.Equal("Game (crash)", form.Text);
            Assert.Equal("CrashLog 1\n1.0.0", File.ReadAllText(Path.Combine(directory, "Crash.report")));
            // The expected list holds the Crash.report written at start-up plus the log, dump and
            // record files; x.TXT and notes.md must not appear.
            Assert.Equal(new[] { "Crash.report", "core.dmp", "log.txt", "play.record" },
                Find<ListBox>(form).Items.Cast<string>().OrderBy(f => f, StringComparer.Ordinal));
            Ends(form, Find<Button>(form, 1).PerformClick);
        }

        [Fact]
        public void WithoutArgumentsReportsTheNewestFolderOrNothing()
        {
            string root = Path.GetDirectoryName(NewFolder());
            // With no arguments, the search for crash folders depends on the working directory;
            // before any CrashLogs folder exists, Main should end without a form.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(root, "bin", "Debug")).FullName);
            Assert.Null(Start());
            // Back-dating old makes new the most recently written folder, and the title must name
            // new.
            Directory.SetLastWriteTime(Directory.CreateDirectory(Path.Combine(root, "CrashLogs", "old")).FullName, DateTime.Now.AddDays(-1));
            Directory.CreateDirectory(Path.Combine(root, "CrashLogs", "new"));
            Form form = Start();
            Assert.Equal("TEST-PROJECT (new)", form.Text);
            Ends(form, form.Close);
        }

        [Fact]
        public void StartupFailureShowsTheMessage()
        {
            Form box = Start("/no/such/folder", "Game", "-1");
            // Mono's message box keeps its text in this field.
            Assert.Matches("^The application ended unexpectedly.* developer:\n\nCould not find",
                (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            Ends(box, box.Close);
        }

        [Fact]
        public async Task SendMailsTheDescriptionAndFiles()
        {
            string directory = NewFolder("log.txt", "core.dmp");
            var listener = new TcpListener(IPAddress.Loopback, CrashReporter.GetConfig().smtpPort);
            listener.Start();
            // A plain SMTP server's side of one mail, keeping every line it gets.
            Task<string> mail = Task.Run(() => {
                using (TcpClient client = listener.AcceptTcpClient()) {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    string lines = "", line;
                    writer.WriteLine("220 localhost");
                    while ((line = reader.ReadLine()) != null) {
                        // ReadLine drops the CRLF, so captured lines are joined with \n, which is
                        // why the assertions below use \n.
                        lines += line + "\n";
                        // 354 after DATA invites the message body, and every other line, the body
                        // included, gets 250; the loop ends when the client closes the connection.
                        writer.WriteLine(line == "DATA" ? "354 go on" : "250 ok");
                    }
                    return lines;
                }
            });
            Form form = Start(directory, "Game", "-1");
            Ends(form, () => {
                Find<TextBox>(form).Text = "It froze";
                Find<Button>(form).PerformClick();
            });
            string text = await mail;
            Assert.Contains("MAIL FROM:<reporter@localhost>\nRCPT TO:<developer@localhost>", text);
            Assert.Contains("Subject: Game (crash)", text);
            Assert.Contains("\nIt froze\n", text);
            // GetFiles now also returns the Crash.report written at start-up, so each file in the
            // folder must appear in the mail as base64 text after its filename header.
            foreach (string file in Directory.GetFiles(directory))
                Assert.Contains("filename=" + Path.GetFileName(file) + "\n\n" + Convert.ToBase64String(File.ReadAllBytes(file)), text);
            listener.Stop();
        }
    }
}
