/*
 * Runs AutoUpdate against a local HTTP server that plays the update site, which a background
 * thread answers from the files dictionary. Each test stores update.dat (and sometimes
 * blacklist.dat) there, then Run calls a() while a WinForms timer answers and records any message
 * box. A downloaded AutoUpdate.exe shows an update was taken, and UpdaterLog reads the arguments
 * it was started with. Every request path is recorded, so a test can tell whether the site was
 * contacted at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Xunit;

namespace AutoUpdate.Tests
{
    public class AutoUpdateTests : IDisposable
    {
        private readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Maps a requested file name, the last path segment, to the text served for it.
        /// </summary>
        private readonly Dictionary<string, string> files = new Dictionary<string, string>();
        private readonly List<string> requests = new List<string>();
        private readonly List<string> dialogs = new List<string>();
        private readonly string port, remote, exe, log;

        public AutoUpdateTests()
        {
            // Binding to port 0 makes the OS pick a free port, which is read and released so
            // HttpListener can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
            remote = "http://127.0.0.1:" + port + "/updates";
            exe = Path.Combine(Application.StartupPath, "AutoUpdate.exe");
            log = Path.Combine(Application.StartupPath, "AutoUpdate.log");
            // Each test starts with neither file, so any file found afterwards comes from the run
            // under test.
            File.Delete(exe);
            File.Delete(log);
            // The wildcard host also accepts requests sent through a proxy for another host name,
            // which UpdateThroughProxy relies on.
            server.Prefixes.Add("http://*:" + port + "/");
            server.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Waits for the started updater to write its log before closing, since the next
            // constructor deletes both files.
            if (File.Exists(exe))
                UpdaterLog();
            server.Close();
        }

        private void Serve()
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, and that ends this thread.
                try { ctx = server.GetContext(); } catch (Exception) { return; }
                string name = ctx.Request.Url.AbsolutePath.Split('/').Last();
                lock (requests) requests.Add(ctx.Request.Url.AbsolutePath);
                // AutoUpdate.exe is served as the bytes of Updater.exe, other names come from
                // files, and unknown names get 404.
                byte[] body = name == "AutoUpdate.exe" ? File.ReadAllBytes(Path.Combine(Application.StartupPath, "Updater.exe"))
                    : files.ContainsKey(name) ? System.Text.Encoding.UTF8.GetBytes(files[name]) : null;
                if (body == null)
                    ctx.Response.StatusCode = 404;
                else
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        // Calls a() as a program does at its start, answering each question with answer and each notice with OK.
        private bool Run(string updateDat, string answer = "No", List<string> Codice = null, string RemotePath = null, string ipPingTest = "", string proxyIP = "", string proxyPort = "")
        {
            files["update.dat"] = updateDat;
            // Ticks run only while a message loop pumps, which happens inside a modal box shown by
            // a(), so they can answer while the test thread is blocked in a().
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    var button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer || b.Text == "OK");
                    if (button == null)
                        continue;
                    // Records "title: text", with the text read from the form's non-public
                    // msgbox_text field.
                    dialogs.Add(form.Text + ": " + form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form));
                    button.PerformClick();
                }
            };
            timer.Start();
            string CommandLine = "";
            bool result = new AutoUpdate().a(ref CommandLine, RemotePath ?? remote, ipPingTest, proxyIP, proxyPort, Codice);
            timer.Stop();
            return result;
        }

        private string UpdaterLog()
        {
            // Polls up to 100 times every 100 ms, about 10 s, then waits 200 ms more because the
            // file can exist before its text is written.
            for (int i = 0; i < 100 && !File.Exists(log); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(log);
        }

        [Fact]
        public void PingTestAnswersForReachableHostsOnly()
        {
            var ping = new PingTest();
            Assert.True(ping.startPingTest(remote + "/update.dat"));
            Assert.True(ping.startPingTest("127.0.0.1"));
            Assert.False(ping.startPingTest("http://host.invalid/"));
            Assert.False(ping.startPingTest("no url"));
        }

        [Fact]
        public void NewerVersionNotAskedStartsTheUpdater()
        {
            // The test expects a line for another exe and a blank line to be skipped, and a third
            // field of False to mean no question.
            Assert.True(Run("0.9.0|old.exe\n\n2.0.0|Example.exe|False"));
            Assert.Empty(dialogs);
            Assert.True(File.Exists(exe));
            // Expects five pipe-separated fields: this executable's path, the remote path with a
            // trailing slash, the exe name, a fixed literal and the current command line.
            Assert.Equal(Application.ExecutablePath + "|" + remote + "/|Example.exe|&**#@!|" + Interaction.Command(), UpdaterLog());
        }

        [Fact]
        public void NewerVersionIsAsked()
        {
            Assert.False(Run("2.0.0|Example.exe", "No"));
            Assert.False(File.Exists(exe));
            Assert.True(Run("2.0.0|Example.exe", "Yes"));
            // dialogs keeps the questions of both runs, so index 1 is the one answered Yes.
            Assert.Equal(2, dialogs.Count);
            Assert.StartsWith("Aggiormamenti automatici: E`disponibile un nuovo aggiornamento (Vers. 2.0.0)", dialogs[1]);
            Assert.True(File.Exists(exe));
        }

        [Fact]
        public void NoNewerVersionNoUpdate()
        {
            Assert.False(Run("1.0.0|Example.exe|False\n0.5|Example.exe|False"));
            Assert.False(File.Exists(exe));
        }

        [Fact]
        public void BlacklistedMachineGetsNoUpdate()
        {
            files["blacklist.dat"] = "PC1\nPC2|AVVISA~Postazione bloccata";
            // A code that matches a plain blacklist line is expected to block the update without a
            // notice.
            Assert.False(Run("2.0.0|Example.exe|False", Codice: new List<string> { "X", "PC1" }));
            Assert.Empty(dialogs);
            Assert.False(Run("2.0.0|Example.exe|False", Codice: new List<string> { "PC2" }));
            // Across both runs only the PC2 line's notice is expected.
            Assert.Equal(new[] { "Avviso: Postazione bloccata" }, dialogs);
            Assert.False(File.Exists(exe));
            Assert.True(Run("2.0.0|Example.exe|False", Codice: new List<string> { "PC3" }));
            Assert.True(File.Exists(exe));
        }

        [Fact]
        public void UnreachablePingHostReadsNothing()
        {
            Assert.False(Run("2.0.0|Example.exe|False", ipPingTest: "http://host.invalid/"));
            // A failed ping is expected to stop a() before any file is requested.
            Assert.Empty(requests);
        }

        [Fact]
        public void UpdateThroughProxy()
        {
            // The .invalid host cannot resolve, so this run fails without a proxy; with the local
            // server as proxy it succeeds, and the path of the proxied download is recorded.
            Assert.False(Run("2.0.0|Example.exe|False", RemotePath: "http://updates.invalid/updates", ipPingTest: "http://127.0.0.1/"));
            Assert.True(Run("2.0.0|Example.exe|False", RemotePath: "http://updates.invalid/updates", ipPingTest: "http://127.0.0.1/", proxyIP: "127.0.0.1", proxyPort: port));
            Assert.Contains("/updates/AutoUpdate.exe", requests);
        }
    }
}
