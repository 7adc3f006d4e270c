/*
 * Runs Cleaner against throwaway uninstall entries, registry keys, folders and shortcuts that each
 * test creates itself. Every name carries the per-instance _id, and every file sits under the
 * per-instance _root, so tests don't disturb one another or the machine's real Office entries.
 * Each test creates its fixtures with Leftovers and AddEntry and removes them in a finally block
 * with CleanUp. The real-run test follows the order the cleaner is used in: scan, uninstall each
 * program, scan again, then clean the registry keys, folders and shortcuts that are left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace OfficeCleaner.Tests
{
    /// <summary>One class, so that no two of its runs share a log file name within a second.</summary>
    public class CleanerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own id for key names,
        /// display names and ProgramNames.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N");
        private readonly string _root = TestData.NewFolder();

        /// <summary>
        /// Builds a Settings whose lists point only at this test's fixtures. Processes is empty so
        /// no kill step touches real programs, and the 1-second timeout makes the "slow" entry time
        /// out.
        /// </summary>
        private Settings Leftovers()
        {
            string office = Path.Combine(_root, "Office");
            Directory.CreateDirectory(office);
            File.WriteAllText(Path.Combine(office, "Normal.dotm"), "");
            // The file is read-only, and the real run still expects the whole folder to be gone.
            File.SetAttributes(Path.Combine(office, "Normal.dotm"), FileAttributes.ReadOnly);
            File.WriteAllText(Path.Combine(_root, "Word.lnk"), "");
            // CreateSubKey returns an open key; only its creation matters here, so the key is
            // disposed at once.
            Registry.CurrentUser.CreateSubKey(@"Software\OfficeCleanerTest\" + _id).Dispose();
            return new Settings
            {
                Processes = new string[0],
                ProgramNames = new[] { "oct " + _id },
                Folders = new[] { office },
                RegistryKeys = new[] { @"HKEY_CURRENT_USER\Software\OfficeCleanerTest\" + _id },
                ShortcutFolders = new[] { _root },
                Shortcuts = new[] { "Word.lnk" },
                UninstallTimeoutSeconds = 1
            };
        }

        /// <summary>An uninstall entry whose command runs a shell script of the given body.</summary>
        private string AddEntry(string name, string body)
        {
            // The script lives under _root, so CleanUp's folder delete removes it too.
            string script = Path.Combine(_root, name + ".sh");
            File.WriteAllText(script, body + "\n");
            // The display name "OCT <id> <name>" fits ProgramNames "oct <id>" only because name
            // matching ignores case.
            return TestData.AddUninstallEntry(name + "-" + _id, "OCT " + _id + " " + name, "/bin/sh " + script);
        }

        [Fact]
        public void RealRunUninstallsAndClearsLeftovers()
        {
            AddEntry("ok", "exit 0");
            AddEntry("fail", "exit 3");
            // exec makes sleep take over the shell's process, so the uninstall process itself runs
            // 10 s, well past the 1-second timeout.
            AddEntry("slow", "exec sleep 10");
            var cfg = Leftovers();
            try
            {
                var cleaner = new Cleaner(cfg, false);
                // Ordering by DisplayName gives fail, ok, slow, so results[0] is fail, results[1]
                // is ok and results[2] is slow.
                var programs = Scanner.Scan(cfg).Programs.OrderBy(p => p.DisplayName).ToList();
                Assert.Equal(3, programs.Count);
                var results = programs.Select(cleaner.Uninstall).ToList();
                // The leftover lists come from a second scan, taken after the uninstalls.
                var left = Scanner.Scan(cfg);
                results.Add(cleaner.CleanRegistry(left.RegistryKeys));
                results.Add(cleaner.CleanFolders(left.Folders));
                results.Add(cleaner.CleanShortcuts(left.Shortcuts));

                // Fail and slow fail; ok and the three cleaning steps succeed.
                Assert.Equal(new[] { false, true, false, true, true, true }, results.Select(r => r.Ok));
                Assert.Contains("종료 코드 3", results[0].Outcome);
                Assert.Contains("남은 등록 정보도 지움", results[1].Outcome);
                Assert.Contains("시간 초과 (1초)", results[2].Outcome);
                // The ok script never deletes its own entry, so the key is expected to be gone
                // because the cleaner removes it after success; the failed and timed-out entries
                // must stay.
                Assert.False(TestData.KeyExists(TestData.UninstallList + "\\ok-" + _id));
                Assert.True(TestData.KeyExists(TestData.UninstallList + "\\fail-" + _id));
                Assert.True(TestData.KeyExists(TestData.UninstallList + "\\slow-" + _id));
                Assert.False(TestData.KeyExists(@"Software\OfficeCleanerTest\" + _id));
                Assert.False(Directory.Exists(cfg.Folders[0]));
                Assert.False(File.Exists(Path.Combine(_root, "Word.lnk")));
                string log = File.ReadAllText(cleaner.Log.FilePath);
                Assert.Contains("성공: OCT " + _id + " ok", log);
                Assert.Contains("실패: OCT " + _id + " slow", log);
                Assert.Contains("폴더 지움: " + cfg.Folders[0], log);
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void TrialRunDeletesNothing()
        {
            string key = AddEntry("ok", "exit 0");
            var cfg = Leftovers();
            try
            {
                // true makes this a trial run: every step must report Ok and Dry, and nothing may
                // change on disk or in the registry.
                var cleaner = new Cleaner(cfg, true);
                var scan = Scanner.Scan(cfg);
                var results = new[]
                {
                    cleaner.Uninstall(scan.Programs.Single()), cleaner.CleanRegistry(scan.RegistryKeys),
                    cleaner.CleanFolders(scan.Folders), cleaner.CleanShortcuts(scan.Shortcuts)
                };

                Assert.All(results, r => Assert.True(r.Ok && r.Dry));
                // The trial outcome shows the command it would run: the quoted exe, the script
                // path, and /silent added to the command.
                Assert.Equal("실행할 명령: \"/bin/sh\" " + Path.Combine(_root, "ok.sh") + " /silent", results[0].Outcome);
                Assert.Contains(cfg.Folders[0], results[2].Outcome);
                // KeyExists takes a path under HKEY_CURRENT_USER, so the hive prefix is cut off.
                Assert.True(TestData.KeyExists(key.Substring(@"HKEY_CURRENT_USER\".Length)));
                Assert.True(TestData.KeyExists(@"Software\OfficeCleanerTest\" + _id));
                Assert.True(File.Exists(Path.Combine(cfg.Folders[0], "Normal.dotm")));
                Assert.True(File.Exists(Path.Combine(_root, "Word.lnk")));
                Assert.EndsWith("_시험.txt", cleaner.Log.FilePath);
                Assert.Contains("[시험] 지울 바로가기: " + Path.Combine(_root, "Word.lnk"), File.ReadAllText(cleaner.Log.FilePath));
            }
            finally { CleanUp(); }
        }

        [Fact]
        public void KillStepEndsRunningProgramsOnlyOutsideATrial()
        {
            // A copy of sleep under a name of its own, so that no other process fits it.
            string exe = Path.Combine(_root, "ockill" + _id.Substring(0, 8));
            // A uniquely named copy of sleep gives a process name that the kill step can match
            // without hitting anything else.
            File.Copy("/bin/sleep", exe);
            using (var chmod = Process.Start("chmod", "+x " + exe)) chmod.WaitForExit();
            // The setting carries ".EXE" while the running Unix process has no extension; the test
            // expects the two to match.
            var cfg = new Settings { Processes = new[] { Path.GetFileName(exe) + ".EXE" } };
            using (var p = Process.Start(exe, "30"))
            {
                try
                {
                    var dry = new Cleaner(cfg, true).KillProcesses();
                    Assert.Equal("끌 예정: " + cfg.Processes[0] + " (1개)", dry.Outcome);
                    // After the trial step, the process must still be alive 500 ms later.
                    Assert.False(p.WaitForExit(500));

                    var real = new Cleaner(cfg, false).KillProcesses();
                    Assert.Equal("껐습니다: " + cfg.Processes[0] + " (1개)", real.Outcome);
                    Assert.True(p.WaitForExit(5000));
                }
                finally
                {
                    // Kills the process if it is still running, so a failed assertion doesn't
                    // leave it sleeping for 30 s.
                    if (!p.HasExited) p.Kill();
                    CleanUp();
                }
            }
        }

        [Fact]
        public void CommandRules()
        {
            // Returns "exe|args", or null when BuildCommand refuses the entry.
            Func<string, string, string> build = (command, quiet) =>
            {
                string exe, args;
                bool ok = Cleaner.BuildCommand(new UninstallEntry { UninstallString = command, QuietUninstallString = quiet },
                                               out exe, out args);
                return ok ? exe + "|" + args : null;
            };
            // A QuietUninstallString wins over the UninstallString.
            Assert.Equal(@"C:\q\quiet.exe|/s", build("MsiExec.exe /I{90160000-0011-0000-0000-0000000FF1CE}", "\"C:\\q\\quiet.exe\" /s"));
            // Click-to-Run commands get DisplayLevel=False forceappshutdown=True appended.
            Assert.Equal(@"C:\c2r\OfficeClickToRun.exe|scenario=install DisplayLevel=False forceappshutdown=True",
                         build("\"C:\\c2r\\OfficeClickToRun.exe\" scenario=install", null));
            // An MSI install command (/I{code} or /i path) becomes msiexec.exe /x with /qn
            // /norestart.
            Assert.Equal("msiexec.exe|/x {90160000-0011-0000-0000-0000000FF1CE} /qn /norestart",
                         build("MsiExec.exe /I{90160000-0011-0000-0000-0000000FF1CE}", null));
            Assert.Equal("msiexec.exe|/x C:\\setup\\pro.msi /qn /norestart", build("msiexec.exe /i C:\\setup\\pro.msi", null));
            // An unquoted path with spaces still splits after ".exe"; /silent is appended to the
            // existing arguments.
            Assert.Equal(@"C:\Program Files\App\uninst.exe|/u /silent", build(@"C:\Program Files\App\uninst.exe /u", null));
            // An existing /SILENT, in any case, is not added a second time.
            Assert.Equal(@"C:\App\uninst.exe|/SILENT", build("\"C:\\App\\uninst.exe\" /SILENT", null));
            // With an unclosed quote, everything after it is taken as the exe.
            Assert.Equal(@"C:\App\uninst.exe /u|/silent", build("\"C:\\App\\uninst.exe /u", null));
            Assert.Null(build(" ", null));
        }

        /// <summary>
        /// DeleteSubKeyTree with false doesn't throw on a missing key, so tests that created only
        /// some entries clean up the same way.
        /// </summary>
        private void CleanUp()
        {
            foreach (var name in new[] { "ok", "fail", "slow" })
                Registry.CurrentUser.DeleteSubKeyTree(TestData.UninstallList + "\\" + name + "-" + _id, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\OfficeCleanerTest\" + _id, false);
            Directory.Delete(_root, true);
        }
    }
}
