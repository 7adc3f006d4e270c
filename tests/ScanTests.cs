/*
 * Checks Scanner.Scan against temporary uninstall entries, a registry key and per-user folders
 * under a temp root, and checks Settings.Load with a settings.xml written beside the test
 * binaries. Both tests remove what they create in finally blocks. The scan test includes
 * near-misses that must not be found: a non-Office program, a missing folder and key, and a
 * shortcut name that only shares a prefix.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace OfficeCleaner.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanFindsOfficeAndItsLeftovers()
        {
            string id = Guid.NewGuid().ToString("N");
            string root = TestData.NewFolder();
            string c2r = "\"C:\\Program Files\\Common Files\\Microsoft Shared\\ClickToRun\\OfficeClickToRun.exe\""
                         + " scenario=install productstoremove=O365ProPlusRetail";
            // The lower-case "office" fits the default ProgramNames entry "Microsoft Office" only
            // because matching ignores case; the WordPad entry must not match.
            string officePath = TestData.AddUninstallEntry("o365-" + id, "Microsoft office 전문가용 " + id, c2r);
            TestData.AddUninstallEntry("pad-" + id, "WordPad " + id, "C:\\pad\\uninst.exe");
            string leftover = @"Software\OfficeCleanerTest\" + id + @"\Office";
            Registry.CurrentUser.CreateSubKey(leftover).Dispose();
            // Two users under Users let the "*" path part expand to both folders.
            foreach (var user in new[] { "kim", "lee" })
            {
                Directory.CreateDirectory(Path.Combine(root, "Users", user, "AppData", "Office"));
                Directory.CreateDirectory(Path.Combine(root, "Users", user, "Desktop"));
            }
            string desktop = Path.Combine(root, "Users", "kim", "Desktop");
            // Word.lnk and Word 2016.lnk fit the patterns; WordPad.lnk must not.
            foreach (var f in new[] { "Word.lnk", "Word 2016.lnk", "WordPad.lnk" })
                File.WriteAllText(Path.Combine(desktop, f), "");
            try
            {
                var cfg = new Settings
                {
                    Folders = new[] { Path.Combine(root, "Users", "*", "AppData", "Office"), Path.Combine(root, "Missing") },
                    RegistryKeys = new[] { @"HKEY_CURRENT_USER\" + leftover, @"HKEY_CURRENT_USER\Software\OfficeCleanerTest\" + id + @"\Gone" },
                    ShortcutFolders = new[] { Path.Combine(root, "Users", "*", "Desktop") },
                    Shortcuts = new[] { "Word.lnk", "Word 20*.lnk" }
                };

                var r = Scanner.Scan(cfg);

                // Filters by id because real entries on the machine can appear in the same scan.
                var mine = r.Programs.Where(p => p.DisplayName.Contains(id)).ToList();
                var office = Assert.Single(mine);
                Assert.Equal(officePath, office.RegistryPath);
                // The version and publisher are the fixed values TestData writes.
                Assert.Equal("16.0.1", office.Version);
                Assert.Equal("Microsoft Corporation", office.Publisher);
                Assert.Equal(c2r, office.UninstallString);
                // The entry counts as Click-to-Run because of its OfficeClickToRun.exe command,
                // and as PerUser because it sits under HKEY_CURRENT_USER.
                Assert.Equal("Click-to-Run", office.Kind);
                Assert.True(office.PerUser);
                // Goes up two levels from Users/<user>/AppData/Office to the user name.
                Assert.Equal(new[] { "kim", "lee" }, r.Folders.Select(f => Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(f)))).OrderBy(n => n));
                Assert.Equal(new[] { @"HKEY_CURRENT_USER\" + leftover }, r.RegistryKeys);
                // Ordinal order puts "Word 2016.lnk" first, because a space (0x20) sorts before
                // '.' (0x2E).
                Assert.Equal(new[] { "Word 2016.lnk", "Word.lnk" }, r.Shortcuts.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(TestData.UninstallList + "\\o365-" + id, false);
                Registry.CurrentUser.DeleteSubKeyTree(TestData.UninstallList + "\\pad-" + id, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\OfficeCleanerTest\" + id, false);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SettingsFileReplacesListsAndABrokenOneFallsBack()
        {
            string path = Settings.FilePath;
            try
            {
                // The file sets only Processes, so UninstallTimeoutSeconds must keep its default
                // of 600.
                File.WriteAllText(path, "<Settings><Processes><string>A.EXE</string></Processes></Settings>");
                string warn;
                var cfg = Settings.Load(out warn);
                Assert.Null(warn);
                Assert.Equal(new[] { "A.EXE" }, cfg.Processes);
                Assert.Equal(600, cfg.UninstallTimeoutSeconds);

                // Truncated XML must yield a warning that names the file, along with the default
                // lists.
                File.WriteAllText(path, "<Settings><Processes><string>A.EXE</string>");
                cfg = Settings.Load(out warn);
                Assert.Contains(path, warn);
                Assert.Equal(new Settings().Processes, cfg.Processes);
            }
            finally { File.Delete(path); }
        }
    }
}
