/*
 * Builds one ScanResult from Settings by reading the three uninstall lists for matching programs,
 * then checking running processes, folders, registry keys and shortcut files. FindPrograms matches
 * DisplayName against the program names. ExpandFolders turns each folder setting into real
 * folders, and SafeFiles searches them for shortcut patterns. OpenBase serves both the uninstall
 * lists and the key checks. Each lookup is wrapped in its own try, so one failure adds a Warnings
 * line and the rest still runs. AddOnce keeps Folders, RegistryKeys and Shortcuts free of
 * case-insensitive repeats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace OfficeCleaner
{
    /// <summary>
    /// Finds the Office programs and their leftovers that Settings describes. Nothing here
    /// changes the machine; what can't be read becomes a line in Warnings and the scan goes on.
    /// </summary>
    public static class Scanner
    {
        /// <summary>
        /// The machine-wide list, its 32-bit counterpart and the current user's list; each entry
        /// keeps its own RegistryPath, so Programs can hold the same product from two lists.
        /// </summary>
        private static readonly string[] UninstallKeys =
        {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        public static ScanResult Scan(Settings cfg)
        {
            var r = new ScanResult();
            foreach (var path in UninstallKeys) FindPrograms(cfg, path, r);

            foreach (var proc in cfg.Processes)
            {
                try
                {
                    // GetProcessesByName wants the name without extension, so "WINWORD.EXE" is
                    // looked up as "WINWORD".
                    var found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(proc));
                    // The name is recorded as written in settings, extension included, once
                    // however many instances run.
                    if (found.Length > 0) r.RunningProcesses.Add(proc);
                    // The Process objects are only counted, so they are released at once.
                    foreach (var p in found) p.Dispose();
                }
                catch (Exception x) { r.Warnings.Add(proc + ": " + x.Message); }
            }

            // One "*" setting can yield several folders, and two settings can name the same folder
            // in different case; AddOnce keeps one.
            foreach (var folder in cfg.Folders)
                foreach (var d in ExpandFolders(folder, r.Warnings)) AddOnce(r.Folders, d);

            foreach (var key in cfg.RegistryKeys)
            {
                try
                {
                    string sub;
                    // For "HKEY_CURRENT_USER\Software\Microsoft\Office", sub becomes
                    // "Software\Microsoft\Office".
                    using (var baseKey = OpenBase(key, out sub))
                    {
                        if (baseKey == null) { r.Warnings.Add(key + ": 알 수 없는 경로"); continue; }
                        // A missing key opens as null and is simply left out; the settings string,
                        // not a normalized path, is what gets recorded.
                        using (var k = baseKey.OpenSubKey(sub))
                            if (k != null) AddOnce(r.RegistryKeys, key);
                    }
                }
                catch (Exception x) { r.Warnings.Add(key + ": " + x.Message); }
            }

            // Every pattern is tried in every expanded folder and its subfolders, so "Word
            // 20*.lnk" finds "Word 2016.lnk" anywhere under a Start Menu.
            foreach (var folder in cfg.ShortcutFolders)
                foreach (var d in ExpandFolders(folder, r.Warnings))
                    foreach (var pattern in cfg.Shortcuts)
                        foreach (var f in SafeFiles(d, pattern)) AddOnce(r.Shortcuts, f);
            return r;
        }

        private static void FindPrograms(Settings cfg, string listPath, ScanResult r)
        {
            try
            {
                string sub;
                using (var baseKey = OpenBase(listPath, out sub))
                using (var list = baseKey.OpenSubKey(sub))
                {
                    // An absent list key gives no programs and no warning.
                    if (list == null) return;
                    foreach (var name in list.GetSubKeyNames())
                    {
                        string path = listPath + "\\" + name;
                        // This inner try lets one unreadable entry warn while the rest of the list
                        // is still read.
                        try
                        {
                            using (var k = list.OpenSubKey(name))
                            {
                                var display = k == null ? null : k.GetValue("DisplayName") as string;
                                // Matching is by substring in any case: "Microsoft Office
                                // Professional Plus" contains "Microsoft Office". Entries without
                                // a string DisplayName are skipped.
                                if (display == null || !cfg.ProgramNames.Any(
                                        n => display.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                                    continue;
                                // An empty string rather than null lets the IndexOf tests for Kind
                                // run on entries with no UninstallString, which then get Kind "".
                                var command = k.GetValue("UninstallString") as string ?? "";
                                r.Programs.Add(new UninstallEntry
                                {
                                    DisplayName = display,
                                    Version = k.GetValue("DisplayVersion") as string,
                                    Publisher = k.GetValue("Publisher") as string,
                                    RegistryPath = path,
                                    UninstallString = command,
                                    QuietUninstallString = k.GetValue("QuietUninstallString") as string,
                                    Kind = command.IndexOf("OfficeClickToRun.exe", StringComparison.OrdinalIgnoreCase) >= 0
                                           ? "Click-to-Run"
                                           : command.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0 ? "MSI" : "",
                                    PerUser = path.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase)
                                });
                            }
                        }
                        catch (Exception x) { r.Warnings.Add(path + ": " + x.Message); }
                    }
                }
            }
            catch (Exception x) { r.Warnings.Add(listPath + ": " + x.Message); }
        }

        /// <summary>
        /// The base key of a path under HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER, in the 64-bit
        /// view so that WOW6432Node paths are taken as written; sub is the rest of the path. Any
        /// other root gives null.
        /// </summary>
        public static RegistryKey OpenBase(string fullPath, out string sub)
        {
            int slash = fullPath.IndexOf('\\');
            // Only the full root names match below; "HKLM\SOFTWARE" has root "HKLM" and gives
            // null. A path with no backslash leaves sub empty.
            string root = slash < 0 ? fullPath : fullPath.Substring(0, slash);
            sub = slash < 0 ? "" : fullPath.Substring(slash + 1);
            if (root.Equals("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase))
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            if (root.Equals("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase))
                return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            return null;
        }

        /// <summary>
        /// Every file under path whose name fits pattern, through all subfolders. Folders that
        /// can't be read are skipped and reparse points are not walked into.
        /// </summary>
        public static List<string> SafeFiles(string path, string pattern)
        {
            var found = new List<string>();
            // An explicit stack walks the tree depth-first without recursion, so deep folder trees
            // cannot overflow the call stack.
            var stack = new Stack<string>();
            if (Directory.Exists(path)) stack.Push(path);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                // Files and subfolders are listed in separate tries, so either can succeed when
                // the other is refused.
                try { found.AddRange(Directory.GetFiles(d, pattern)); } catch { }
                try { foreach (var s in Directory.GetDirectories(d)) if (!IsReparsePoint(s)) stack.Push(s); }
                catch { }
            }
            return found;
        }

        /// <summary>
        /// The existing folders that a settings path names, after %VAR% expansion; a "*" part
        /// stands for every subfolder at that place, not counting reparse points such as the
        /// "All Users" junction, which would name the same folder twice.
        /// </summary>
        private static List<string> ExpandFolders(string path, List<string> warnings)
        {
            var found = new List<string>();
            // Expansion comes first so that a variable's value is searched for "*" too.
            path = Environment.ExpandEnvironmentVariables(path);
            int star = path.IndexOf('*');
            if (star < 0)
            {
                if (Directory.Exists(path)) found.Add(path);
                return found;
            }
            // For "C:\Users\*\Desktop", parent is "C:\Users\" and rest is "Desktop"; each
            // subfolder d then recurses on d + "\Desktop", which also handles any later "*".
            string parent = path.Substring(0, star);
            string rest = path.Substring(star + 1).TrimStart('\\', '/');
            // A missing parent gives nothing and no warning, like a missing plain folder.
            if (!Directory.Exists(parent)) return found;
            try
            {
                foreach (var d in Directory.GetDirectories(parent))
                    if (!IsReparsePoint(d))
                        found.AddRange(rest.Length == 0 ? new List<string> { d }
                                       : ExpandFolders(Path.Combine(d, rest), warnings));
            }
            catch (Exception x) { warnings.Add(parent + ": " + x.Message); }
            return found;
        }

        /// <summary>An entry whose attributes can't be read counts as one, so it is passed over.</summary>
        private static bool IsReparsePoint(string path)
        {
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return true; }
        }

        private static void AddOnce(List<string> list, string item)
        {
            // Windows paths ignore case, so the comparison does too; the check is a linear search
            // of the list.
            if (!list.Exists(x => string.Equals(x, item, StringComparison.OrdinalIgnoreCase))) list.Add(item);
        }
    }
}
