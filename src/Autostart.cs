/*
 * Turns starting the program with Windows on or off for the current user through a value in the
 * per-user Run registry key. The state is read from the registry on every get, so it reflects
 * changes made elsewhere.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace DalvoNia
{
    static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "DalvoNia";

        public static bool Enabled
        {
            get
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue(Name) != null;
            }
            set
            {
                // Falls back to creating the Run key when it cannot be opened. Disabling deletes
                // the value only when it exists, and the command line adds /tray so the program
                // starts hidden.
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true) ??
                                 Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value) key.SetValue(Name, "\"" + Application.ExecutablePath + "\" /tray");
                    else if (key.GetValue(Name) != null) key.DeleteValue(Name);
                }
            }
        }
    }
}
