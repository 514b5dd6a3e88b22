// Zastępnik środowiska WebView2 (silnika stron Microsoft Edge) tam, gdzie go nie ma: tylko typy i składowe,
// których używa MainForm. Nie wyświetla strony: nawigację, skrypty i wiadomości wypisuje na standardowe
// wyjście, a po przejściu na stronę każda linia standardowego wejścia to jej działanie: JSON to
// wiadomość od strony, inna linia to odnośnik, w który strona przechodzi.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Imitates the WebView2 types the form uses, printing navigations, scripts and posted messages
    /// to standard output; after the first navigation, each nonblank input line runs on the owner's
    /// thread, as a page message if it starts with a brace and as a new navigation otherwise.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind { Deny }
    public enum CoreWebView2PermissionKind { ClipboardRead }
    public enum CoreWebView2PermissionState { Allow }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
        {
        }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder,
            CoreWebView2EnvironmentOptions options)
        {
            // Ignores all arguments and starts no browser, whereas the real call can fail when the
            // WebView2 runtime is missing.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control owner;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Thread input;

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;

            Uri u = new Uri(uri);
            string folder, file = "?";
            if (folders.TryGetValue(u.Host, out folder))
                file = Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
            Console.WriteLine("navigate " + uri + " -> " + (File.Exists(file) ? file : "brak pliku " + file));

            if (input != null) return;
            // Linie wejścia w miejsce działań strony, w wątku okna
            TextReader reader = Console.In;
            input = new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string text = line.Trim();
                    if (text.Length == 0) continue;
                    owner.BeginInvoke(new Action(() =>
                    {
                        if (text.StartsWith("{"))
                            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = text });
                        else
                            Navigate(text);
                    }));
                }
            });
            input.IsBackground = true;
            input.Start();
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script " + javaScript);
            // Always completes with the text null, whereas WebView2 returns the script's actual
            // result as JSON.
            return Task.FromResult("null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.WriteLine("post " + webMessageAsJson);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        // gotowe w następnym obiegu pętli komunikatów okna, jak prawdziwy silnik
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            var ready = new TaskCompletionSource<bool>();
            BeginInvoke(new Action(() =>
            {
                CoreWebView2 = new CoreWebView2(this);
                ready.SetResult(true);
            }));
            return ready.Task;
        }
    }
}
