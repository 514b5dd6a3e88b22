/*
 * Test harness that runs MainForm on a dedicated thread. It replaces Console.In with a blocking
 * queue of page lines, which the stub's input thread reads, and captures Console.Out in a
 * StringWriter. Tests feed lines with Page and then poll with Pump or WaitFor, which spin the
 * message loop so the stub's queued actions run. Reflection reaches private fields of Settings,
 * MainForm, NotifyIcon and balloon forms.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DalvoNia.Tests
{
    // MainForm uruchomiony jak w Program, sterowany przez wejście i wyjście zastępnika WebView2
    sealed class App : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public static readonly string Home = Environment.GetEnvironmentVariable("HOME");
        public static readonly string Opened = Path.Combine(Home, "opened");
        private readonly BlockingCollection<string> input = new BlockingCollection<string>();
        private readonly StringWriter output = new StringWriter();
        public readonly MainForm Form;
        public readonly NotifyIcon Tray;

        static App()
        {
            // Mono uruchamia adres z Process.Start jak plik: tu leżą skrypty o nazwach adresów
            Environment.CurrentDirectory = Home;
            foreach (string url in new[] { "https://example.org/a", "mailto:ala@example.org", "file:///etc/passwd" })
            {
                // Creates the folders implied by the slashes in each address beneath Home, so the
                // relative write on the next line resolves against the current directory; an
                // address without a slash needs only Home.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Home, url)));
                // Each script appends its own address to Opened, so tests can see which links were
                // launched.
                File.WriteAllText(url, "#!/bin/sh\necho " + url + " >> " + Opened + "\n");
                // Waits for chmod so the script is executable before any test can launch it.
                Process.Start("chmod", "+x " + url).WaitForExit();
            }
        }

        // każde uruchomienie we własnym wątku: Application.Exit kończy kolejkę komunikatów wątku
        public static void Run(string settings, bool hidden, Action<App> test)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var app = new App(settings, hidden)) test(app);
                }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            // Rethrows on the caller's thread while keeping the test thread's original stack
            // trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static void Run(Action<App> test)
        {
            // Default settings mark the first run as done.
            Run("first_run_done=1", false, test);
        }

        private App(string settings, bool hidden)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNia");
            Directory.CreateDirectory(dir);
            // With null settings, any existing ini file is left unchanged.
            if (settings != null) File.WriteAllText(Path.Combine(dir, "ustawienia.ini"), settings);
            // Sets the static values field of Settings to null, since that static field is shared
            // by every App in the process.
            typeof(Settings).GetField("values", Hidden).SetValue(null, null);
            File.Delete(Opened);
            // Both redirections must happen before the form exists, because the stub reads
            // Console.In at the first navigation.
            Console.SetOut(output);
            Console.SetIn(new Lines(input));
            Form = new MainForm(hidden);
            Tray = (NotifyIcon)typeof(MainForm).GetField("tray", Hidden).GetValue(Form);
            Form.Show();
            // The constructor returns only once the first navigation has been printed.
            WaitFor("navigate ");
        }

        public string Output
        {
            get { return output.ToString(); }
        }

        // linia od strony: wiadomość (JSON) albo odnośnik
        public void Page(string line)
        {
            input.Add(line);
        }

        public void Pump(Func<bool> done)
        {
            // Stops after at most 500 rounds of 10 ms, about 5 s plus event time, then asserts
            // with the full output.
            for (int i = 0; i < 500 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done(), "czekano na stan; wyjście:\n" + Output);
        }

        public string WaitFor(string text)
        {
            Pump(() => Output.Contains(text));
            // Returns the first matching line, so waiting again for the same text yields the
            // earlier line.
            return Output.Split('\n').First(l => l.Contains(text)).Trim();
        }

        // wynik odpowiedzi "post {"id":N,"result":...}" na wiadomość z id
        public string Call(string json, int id)
        {
            Page(json);
            string post = WaitFor("post {\"id\":" + id + ",");
            // For post {"id":3,"result":true}, at points past "result": and dropping the final
            // character (the closing brace) yields true.
            int at = post.IndexOf("\"result\":") + 9;
            return post.Substring(at, post.Length - at - 1);
        }

        public ToolStripItem Item(string text)
        {
            var items = Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().ToList();
            // Assumes items[1] has a submenu and adds its entries, so matching covers both menu
            // levels; First throws if nothing matches.
            items.AddRange(((ToolStripMenuItem)items[1]).DropDownItems.Cast<ToolStripItem>());
            return items.First(i => i.Text.StartsWith(text));
        }

        public void TrayEvent(string method, EventArgs e)
        {
            // Invokes the nonpublic NotifyIcon method named by the caller, passing e as its only
            // argument.
            typeof(NotifyIcon).GetMethod(method, Hidden).Invoke(Tray, new object[] { e });
        }

        // dymki przy ikonie: "tytuł: treść"
        public static string[] Balloons()
        {
            return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow")
                .Select(f => f.GetType().GetField("title", Hidden).GetValue(f) + ": " + f.GetType().GetField("text", Hidden).GetValue(f))
                .ToArray();
        }

        public void Dispose()
        {
            // CompleteAdding makes ReadLine return null, which ends the stub's input loop.
            if (!Form.IsDisposed) Item("Zakończ program").PerformClick();
            input.CompleteAdding();
        }

        private sealed class Lines : TextReader
        {
            private readonly BlockingCollection<string> lines;

            public Lines(BlockingCollection<string> lines)
            {
                this.lines = lines;
            }

            public override string ReadLine()
            {
                string line;
                // A timeout of -1 waits indefinitely; the call returns false only once adding is
                // complete and the queue is empty.
                return lines.TryTake(out line, -1) ? line : null;
            }
        }
    }
}
