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
        private static object RunValue()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return key == null ? null : key.GetValue("DalvoNia");
        }

        [Fact]
        public void StartShowsPageOfServerFromSettings()
        {
            App.Run("first_run_done=1\nserver=http://127.0.0.1:8090", false, app =>
            {
                Assert.Contains("navigate https://app.talk/index.html?server=http%3A%2F%2F127.0.0.1%3A8090%2F -> ", app.Output);
                Assert.True(app.Form.Visible);
                Assert.True(app.Tray.Visible);
                Assert.Contains("\"version\":\"1.1.1\",\"server\":\"http://127.0.0.1:8090/\"",
                    app.Call("{\"cmd\":\"app_info\",\"id\":1}", 1));
            });
        }

        [Fact]
        public void TrayStartStaysHiddenUntilIconClicked()
        {
            App.Run("first_run_done=1", true, app =>
            {
                app.Pump(() => !app.Form.Visible);
                app.TrayEvent("OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.True(app.Form.Visible);
                Assert.Equal(1.0, app.Form.Opacity);
                app.WaitFor("script window.talkFocus && window.talkFocus()");
            });
        }
    }
}
