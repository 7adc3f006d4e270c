/*
 * Removes installed programs in separate steps: stop running processes, run each program's
 * registered uninstall command, then delete leftover registry keys, folders and shortcuts. App
 * turns unhandled UI-thread exceptions into an error box instead of a crash. A Cleaner creates one
 * RunLog in its constructor, and every step method writes its actions there and returns a
 * StepResult. With DryRun set, each step only logs and reports what it would do. BuildCommand and
 * SplitCommand turn a registry uninstall string into an executable and arguments, which RunHidden
 * starts without a window under a timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace OfficeCleaner
{
    public partial class App : Application
    {
        /// <summary>
        /// Set to true only when an argument exactly equals "--updated"; Array.IndexOf compares
        /// case-sensitively, so "--Updated" leaves it false.
        /// </summary>
        public static bool JustUpdated;

        protected override void OnStartup(StartupEventArgs e)
        {
            JustUpdated = Array.IndexOf(e.Args, "--updated") >= 0;
            // This handler only sees exceptions raised on the UI dispatcher thread; exceptions on
            // worker threads do not reach it.
            DispatcherUnhandledException += OnUnhandled;
            base.OnStartup(e);
        }

        private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("예상하지 못한 오류가 났습니다.\n\n" + e.Exception.Message +
                            "\n\n화면을 찍어서 알려 주세요.", AppInfo.Title,
                            MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box
            // closes instead of ending the process.
            e.Handled = true;
        }
    }

    public static class AppInfo
    {
        public const string Title = "모든 오피스 완전 삭제";
        public const string CopyrightLine = "© 2026 torlenix. All rights reserved.";
        public const string CopyrightNote = "무료로 사용할 수 있습니다. 저작권자의 허락 없이 수정 · 재배포 · 판매할 수 없습니다.";
        public const string Homepage = "torlenix.example";
        public const string HomepageUrl = "https://torlenix.example";

        public static void OpenHomepage()
        {
            OpenUrl(HomepageUrl);
        }

        public static void OpenUrl(string url)
        {
            // If explorer.exe cannot be started, Process.Start(url) is tried next; a failure there
            // is ignored, so the caller is never told that nothing opened.
            try { Process.Start("explorer.exe", url); }
            catch { try { Process.Start(url); } catch { } }
        }

        public static string Version
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        public static string KeepWords(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                if (i < s.Length - 1 && !char.IsWhiteSpace(s[i]) && !char.IsWhiteSpace(s[i + 1]))
                    sb.Append('\u2060');
            }
            return sb.ToString();
        }
    }

    public class StepResult
    {
        public string Name;
        public bool Ok;
        public string Outcome;
        public string Command;
        public TimeSpan Elapsed;
        public bool Dry;
        public override string ToString()
        {
            // Dry is checked before Ok, so a dry-run step always gets the test label, whatever its
            // Ok value.
            return (Dry ? "시험" : (Ok ? "성공" : "실패")) + "  ·  " + Name + "\n" + Outcome;
        }
    }

    public class RunLog
    {
        public static string LogDir
        {
            // Logs go in a "logs" folder under the application's base directory, not under the
            // user profile.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"); }
        }
        public string FilePath { get; private set; }
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();

        /// <summary>
        /// Creates the log folder and deletes any log whose last write time is more than 30 days
        /// old, ignoring each failed delete. It then names a new file with the time to the second,
        /// plus a suffix for dry runs. If setting up the folder throws, FilePath stays null and the
        /// log is kept only in memory. The two header lines are added after this, so they are
        /// written even then.
        /// </summary>
        public RunLog(bool dryRun)
        {
            var dir = LogDir;
            try
            {
                Directory.CreateDirectory(dir);
                foreach (var old in Directory.GetFiles(dir, "삭제기록_*.txt"))
                    try { if (File.GetLastWriteTime(old) < DateTime.Now.AddDays(-30)) File.Delete(old); }
                    catch { }
                FilePath = Path.Combine(dir, "삭제기록_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
                                              + (dryRun ? "_시험" : "") + ".txt");
            }
            catch { FilePath = null; }
            Add(AppInfo.Title + " v" + AppInfo.Version
                + (dryRun ? "  [시험: 실제로 지우지 않음]" : ""));
            Add("PC: " + Environment.MachineName + "  사용자: " + Environment.UserName);
        }

        /// <summary>
        /// Each call adds a timestamped line to the in-memory buffer and then rewrites the whole
        /// file from that buffer. The file therefore always holds the complete log so far, and each
        /// write grows with the log's length. UTF8Encoding(true) writes a byte-order mark. Write
        /// failures are ignored.
        /// </summary>
        public void Add(string line)
        {
            _sb.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + line);
            if (FilePath == null) return;
            try { File.WriteAllText(FilePath, _sb.ToString(), new System.Text.UTF8Encoding(true)); }
            catch { }
        }
    }

    public class Cleaner
    {
        private readonly Settings _cfg;
        public bool DryRun { get; private set; }
        public RunLog Log { get; private set; }

        public Cleaner(Settings cfg, bool dryRun)
        {
            _cfg = cfg;
            DryRun = dryRun;
            Log = new RunLog(dryRun);
        }

        /// <summary>
        /// For each configured process name, checks whether it is running by name without the
        /// extension and calls taskkill only if it is. /f forces the stop and /t also ends child
        /// processes. The count reported comes from that lookup. Ok is false if any taskkill fails
        /// or runs longer than 30 seconds. A name whose lookup throws is skipped without being
        /// reported.
        /// </summary>
        public StepResult KillProcesses()
        {
            var killed = new System.Collections.Generic.List<string>();
            var failed = new System.Collections.Generic.List<string>();
            var sw = Stopwatch.StartNew();
            foreach (var proc in _cfg.Processes)
            {
                string name = Path.GetFileNameWithoutExtension(proc);
                Process[] found;
                try { found = Process.GetProcessesByName(name); }
                catch { continue; }
                int count = found.Length;
                // Only the count is needed, so the Process objects from the lookup are disposed
                // right away.
                foreach (var p in found) p.Dispose();
                if (count == 0) continue;

                var cmd = "taskkill /f /t /im \"" + proc + "\"";
                if (DryRun) Log.Add("[시험] 끌 예정: " + cmd);
                else
                {
                    try
                    {
                        int? code = RunHidden("taskkill.exe", "/f /t /im \"" + proc + "\"", 30);
                        // A timeout (null) or any non-zero exit code becomes an exception, so both
                        // paths end in the same catch, which records the name as failed.
                        if (code != 0) throw new Exception(code == null ? "시간 초과" : "종료 코드 " + code);
                        Log.Add("끔: " + cmd);
                    }
                    catch (Exception x) { Log.Add("끄기 실패: " + proc + " — " + x.Message); failed.Add(proc); continue; }
                }
                killed.Add(proc + " (" + count + "개)");
            }
            // After real kills, waits one second before the next step starts. Dry runs and runs
            // with nothing killed skip the wait.
            if (!DryRun && killed.Count > 0) System.Threading.Thread.Sleep(1000);
            // Outcome priority: if anything failed, the failures are listed first, followed by any
            // successes. Otherwise, if nothing was running, that is reported. Otherwise the killed
            // (or planned) names are listed. For example, failed [a.exe] and killed [b.exe (2개)]
            // yields the failure text, then " · ", then the killed list.
            return new StepResult
            {
                Name = "실행 중인 프로그램 끄기", Ok = failed.Count == 0, Dry = DryRun,
                Outcome = failed.Count > 0 ? "끄지 못했습니다: " + string.Join(", ", failed)
                                             + (killed.Count > 0 ? " · 껐습니다: " + string.Join(", ", killed) : "")
                          : killed.Count == 0 ? "켜져 있는 프로그램이 없었습니다."
                          : (DryRun ? "끌 예정: " : "껐습니다: ") + string.Join(", ", killed),
                Elapsed = sw.Elapsed
            };
        }

        /// <summary>
        /// Builds the uninstall command and reports a failed skip if there is none. A dry run
        /// returns the command without running it. A real run waits up to the configured timeout.
        /// An exit code in OkCodes counts as success, after which the entry's own registry key is
        /// also deleted if it is still there.
        /// </summary>
        public StepResult Uninstall(UninstallEntry e)
        {
            var r = new StepResult { Name = e.DisplayName, Dry = DryRun };
            var sw = Stopwatch.StartNew();
            string exe, args;
            if (!BuildCommand(e, out exe, out args))
            {
                r.Ok = false;
                r.Outcome = "삭제 명령이 등록되어 있지 않아 건너뛰었습니다.";
                Log.Add("건너뜀: " + e.DisplayName + " — 삭제 명령 없음");
                return r;
            }
            r.Command = "\"" + exe + "\" " + args;

            if (DryRun)
            {
                r.Ok = true;
                r.Outcome = "실행할 명령: " + r.Command;
                Log.Add("[시험] " + e.DisplayName + "  →  " + r.Command);
                return r;
            }

            Log.Add("시작: " + e.DisplayName + "  →  " + r.Command);
            try
            {
                int timeout = _cfg.UninstallTimeoutSeconds;
                int? code = RunHidden(exe, args, timeout);
                r.Elapsed = sw.Elapsed;
                // A null code means RunHidden timed out and tried to kill the process.
                if (code == null)
                {
                    r.Ok = false;
                    r.Outcome = "시간 초과 (" + FormatTime(TimeSpan.FromSeconds(timeout)) + ")로 중단했습니다.";
                }
                else if (Array.IndexOf(OkCodes, code.Value) >= 0)
                {
                    r.Ok = true;
                    r.Outcome = CodeText(code.Value) + " · " + FormatTime(r.Elapsed);
                    string err;
                    // The return value is 1 if the key was deleted, 0 if the uninstaller had
                    // already removed it (not reported), and -1 if deletion failed. A failure is
                    // only logged and does not turn the successful uninstall into a failure.
                    int left = DeleteRegistryKey(e.RegistryPath, out err);
                    if (left == 1)
                    {
                        r.Outcome += " · 남은 등록 정보도 지움";
                        Log.Add("등록 정보 지움: " + e.RegistryPath);
                    }
                    else if (left < 0) Log.Add("등록 정보 지우기 실패: " + e.RegistryPath + " — " + err);
                }
                else
                {
                    r.Ok = false;
                    r.Outcome = CodeText(code.Value);
                }
            }
            catch (Exception x)
            {
                r.Ok = false;
                r.Outcome = "실행하지 못했습니다: " + x.Message;
            }
            // Every real run ends with exactly one success or failure log line. The skip and
            // dry-run paths return earlier after their own log line.
            Log.Add((r.Ok ? "성공: " : "실패: ") + e.DisplayName + " — " + r.Outcome);
            return r;
        }

        /// <summary>
        /// An empty list succeeds at once, and a dry run only lists the keys. A real run deletes
        /// each key, and one that is already absent (result 0) still counts as removed.
        /// </summary>
        public StepResult CleanRegistry(System.Collections.Generic.List<string> keys)
        {
            var r = new StepResult { Name = "남은 레지스트리 지우기", Dry = DryRun };
            if (keys.Count == 0)
            {
                r.Ok = true;
                r.Outcome = "남은 레지스트리가 없었습니다.";
                return r;
            }
            if (DryRun)
            {
                foreach (var k in keys) Log.Add("[시험] 지울 레지스트리: " + k);
                r.Ok = true;
                r.Outcome = "지울 예정 " + keys.Count + "개:\n" + string.Join("\n", keys);
                return r;
            }
            var failed = new System.Collections.Generic.List<string>();
            int done = 0;
            foreach (var k in keys)
            {
                string err;
                if (DeleteRegistryKey(k, out err) >= 0) { done++; Log.Add("레지스트리 지움: " + k); }
                else { failed.Add(k); Log.Add("레지스트리 지우기 실패: " + k + " — " + err); }
            }
            r.Ok = failed.Count == 0;
            r.Outcome = done + "개 지움" + (failed.Count > 0
                        ? ", " + failed.Count + "개 실패:\n" + string.Join("\n", failed) : "");
            return r;
        }

        /// <summary>
        /// Returns 1 if the key was deleted, 0 if it did not exist, and -1 on failure, with the
        /// message in error. Scanner.OpenBase supplies the base key and gives the rest of the path
        /// through sub, or returns null when the path is not recognised. The existence probe is
        /// what separates 0 from 1, because DeleteSubKeyTree with false does not throw for a
        /// missing key.
        /// </summary>
        public static int DeleteRegistryKey(string fullPath, out string error)
        {
            error = null;
            try
            {
                string sub;
                using (var baseKey = Scanner.OpenBase(fullPath, out sub))
                {
                    if (baseKey == null) { error = "알 수 없는 경로"; return -1; }
                    // The probe handle is closed by its using block before the delete runs.
                    using (var probe = baseKey.OpenSubKey(sub))
                        if (probe == null) return 0;
                    baseKey.DeleteSubKeyTree(sub, false);
                    return 1;
                }
            }
            catch (Exception x)
            {
                error = x.Message;
                return -1;
            }
        }

        /// <summary>
        /// Same pattern as CleanRegistry. A folder that cannot be fully deleted is listed with the
        /// number of its files that could not be removed.
        /// </summary>
        public StepResult CleanFolders(System.Collections.Generic.List<string> folders)
        {
            var r = new StepResult { Name = "남은 폴더 지우기", Dry = DryRun };
            if (folders.Count == 0)
            {
                r.Ok = true;
                r.Outcome = "남은 폴더가 없었습니다.";
                return r;
            }
            if (DryRun)
            {
                foreach (var f in folders) Log.Add("[시험] 지울 폴더: " + f);
                r.Ok = true;
                r.Outcome = "지울 예정 " + folders.Count + "개:\n" + string.Join("\n", folders);
                return r;
            }
            var failed = new System.Collections.Generic.List<string>();
            int done = 0;
            foreach (var f in folders)
            {
                int left;
                string why = DeleteFolder(f, out left);
                if (why == null) { done++; Log.Add("폴더 지움: " + f); }
                else { failed.Add(f + (left > 0 ? "  (못 지운 파일 " + left + "개)" : "")); Log.Add("폴더 지우기 실패: " + f + " — " + why); }
            }
            r.Ok = failed.Count == 0;
            r.Outcome = done + "개 지움" + (failed.Count > 0
                        ? ", " + failed.Count + "개는 일부만 지움 (사용 중인 파일, 재부팅 뒤 다시 해 보세요):\n"
                          + string.Join("\n", failed) : "");
            return r;
        }

        /// <summary>
        /// Returns null on success, or when the folder is already missing. If the first recursive
        /// delete throws, each file is deleted one at a time and every failure is counted in
        /// leftFiles, then the tree delete is tried again. If that also fails, the first
        /// exception's message is returned, since it usually names the original cause.
        /// </summary>
        private static string DeleteFolder(string path, out int leftFiles)
        {
            leftFiles = 0;
            if (!Directory.Exists(path)) return null;
            try
            {
                // Directory.Delete fails on read-only files, so attributes are reset before the
                // recursive delete.
                ClearAttributes(path);
                Directory.Delete(path, true);
                return null;
            }
            catch (Exception first)
            {
                foreach (var f in Scanner.SafeFiles(path, "*"))
                    try { File.Delete(f); } catch { leftFiles++; }
                try { Directory.Delete(path, true); return null; }
                catch { }
                return first.Message;
            }
        }

        /// <summary>
        /// Walks the tree with an explicit stack instead of recursion, setting each folder to a
        /// plain Directory attribute and each file to Normal. It does not descend into reparse
        /// points (junctions, symbolic links), so attributes outside the tree are left alone. Every
        /// single failure is ignored so the walk continues.
        /// </summary>
        private static void ClearAttributes(string dir)
        {
            var stack = new System.Collections.Generic.Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                try { File.SetAttributes(d, FileAttributes.Directory); } catch { }
                // Both lists start empty, so a folder that cannot be listed is simply skipped.
                string[] files = new string[0], subs = new string[0];
                try { files = Directory.GetFiles(d); } catch { }
                try { subs = Directory.GetDirectories(d); } catch { }
                foreach (var f in files) try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                foreach (var s in subs)
                {
                    try { if ((File.GetAttributes(s) & FileAttributes.ReparsePoint) != 0) continue; }
                    catch { continue; }
                    stack.Push(s);
                }
            }
        }

        public StepResult CleanShortcuts(System.Collections.Generic.List<string> shortcuts)
        {
            var r = new StepResult { Name = "바로가기 지우기", Dry = DryRun };
            if (shortcuts.Count == 0)
            {
                r.Ok = true;
                r.Outcome = "지울 바로가기가 없었습니다.";
                return r;
            }
            if (DryRun)
            {
                foreach (var f in shortcuts) Log.Add("[시험] 지울 바로가기: " + f);
                r.Ok = true;
                r.Outcome = "지울 예정 " + shortcuts.Count + "개:\n" + string.Join("\n", shortcuts);
                return r;
            }
            var failed = new System.Collections.Generic.List<string>();
            foreach (var f in shortcuts)
            {
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); Log.Add("바로가기 지움: " + f); }
                catch (Exception x) { failed.Add(f); Log.Add("바로가기 지우기 실패: " + f + " — " + x.Message); }
            }
            r.Ok = failed.Count == 0;
            // The count of deleted shortcuts is the total minus the failures, because each
            // shortcut either deletes or is added to failed.
            r.Outcome = (shortcuts.Count - failed.Count) + "개 지움"
                        + (failed.Count > 0 ? ", " + failed.Count + "개 실패:\n" + string.Join("\n", failed) : "");
            return r;
        }

        /// <summary>
        /// Uses QuietUninstallString as it is when present. Otherwise it rewrites UninstallString:
        /// Click-to-Run commands get DisplayLevel=False and forceappshutdown=True, msiexec commands
        /// become a silent /x removal, and anything else gets /silent unless that text is already
        /// there. Returns false only when no usable command exists.
        /// </summary>
        public static bool BuildCommand(UninstallEntry e, out string exe, out string args)
        {
            exe = null; args = null;

            if (!string.IsNullOrWhiteSpace(e.QuietUninstallString))
                return SplitCommand(e.QuietUninstallString, out exe, out args);

            string cmd = e.UninstallString;
            if (string.IsNullOrWhiteSpace(cmd)) return false;

            if (cmd.IndexOf("OfficeClickToRun.exe", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (!SplitCommand(cmd, out exe, out args)) return false;
                args = (args + " DisplayLevel=False forceappshutdown=True").Trim();
                return true;
            }

            if (cmd.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Matches a 36-character product code in braces. For example, "MsiExec.exe
                // /I{product code}" becomes msiexec.exe with "/x {product code} /qn /norestart",
                // which removes the product without any UI and without a reboot.
                var m = System.Text.RegularExpressions.Regex.Match(cmd, @"\{[0-9A-Fa-f\-]{36}\}");
                exe = "msiexec.exe";
                if (m.Success) args = "/x " + m.Value + " /qn /norestart";
                else
                {
                    string x;
                    SplitCommand(cmd, out x, out args);
                    // With no product code found, a /i switch at the start or after whitespace is
                    // changed to /x, ignoring case. $1 keeps the whitespace that came before the
                    // switch.
                    args = System.Text.RegularExpressions.Regex.Replace(args ?? "", @"(?i)(^|\s)/i", "$1/x") + " /qn /norestart";
                }
                return true;
            }

            if (!SplitCommand(cmd, out exe, out args)) return false;
            // This is a plain substring check, so any argument that contains "/silent", such as
            // "/verysilent", means nothing is added.
            if (args.IndexOf("/silent", StringComparison.OrdinalIgnoreCase) < 0)
                args = (args + " /silent").Trim();
            return true;
        }

        public static bool SplitCommand(string cmd, out string exe, out string args)
        {
            exe = null; args = "";
            cmd = Environment.ExpandEnvironmentVariables(cmd.Trim());
            if (cmd.Length == 0) return false;

            if (cmd[0] == '"')
            {
                int q2 = cmd.IndexOf('"', 1);
                // If the opening quote has no closing quote, the whole string without quotes
                // becomes the executable and there are no arguments.
                if (q2 < 0) { exe = cmd.Trim('"'); return true; }
                exe = cmd.Substring(1, q2 - 1);
                args = cmd.Substring(q2 + 1).Trim();
                return exe.Length > 0;
            }

            int ext = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (ext >= 0)
            {
                exe = cmd.Substring(0, ext + 4);
                args = cmd.Substring(ext + 4).Trim();
                return true;
            }

            int sp = cmd.IndexOf(' ');
            if (sp < 0) { exe = cmd; return true; }
            exe = cmd.Substring(0, sp);
            args = cmd.Substring(sp + 1).Trim();
            return true;
        }

        /// <summary>
        /// Starts the program without a shell or window and returns its exit code. It returns -1 if
        /// Process.Start gives no process, and null on timeout after trying to kill it. Exceptions
        /// from Process.Start reach the caller. For a bare name such as "msiexec.exe" the directory
        /// part is empty, so the working directory is left at the default.
        /// </summary>
        private static int? RunHidden(string exe, string args, int timeoutSeconds)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try
            {
                string dir = Path.GetDirectoryName(exe);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) psi.WorkingDirectory = dir;
            }
            catch { }

            using (var p = Process.Start(psi))
            {
                if (p == null) return -1;
                if (p.WaitForExit(timeoutSeconds * 1000)) return p.ExitCode;
                try { p.Kill(); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Turns Windows Installer exit codes into user messages: 3010 and 1641 mean success with a
        /// reboot needed, and 1605 means the product was not installed.
        /// </summary>
        private static string CodeText(int code)
        {
            switch (code)
            {
                case 0: return "지웠습니다";
                case 1641:
                case 3010: return "지웠습니다 (재부팅 필요)";
                case 1605: return "이미 지워져 있었습니다";
                case 1618: return "다른 설치가 진행 중이라 실패했습니다 (코드 1618). 잠시 뒤 다시 해 주세요.";
                case 1603: return "설치 프로그램 오류로 실패했습니다 (코드 1603)";
                default: return "실패했습니다 (종료 코드 " + code + ")";
            }
        }

        /// <summary>
        /// TotalMinutes puts hours into the minutes: 95 s gives "1분 35초", 3725 s gives "62분 5초",
        /// and 40 s gives "40초".
        /// </summary>
        public static string FormatTime(TimeSpan t)
        {
            return t.TotalMinutes >= 1
                ? ((int)t.TotalMinutes) + "분 " + t.Seconds + "초"
                : t.Seconds + "초";
        }

        /// <summary>
        /// These exit codes count as success in Uninstall. They include the reboot-required codes
        /// and 1605, which means the program was already gone.
        /// </summary>
        private static readonly int[] OkCodes = new int[] { 0, 3010, 1641, 1605 };
    }
}
