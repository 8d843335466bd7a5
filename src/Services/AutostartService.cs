/*
 * Turns start-at-login on and off by creating or deleting a MivaVel.lnk shortcut in the Startup
 * folders. Enable keeps an existing all-users shortcut and removes the per-user copy. Otherwise it
 * creates a per-user shortcut through the WScript.Shell COM object. Disable deletes both
 * shortcuts, and Enable and Disable report failure as false instead of throwing.
 */
using System;
using System.IO;

namespace MivaVel.Services
{
    /// <summary>
    /// Start-at-login means a MivaVel.lnk exists in the per-user Startup folder or in the
    /// all-users Startup folder.
    /// </summary>
    public static class AutostartService
    {
        private const string ShortcutName = "MivaVel.lnk";

        public static bool IsEnabled()
        {
            return File.Exists(GetUserStartupShortcutPath()) || File.Exists(GetCommonStartupShortcutPath());
        }

        /// <summary>
        /// Returns true when a shortcut is already in place or has just been created. Any exception
        /// from path lookup or COM creation ends as false.
        /// </summary>
        public static bool Enable()
        {
            try
            {
                var commonPath = GetCommonStartupShortcutPath();
                // An all-users shortcut counts as enabled, so only the per-user duplicate is
                // removed and no new shortcut is written.
                if (File.Exists(commonPath))
                {
                    RemoveIfExists(GetUserStartupShortcutPath());
                    return true;
                }

                var userPath = GetUserStartupShortcutPath();
                if (File.Exists(userPath))
                {
                    return true;
                }

                return CreateShortcut(userPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Both removals run, and the result is true only when each shortcut is absent or deleted.
        /// RemoveIfExists catches its own errors, so the outer catch only sees failures from the
        /// path lookups.
        /// </summary>
        public static bool Disable()
        {
            var okUser = true;
            var okCommon = true;
            try
            {
                okUser = RemoveIfExists(GetUserStartupShortcutPath());
                okCommon = RemoveIfExists(GetCommonStartupShortcutPath());
            }
            catch
            {
                return false;
            }
            return okUser && okCommon;
        }

        private static bool CreateShortcut(string shortcutPath)
        {
            var exePath = Path.Combine(AppContext.BaseDirectory, "MivaVel.exe");
            // Without MivaVel.exe in the base directory no shortcut is created.
            if (!File.Exists(exePath))
            {
                return false;
            }

            // A null result means the WScript.Shell COM class is not registered, so Enable gets
            // false instead of an exception.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            {
                return false;
            }

            // The COM object is late-bound through dynamic. Save writes the .lnk file, and any COM
            // error propagates to Enable's catch.
            dynamic shell = Activator.CreateInstance(shellType);
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = AppContext.BaseDirectory;
            shortcut.IconLocation = exePath;
            shortcut.Save();
            return true;
        }

        /// <summary>
        /// A file that is already missing counts as success. An exception from the check or the
        /// delete, such as denied write access to the all-users folder, gives false.
        /// </summary>
        private static bool RemoveIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string GetUserStartupShortcutPath()
        {
            var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            return Path.Combine(startup, ShortcutName);
        }

        private static string GetCommonStartupShortcutPath()
        {
            var startup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            return Path.Combine(startup, ShortcutName);
        }
    }
}
