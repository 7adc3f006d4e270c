/*
 * Helpers for the tests: unique temp folders, and uninstall entries and key checks in
 * HKEY_CURRENT_USER. Each entry gets the same fixed version and publisher, which the scan test
 * asserts.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace OfficeCleaner.Tests
{
    /// <summary>Temp folders and uninstall entries in HKEY_CURRENT_USER (Mono keeps them under ~/.mono/registry).</summary>
    internal static class TestData
    {
        /// <summary>
        /// The path is relative to HKEY_CURRENT_USER, so it is joined with a hive prefix only where
        /// a full path is needed.
        /// </summary>
        public const string UninstallList = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// A GUID folder name under the temp path keeps folders unique; the optional parts are
        /// nested inside it.
        /// </summary>
        public static string NewFolder(params string[] parts)
        {
            string d = Path.Combine(Path.GetTempPath(), "oc_" + Guid.NewGuid().ToString("N"));
            foreach (var p in parts) d = Path.Combine(d, p);
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Returns the entry's full path, the form that Scanner gives RegistryPath.</summary>
        public static string AddUninstallEntry(string name, string displayName, string command)
        {
            // CreateSubKey opens the key if it already exists, so adding the same name twice
            // overwrites its values.
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallList + "\\" + name))
            {
                k.SetValue("DisplayName", displayName);
                k.SetValue("DisplayVersion", "16.0.1");
                k.SetValue("Publisher", "Microsoft Corporation");
                k.SetValue("UninstallString", command);
            }
            return @"HKEY_CURRENT_USER\" + UninstallList + "\\" + name;
        }

        /// <summary>
        /// sub is relative to HKEY_CURRENT_USER; a full path would not be found.
        /// </summary>
        public static bool KeyExists(string sub)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(sub)) return k != null;
        }
    }
}
