using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DalvoNia.Tests
{
    public class MainFormTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static object RunValue()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                return key.GetValue("DalvoNia");
        }

        [Fact]
        public void StartShowsPageOfServerFromSettings()
        {
            App.Run("first_run_done=1\nserver=http://127.0.0.1:8090", false, app =>
            {
                Assert.Contains("navigate https://app.talk/index.html?server=http%3A%2F%2F127.0.0.1%3A8090%2F -> ", app.Output);
                Assert.True(app.Form.Visible);
                Assert.True(app.Tray.Visible);
                Assert.Equal("{\"version\":\"1.1.1\",\"server\":\"http://127.0.0.1:8090/\"}",
                    app.Call("{\"cmd\":\"app_info\",\"id\":1}", 1));
            });
        }

        [Fact]
        public void TrayStartStaysHiddenUntilIconClicked()
        {
            App.Run("first_run_done=1", true, app =>
            {
                // App calls Show, yet a hidden start must leave the form invisible until the icon
                // is clicked.
                app.Pump(() => !app.Form.Visible);
                app.TrayEvent("OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.True(app.Form.Visible);
                Assert.Equal(1.0, app.Form.Opacity);
                app.WaitFor("script window.talkFocus && window.talkFocus()");
            });
        }

        [Fact]
        public void BoundsAreRestoredAfterExit()
        {
            var bounds = new Rectangle(50, 60, 700, 500);
            App.Run("first_run_done=1", false, app => app.Form.Bounds = bounds);
            // Null settings keep the file written at exit of the first run, so the bounds can only
            // come from what was saved.
            App.Run(null, false, app => Assert.Equal(bounds, app.Form.Bounds));
        }

        [Fact]
        public void CloseHidesToTrayWithHintOnlyOnce()
        {
            App.Run("first_run_done=1", false, app =>
            {
                app.Form.Close();
                Assert.False(app.Form.Visible);
                Assert.False(app.Form.IsDisposed);
                // The hint comes on the first close only; the second close, and a later run with
                // the same file, show no new balloon.
                Assert.Contains("Zakończ program", Assert.Single(App.Balloons()));
                app.Form.Show();
                app.Form.Close();
                Assert.Single(App.Balloons());
            });
            App.Run(null, false, app =>
            {
                app.Form.Close();
                Assert.Empty(App.Balloons());
            });
        }

        [Fact]
        public void FirstRunSwitchesAutostartOn()
        {
            // The value may be left by an earlier test; without it, a run with first_run_done=1
            // must not add it, while an empty file counts as a first run.
            Registry.CurrentUser.CreateSubKey(RunKey).DeleteValue("DalvoNia", false);
            App.Run(app => Assert.Null(RunValue()));
            App.Run("", false, app => Assert.Equal("\"" + Application.ExecutablePath + "\" /tray", RunValue()));
        }

        [Fact]
        public void TrayMenuReachesPageAndProgram()
        {
            App.Run(app =>
            {
                app.Item("Zaraz wracam").PerformClick();
                app.WaitFor("script window.talkSetStatus && window.talkSetStatus('away')");

                // The 70-character title lets the balloon check that titles are cut to 60
                // characters.
                string notify = "{\"cmd\":\"notify\",\"args\":{\"title\":\"" + new string('T', 70) + "\",\"body\":\"hej\"},\"id\":";
                app.Item("Wycisz").PerformClick();
                // While muted a notify is still answered by id but shows no balloon.
                app.Call(notify + "1}", 1);
                Assert.Empty(App.Balloons());
                app.Item("Wycisz").PerformClick();
                app.Call(notify + "2}", 2);
                Assert.Equal(new string('T', 60) + ": hej", Assert.Single(App.Balloons()));
                app.TrayEvent("OnBalloonTipClicked", EventArgs.Empty);
                app.WaitFor("script window.talkOpenLast && window.talkOpenLast()");

                // The Run value outlives runs, so the toggle is checked against the state found,
                // not a fixed one.
                bool on = RunValue() != null;
                app.Item("Uruchamiaj").PerformClick();
                Assert.Equal(!on, RunValue() != null);

                app.Item("Zakończ program").PerformClick();
                Assert.True(app.Form.IsDisposed);
                Assert.False(app.Tray.Visible);
            });
        }

        [Fact]
        public void BridgeAnswersPageById()
        {
            App.Run(app =>
            {
                string secret = app.Call("{\"cmd\":\"protect\",\"args\":{\"data\":\"żeton\"},\"id\":1}", 1);
                Assert.DoesNotContain("żeton", secret);
                Assert.Equal("\"żeton\"", app.Call("{\"cmd\":\"unprotect\",\"args\":{\"data\":" + secret + "},\"id\":2}", 2));
                // Data that cannot be unprotected is answered with null.
                Assert.Equal("null", app.Call("{\"cmd\":\"unprotect\",\"args\":{\"data\":\"AAAA\"},\"id\":3}", 3));

                Icon normal = app.Form.Icon;
                app.Call("{\"cmd\":\"set_unread\",\"args\":{\"count\":3},\"id\":4}", 4);
                Assert.Equal("(3) Elririx – Talk", app.Form.Text);
                Assert.Equal("Elririx – Talk – nieprzeczytane: 3", app.Tray.Text);
                Assert.NotSame(normal, app.Form.Icon);
                app.Call("{\"cmd\":\"set_unread\",\"args\":{\"count\":0},\"id\":5}", 5);
                Assert.Equal("Elririx – Talk", app.Form.Text);
                // With a count of zero the icon goes back to the same instance as before.
                Assert.Same(normal, app.Tray.Icon);

                app.Call("{\"cmd\":\"set_theme\",\"args\":{\"dark\":true},\"id\":6}", 6);
                Assert.Equal(Color.FromArgb(23, 27, 34), app.Form.Controls[0].BackColor);

                // tylko http, https i mailto; odnośnik spoza app.talk też idzie do przeglądarki
                app.Page("{\"cmd\":\"open_external\",\"args\":{\"url\":\"file:///etc/passwd\"}}");
                app.Page("https://example.org/a");
                app.Pump(() => File.Exists(App.Opened));
                app.Call("{\"cmd\":\"open_external\",\"args\":{\"url\":\"mailto:ala@example.org\"},\"id\":7}", 7);
                app.Pump(() => File.ReadAllLines(App.Opened).Length == 2);
                Assert.Equal(new[] { "https://example.org/a", "mailto:ala@example.org" }, File.ReadAllLines(App.Opened));
                // A link outside app.talk is opened outside and never reaches navigation.
                Assert.DoesNotContain("navigate https://example.org", app.Output);
            });
        }
    }
}
