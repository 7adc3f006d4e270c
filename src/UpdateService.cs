using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace OfficeCleaner
{
    /// <summary>
    /// Checks Settings.UpdateUrl for a newer version and swaps it in. The address names a text
    /// file: the newest version (Major.Minor.Build) on its first line, the address of that
    /// version's OfficeCleaner.exe on the second. WebClient reads http(s) and file:// alike.
    /// </summary>
    public static class UpdateService
    {
        private static string ExePath
        {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        /// <summary>At start: quiet unless a newer version is found.</summary>
        public static Task AutoCheckAsync(Window owner, Func<bool> isRunning)
        {
            return CheckAsync(owner, isRunning, false);
        }

        /// <summary>From the version chip: also says when this is the newest or the check failed.</summary>
        public static Task ManualCheckAsync(Window owner, Func<bool> isRunning)
        {
            return CheckAsync(owner, isRunning, true);
        }

        private static async Task CheckAsync(Window owner, Func<bool> isRunning, bool manual)
        {
            string warn;
            string[] update;
            try { update = await FindUpdateAsync(Settings.Load(out warn).UpdateUrl); }
            catch (Exception x)
            {
                if (manual) Say(owner, "업데이트를 확인하지 못했습니다.\n\n" + x.Message, MessageBoxImage.Warning);
                return;
            }
            if (update == null)
            {
                if (manual) Say(owner, "지금 쓰는 v" + AppInfo.Version + "이 최신 버전입니다.", MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(owner, "새 버전 v" + update[0] + "이 있습니다. 지금 업데이트할까요?", AppInfo.Title,
                                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // A delete must not be cut off by the restart.
            if (isRunning())
            {
                Say(owner, "지우는 중에는 업데이트할 수 없습니다. 작업이 끝난 뒤 버전을 눌러 다시 해 주세요.",
                    MessageBoxImage.Information);
                return;
            }
            try { await InstallAsync(update[1], ExePath); }
            catch (Exception x)
            {
                Say(owner, "업데이트하지 못했습니다.\n\n" + x.Message, MessageBoxImage.Error);
                return;
            }
            Process.Start(ExePath, "--updated");
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Reads the version list at listUrl: the newer version and its exe's address, or null
        /// when the list names no newer version than this one. Throws when it can't be read.
        /// </summary>
        public static async Task<string[]> FindUpdateAsync(string listUrl)
        {
            string text;
            using (var web = new WebClient()) text = await web.DownloadStringTaskAsync(listUrl);
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2) throw new InvalidDataException("버전 목록에 버전과 주소 두 줄이 없습니다.");
            string version = lines[0].Trim();
            return new Version(version) > new Version(AppInfo.Version) ? new[] { version, lines[1].Trim() } : null;
        }

        /// <summary>
        /// Downloads the new exe beside exePath, then swaps it in; a running exe can be renamed on
        /// Windows, so the old one is kept as exePath + ".old" until AfterUpdate deletes it.
        /// </summary>
        public static async Task InstallAsync(string exeUrl, string exePath)
        {
            string fresh = exePath + ".new", old = exePath + ".old";
            using (var web = new WebClient()) await web.DownloadFileTaskAsync(exeUrl, fresh);
            if (File.Exists(old)) File.Delete(old);
            File.Move(exePath, old);
            File.Move(fresh, exePath);
        }

        /// <summary>
        /// Run by the new exe. The message comes first, so that the old process has ended by the
        /// time its file is deleted.
        /// </summary>
        public static void AfterUpdate(Window owner)
        {
            Say(owner, "v" + AppInfo.Version + "(으)로 업데이트했습니다.", MessageBoxImage.Information);
            try { File.Delete(ExePath + ".old"); } catch { }
        }

        private static void Say(Window owner, string text, MessageBoxImage icon)
        {
            MessageBox.Show(owner, text, AppInfo.Title, MessageBoxButton.OK, icon);
        }
    }
}
