/*
 * Hosts a local web client in a WebView2 control and keeps the program running in the notification
 * area. The constructor restores window bounds and builds the tray menu. Load then starts the
 * browser engine, and a form started hidden stays invisible until that finishes. The page sends
 * JSON commands that OnWebMessage handles, answering with the same id. The host calls back into
 * the page through optional window.talk* functions via Exec. Closing only hides the window to the
 * tray unless ExitApp set the exiting flag or Windows is shutting down.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace DalvoNia
{
    class MainForm : Form
    {
        private readonly WebView2 web = new WebView2();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly Icon iconNormal;
        /// <summary>
        /// Falls back to the normal icon when the unread resource is missing or invalid, so the
        /// set_unread command never assigns null.
        /// </summary>
        private readonly Icon iconUnread;
        private readonly System.Web.Script.Serialization.JavaScriptSerializer json =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        private ToolStripMenuItem autostartItem;
        private ToolStripMenuItem muteItem;
        /// <summary>
        /// MinValue means not muted; notifications are suppressed while this lies in the future.
        /// </summary>
        private DateTime mutedUntil = DateTime.MinValue;

        /// <summary>
        /// Set only by ExitApp, so OnClosingToTray lets that one close through.
        /// </summary>
        private bool exiting;
        /// <summary>
        /// Stays true until the window is first shown; cleared either by the Load handler or by
        /// ShowFromTray, whichever runs first.
        /// </summary>
        private bool startHidden;
        private bool trayHintShown;
        /// <summary>
        /// Becomes true only after the engine is configured; guards the focus scripts so nothing
        /// runs before the page exists.
        /// </summary>
        private bool webReady;

        public MainForm(bool hidden)
        {
            startHidden = hidden;
            iconNormal = LoadIcon("DalvoNia.app.ico");
            iconUnread = LoadIcon("DalvoNia.unread.ico") ?? iconNormal;

            Text = Program.AppName;
            Icon = iconNormal;
            MinimumSize = new Size(340, 480);
            StartPosition = FormStartPosition.Manual;
            RestoreSavedBounds();

            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(244, 246, 249);
            Controls.Add(web);

            BuildTray();

            if (startHidden)
            {
                // Zero opacity and no taskbar button let Application.Run show the form, so Load
                // fires and the engine starts, without the window appearing.
                Opacity = 0;
                ShowInTaskbar = false;
            }

            Load += async (s, e) =>
            {
                await InitWebView();
                // If ShowFromTray ran during the await, startHidden is already false and the
                // window is left visible instead of being hidden.
                if (startHidden)
                {
                    Hide();
                    Opacity = 1;
                    ShowInTaskbar = true;
                    startHidden = false;
                }
            };

            FormClosing += OnClosingToTray;
            ResizeEnd += (s, e) => SaveBounds();
            // Each time the window is activated, the page is asked to focus its own input.
            Activated += (s, e) =>
            {
                if (webReady) Exec("window.talkFocus && window.talkFocus()");
            };
        }

        /// <summary>
        /// Returns null when the embedded resource is absent or is not a valid icon; callers supply
        /// the fallback.
        /// </summary>
        private static Icon LoadIcon(string resource)
        {
            try
            {
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                return stream != null ? new Icon(stream) : null;
            }
            catch { return null; }
        }

        // ---------- okno: rozmiar/pozycja zapamiętywane ----------

        private void RestoreSavedBounds()
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(1100, 720);
            // Default is 1100x720 centred on the primary working area, e.g. 1920x1040 gives
            // location (410,160).
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);

            string saved = Settings.Get("bounds", "");
            string[] parts = saved.Split(',');
            int x, y, w, h;
            if (parts.Length == 4 &&
                int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) &&
                int.TryParse(parts[2], out w) && int.TryParse(parts[3], out h))
            {
                // Saved width and height are raised to the minimum size, e.g. "100,50,200,300"
                // becomes a 340x480 window at (100,50).
                Rectangle r = new Rectangle(x, y, Math.Max(MinimumSize.Width, w), Math.Max(MinimumSize.Height, h));
                // Saved bounds are applied only if they overlap some screen's working area;
                // otherwise the centred default stays, e.g. when that monitor is gone.
                foreach (Screen sc in Screen.AllScreens)
                {
                    if (sc.WorkingArea.IntersectsWith(r))
                    {
                        Bounds = r;
                        break;
                    }
                }
            }
            if (Settings.Get("maximized", "0") == "1") WindowState = FormWindowState.Maximized;
        }

        private void SaveBounds()
        {
            // Bounds are stored only in the normal state, so a minimized or maximized size never
            // overwrites the restore size.
            if (WindowState == FormWindowState.Normal)
                Settings.Set("bounds", Left + "," + Top + "," + Width + "," + Height);
            Settings.Set("maximized", WindowState == FormWindowState.Maximized ? "1" : "0");
        }

        // ---------- tacka systemowa ----------

        private void BuildTray()
        {
            tray.Icon = iconNormal;
            tray.Text = Program.AppName;
            tray.Visible = true;
            tray.DoubleClick += (s, e) => ShowFromTray();
            // A left single click and a double click both bring the window back.
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(); };
            // Clicking a notification balloon also asks the page to open the item that raised it.
            tray.BalloonTipClicked += (s, e) => { ShowFromTray(); Exec("window.talkOpenLast && window.talkOpenLast()"); };

            var open = new ToolStripMenuItem("Otwórz Elririx – Talk", null, (s, e) => ShowFromTray());
            open.Font = new Font(open.Font, FontStyle.Bold);
            menu.Items.Add(open);

            var status = new ToolStripMenuItem("Status");
            status.DropDownItems.Add("Dostępny", null, (s, e) => Exec("window.talkSetStatus && window.talkSetStatus('online')"));
            status.DropDownItems.Add("Zaraz wracam", null, (s, e) => Exec("window.talkSetStatus && window.talkSetStatus('away')"));
            status.DropDownItems.Add("Nie przeszkadzać", null, (s, e) => Exec("window.talkSetStatus && window.talkSetStatus('dnd')"));
            menu.Items.Add(status);

            muteItem = new ToolStripMenuItem("Wycisz powiadomienia na 1 godz.", null, (s, e) =>
            {
                // Toggles the mute: clicked at 10:00 it mutes until 11:00, and clicked again at
                // 10:30 it clears back to MinValue.
                mutedUntil = mutedUntil > DateTime.Now ? DateTime.MinValue : DateTime.Now.AddHours(1);
                muteItem.Checked = mutedUntil > DateTime.Now;
            });
            menu.Items.Add(muteItem);

            autostartItem = new ToolStripMenuItem("Uruchamiaj razem z Windows", null, (s, e) =>
            {
                // The check mark is re-read from the registry, so a failed write leaves it showing
                // the real state.
                try { Autostart.Enabled = !Autostart.Enabled; } catch { }
                autostartItem.Checked = Autostart.Enabled;
            });
            menu.Items.Add(autostartItem);
            // Check marks are refreshed on every opening because the mute expires by time alone
            // and autostart can change outside the menu.
            menu.Opening += (s, e) =>
            {
                try { autostartItem.Checked = Autostart.Enabled; } catch { }
                muteItem.Checked = mutedUntil > DateTime.Now;
            };

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Zakończ program", null, (s, e) => ExitApp());
            tray.ContextMenuStrip = menu;

            // Pierwsze uruchomienie: włącz autostart
            if (Settings.Get("first_run_done", "0") != "1")
            {
                try { Autostart.Enabled = true; } catch { }
                // The flag is written even if enabling failed, so autostart is forced on at most
                // once.
                Settings.Set("first_run_done", "1");
            }
        }

        // ---------- WebView2 ----------

        private async System.Threading.Tasks.Task InitWebView()
        {
            try
            {
                // The browser profile lives under the local application data folder, apart from
                // the settings file.
                string data = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DalvoNia", "WebView2");
                // These engine flags stop timers and rendering being throttled while the window is
                // hidden or covered, so the page keeps running in the tray.
                var options = new CoreWebView2EnvironmentOptions(
                    "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                    "--disable-backgrounding-occluded-windows");
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, data, options);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                // On failure, webReady stays false and CoreWebView2 stays null, so later Exec
                // calls and focus requests do nothing.
                MessageBox.Show(this,
                    "Nie udało się uruchomić silnika WebView2 (Microsoft Edge).\n\n" +
                    "Zainstaluj „Microsoft Edge WebView2 Runtime” ze strony Microsoft i uruchom program ponownie.\n\n" +
                    ex.Message,
                    Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
            core.Settings.IsZoomControlEnabled = true;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;

            // Lokalna strona klienta pod https://app.talk
            string uiDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "ui");
            core.SetVirtualHostNameToFolderMapping("app.talk", uiDir,
                CoreWebView2HostResourceAccessKind.Deny);

            // Nawigacja: tylko własna strona; reszta -> przeglądarka
            core.NavigationStarting += (s, e) =>
            {
                Uri u;
                // Unparseable targets are dropped; only https on app.talk stays inside the
                // control, and everything else is cancelled and passed to OpenExternal's scheme
                // filter.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) { e.Cancel = true; return; }
                if (u.Scheme == "https" && u.Host == "app.talk") return;
                e.Cancel = true;
                OpenExternal(e.Uri);
            };
            core.NewWindowRequested += (s, e) =>
            {
                // No new window is ever opened inside the control; the target goes to OpenExternal
                // instead.
                e.Handled = true;
                OpenExternal(e.Uri);
            };

            core.WebMessageReceived += OnWebMessage;

            // Odczyt schowka: zezwól automatycznie
            core.PermissionRequested += (s, e) =>
            {
                // Only clipboard reads are granted automatically; other permission kinds are left
                // untouched.
                if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                    e.State = CoreWebView2PermissionState.Allow;
            };

            webReady = true;
            core.Navigate("https://app.talk/index.html?server=" +
                          Uri.EscapeDataString(Settings.ServerUrl));
        }

        /// <summary>
        /// Fire-and-forget: the script's result is not awaited and errors are swallowed. Callers
        /// guard each function with "window.f &amp;&amp; window.f()", so missing page functions are
        /// ignored.
        /// </summary>
        private void Exec(string script)
        {
            try
            {
                if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch { }
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> msg;
            // Expected shape is {cmd, args, id}; malformed JSON or a message without cmd is
            // ignored without any reply.
            try { msg = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            if (msg == null || !msg.ContainsKey("cmd")) return;

            string cmd = Convert.ToString(msg["cmd"]);
            Dictionary<string, object> args = msg.ContainsKey("args")
                ? msg["args"] as Dictionary<string, object> : null;
            // Missing or null arguments read as empty strings. JSON booleans arrive as bool and
            // convert to "True" or "False", which is why the flag checks below accept both
            // spellings.
            Func<string, string> arg = k => args != null && args.ContainsKey(k) && args[k] != null
                ? Convert.ToString(args[k]) : "";

            object result = null;
            switch (cmd)
            {
                case "notify":
                    // Skipped while muted. The title is cut to 60 characters and the body to 250,
                    // and an empty body becomes a space because a balloon tip rejects empty text.
                    if (mutedUntil < DateTime.Now)
                    {
                        string title = arg("title"), body = arg("body");
                        if (title.Length > 60) title = title.Substring(0, 60);
                        if (body.Length > 250) body = body.Substring(0, 250);
                        tray.ShowBalloonTip(6000, title, body.Length > 0 ? body : " ", ToolTipIcon.None);
                    }
                    break;

                case "set_unread":
                {
                    int count;
                    // An unparseable or missing count stays 0 and restores the normal icon; count
                    // 3 gives the window title "(3) " plus the app name.
                    int.TryParse(arg("count"), out count);
                    tray.Icon = count > 0 ? iconUnread : iconNormal;
                    Icon = count > 0 ? iconUnread : iconNormal;
                    tray.Text = count > 0 ? (Program.AppName + " – nieprzeczytane: " + count) : Program.AppName;
                    Text = count > 0 ? ("(" + count + ") " + Program.AppName) : Program.AppName;
                    break;
                }

                case "attention":
                    // Flashes only when another window has the foreground, so an active window is
                    // not flashed.
                    if (Native.GetForegroundWindow() != Handle) Native.Flash(Handle);
                    break;

                case "open_external":
                    OpenExternal(arg("url"));
                    break;

                case "set_theme":
                {
                    bool dark = arg("dark") == "True" || arg("dark") == "true";
                    Native.DarkTitleBar(Handle, dark);
                    web.DefaultBackgroundColor = dark ? Color.FromArgb(23, 27, 34) : Color.FromArgb(244, 246, 249);
                    break;
                }

                case "get_autostart":
                    // Registry failures are reported to the page as false.
                    try { result = Autostart.Enabled; } catch { result = false; }
                    break;
                case "set_autostart":
                    // The result is read back from the registry, so it shows whether the change
                    // actually took effect.
                    try { Autostart.Enabled = arg("enabled") == "True" || arg("enabled") == "true"; result = Autostart.Enabled; }
                    catch { result = false; }
                    break;

                case "protect":
                    try
                    {
                        // Encrypts with the Windows data protection API for the current user,
                        // using a fixed entropy string, and returns base64. Unprotect reverses
                        // this, and any failure such as bad base64 or another user's data yields
                        // null.
                        byte[] enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(arg("data")),
                            Encoding.UTF8.GetBytes("DalvoNia"), DataProtectionScope.CurrentUser);
                        result = Convert.ToBase64String(enc);
                    }
                    catch { result = null; }
                    break;
                case "unprotect":
                    try
                    {
                        byte[] enc = Convert.FromBase64String(arg("data"));
                        byte[] plain = ProtectedData.Unprotect(enc,
                            Encoding.UTF8.GetBytes("DalvoNia"), DataProtectionScope.CurrentUser);
                        result = Encoding.UTF8.GetString(plain);
                    }
                    catch { result = null; }
                    break;

                case "app_info":
                    result = new Dictionary<string, object>
                    {
                        { "version", "1.1.1" },
                        { "server", Settings.ServerUrl }
                    };
                    break;
            }

            // A reply is sent only when the message carries an id, which is echoed back unchanged;
            // unknown commands still get a reply with a null result.
            if (msg.ContainsKey("id"))
            {
                try
                {
                    var reply = new Dictionary<string, object> { { "id", msg["id"] }, { "result", result } };
                    web.CoreWebView2.PostWebMessageAsJson(json.Serialize(reply));
                }
                catch { }
            }
        }

        private static void OpenExternal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            // Only absolute http, https and mailto URIs reach the shell; anything else is silently
            // dropped.
            if (u.Scheme != "http" && u.Scheme != "https" && u.Scheme != "mailto") return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        // ---------- widoczność ----------

        public void ShowFromTray()
        {
            if (startHidden)
            {
                Opacity = 1;
                ShowInTaskbar = true;
                startHidden = false;
            }
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
            // Activate alone may not take the foreground, so the native call follows it.
            Native.SetForegroundWindow(Handle);
            if (webReady) Exec("window.talkFocus && window.talkFocus()");
        }

        private void OnClosingToTray(object sender, FormClosingEventArgs e)
        {
            // Bounds are saved on every close attempt, including ones that only hide the window.
            SaveBounds();
            if (exiting || e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.TaskManagerClosing) return;

            // Any other close, such as the title-bar button, is cancelled and turned into hiding
            // to the tray.
            e.Cancel = true;
            Hide();
            // The hint is shown at most once, because the persisted flag stops it in later
            // sessions as well.
            if (!trayHintShown && Settings.Get("tray_hint", "0") != "1")
            {
                trayHintShown = true;
                Settings.Set("tray_hint", "1");
                tray.ShowBalloonTip(5000, Program.AppName,
                    "Program działa dalej przy zegarku i odbiera wiadomości. " +
                    "Aby go zamknąć, kliknij ikonę prawym przyciskiem → Zakończ program.",
                    ToolTipIcon.Info);
            }
        }

        private void ExitApp()
        {
            // exiting must be set before Close, or OnClosingToTray would cancel the close and just
            // hide the window.
            exiting = true;
            tray.Visible = false;
            tray.Dispose();
            Close();
            Application.Exit();
        }
    }
}
