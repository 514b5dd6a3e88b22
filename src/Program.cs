/*
 * Keeps a single running instance and starts the main form, hidden when given /tray. A second
 * launch only signals a named event and exits. A background thread in the first instance waits on
 * that event and shows the window on the UI thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DalvoNia
{
    static class Program
    {
        public const string AppName = "Elririx – Talk";
        public const string DefaultUrl = "https://talk.elririx.example/";

        private static Mutex mutex;

        [STAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            mutex = new Mutex(true, @"DalvoNia_SingleInstance", out createdNew);
            // Auto-reset, so each Set from a later launch wakes the watcher exactly once.
            var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"DalvoNia_Show");
            if (!createdNew)
            {
                showEvent.Set();
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool startHidden = Array.Exists(args, a =>
                a.Equals("/tray", StringComparison.OrdinalIgnoreCase));

            var form = new MainForm(startHidden);

            var watcher = new Thread(() =>
            {
                while (true)
                {
                    showEvent.WaitOne();
                    // BeginInvoke moves ShowFromTray onto the UI thread; exceptions are swallowed,
                    // e.g. while the form's handle does not exist yet.
                    try { form.BeginInvoke(new Action(form.ShowFromTray)); }
                    catch { }
                }
            });
            watcher.IsBackground = true;
            watcher.Start();

            Application.Run(form);
            GC.KeepAlive(mutex);
        }
    }
}
