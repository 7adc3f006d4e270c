/*
 * Runs the main window of a scan-and-remove tool. When the window loads, a background thread scans
 * the PC and the results fill the program list and the leftover counts, while an update check
 * starts. Delete asks ConfirmDialog for approval and a dry-run choice. A worker thread then closes
 * processes, uninstalls each checked program, scans again and clears the leftover registry keys,
 * folders and shortcuts it finds. `_busy` gates both scanning and deleting, `_running` marks only
 * the delete run, and worker threads reach the controls only through `Dispatcher.BeginInvoke`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace OfficeCleaner
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor. Each worker copies it into a local before its thread
        /// starts.
        /// </summary>
        private Settings _cfg;
        /// <summary>
        /// Null until a scan finishes without error. A failed later scan leaves the previous
        /// result, and the list it fills, in place.
        /// </summary>
        private ScanResult _scan;
        /// <summary>
        /// True while a scan or a delete run is in progress. It makes `StartScan` and `OnDelete`
        /// return early and keeps Delete disabled.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True only from a confirmed delete until `OnDeleteDone`. The update checks read it
        /// through a lambda, and `OnClosing` uses it to decide whether to warn.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Created on the first delete run and reused afterwards, so the Tick handler is attached
        /// only once.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Start time and label of the current step. The status line shows the time elapsed since
        /// this moment, and `SetStep` resets it.
        /// </summary>
        private DateTime _stepStart;
        private string _stepText = "";

        public MainWindow()
        {
            InitializeComponent();
            Title = AppInfo.Title + " v" + AppInfo.Version;
            ChipVersion.Text = "v" + AppInfo.Version;
            ChipOs.Text = Environment.Is64BitOperatingSystem ? "Windows 64비트" : "Windows 32비트";

            // The admin check only sets the chip text and dot colour. Nothing here blocks work
            // without admin rights.
            bool admin = IsAdmin();
            ChipAdmin.Text = admin ? "관리자 권한" : "관리자 권한 없음";
            AdminDot.Fill = (Brush)FindResource(admin ? "StOk" : "StErr");

            WarnText.Text = AppInfo.KeepWords(
                "※ 지운 프로그램과 폴더는 되돌릴 수 없습니다. 열려 있는 문서는 먼저 저장해 주세요.");

            string warn;
            // A non-null `warn` is shown as a warning box, and the returned settings are still
            // used.
            _cfg = Settings.Load(out warn);
            if (warn != null)
                MessageBox.Show(warn, AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Warning);

            // The first scan and the update check are deferred to `Loaded` instead of running in
            // the constructor.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // `StartScan` returns as soon as its thread starts, so the update check runs alongside
            // the scan. The lambda lets the update service read `_running` when it needs it rather
            // than a snapshot taken now.
            StartScan();
            if (App.JustUpdated)
                UpdateService.AfterUpdate(this);
            else
                await UpdateService.AutoCheckAsync(this, () => _running);
        }

        private async void OnVersionChip(object sender, MouseButtonEventArgs e)
        {
            await UpdateService.ManualCheckAsync(this, () => _running);
        }

        /// <summary>
        /// Any exception while reading the current identity is reported as not admin.
        /// </summary>
        private static bool IsAdmin()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // ----- 찾기 -----

        private void OnRescan(object sender, RoutedEventArgs e) { StartScan(); }

        private void StartScan()
        {
            // A scan requested while busy is dropped silently, not queued.
            if (_busy) return;
            SetBusy(true, "이 PC에서 오피스를 찾는 중입니다…");

            var cfg = _cfg;
            // `Scanner.Scan` exceptions are caught on the worker and handed to `OnScanDone`, so
            // they never escape the thread. As a background thread it does not keep the process
            // alive on exit.
            var t = new Thread(() =>
            {
                ScanResult r = null;
                Exception error = null;
                try { r = Scanner.Scan(cfg); }
                catch (Exception ex) { error = ex; }
                Dispatcher.BeginInvoke(new Action(() => OnScanDone(r, error)));
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs on the UI thread. `SetBusy(false)` comes first so the buttons recover even when the
        /// scan failed.
        /// </summary>
        private void OnScanDone(ScanResult r, Exception error)
        {
            SetBusy(false, null);

            if (error != null)
            {
                SetStatus("찾는 중 오류가 났습니다: " + error.Message, "StErr");
                return;
            }

            _scan = r;
            ProgramList.ItemsSource = r.Programs;
            EmptyText.Visibility = r.Programs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            CntProc.Text = r.RunningProcesses.Count + "개";
            CntFolder.Text = r.Folders.Count + "개";
            CntReg.Text = r.RegistryKeys.Count + "개";
            CntLnk.Text = r.Shortcuts.Count + "개";

            UpdateProgramCount();
            UpdateDeleteButton();

            // Running processes are left out of this total. With 0 programs, 0 leftovers and 2
            // running processes, the status says nothing is left, yet `UpdateDeleteButton` still
            // enables Delete.
            int total = r.Programs.Count + r.Folders.Count + r.RegistryKeys.Count + r.Shortcuts.Count;
            if (total == 0)
            {
                SetStatus("지울 것이 없습니다. 오피스가 이미 깨끗하게 지워진 상태입니다.", "StOk");
            }
            else
            {
                // The dot turns to the warning colour only when the scan reported unreadable
                // items.
                SetStatus("프로그램 " + r.Programs.Count + "개, 폴더 " + r.Folders.Count
                          + "개, 바로가기 " + r.Shortcuts.Count + "개를 찾았습니다."
                          + (r.Warnings.Count > 0 ? "  (읽지 못한 항목 " + r.Warnings.Count + "개)" : ""),
                          r.Warnings.Count > 0 ? "StWarn" : "StIdle");
            }
        }

        private void OnProgramChecked(object sender, RoutedEventArgs e)
        {
            UpdateProgramCount();
            UpdateDeleteButton();
        }

        private void UpdateDeleteButton()
        {
            // Delete is enabled when at least one program is checked, any related process is
            // running or any leftover is found. A run with no programs checked still closes
            // processes and clears leftovers.
            bool any = _scan != null
                && (_scan.Programs.Any(p => p.IsChecked) || _scan.RunningProcesses.Count > 0
                    || _scan.Folders.Count > 0 || _scan.RegistryKeys.Count > 0 || _scan.Shortcuts.Count > 0);
            // While `_busy` is set, the button stays disabled whatever the scan holds.
            BtnDelete.IsEnabled = !_busy && any;
        }

        // ----- 지우기 -----

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            // Buttons are disabled while busy, but this guard also covers a click that arrives
            // before the first scan result.
            if (_busy || _scan == null) return;

            // The checked programs are copied into a new list on the UI thread, and the list is
            // disabled during the run. The worker therefore sees a fixed set of targets.
            var targets = _scan.Programs.Where(p => p.IsChecked).ToList();
            var dlg = new ConfirmDialog(_scan, targets) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            bool dry = dlg.DryRun;
            _running = true;
            SetBusy(true, null);
            ProgramList.IsEnabled = false;
            StartTimer();

            var cfg = _cfg;
            // Steps run in a fixed order: kill processes, uninstall each target, scan again, then
            // registry, folders and shortcuts. Leftover cleaning uses the fresh scan, so it sees
            // what the uninstallers left behind rather than the pre-delete counts. An exception
            // skips all later steps, but the results gathered so far are still shown.
            var t = new Thread(() =>
            {
                var results = new List<StepResult>();
                Cleaner cleaner = null;
                Exception error = null;
                try
                {
                    cleaner = new Cleaner(cfg, dry);

                    SetStep("실행 중인 프로그램을 끄는 중");
                    results.Add(cleaner.KillProcesses());

                    for (int i = 0; i < targets.Count; i++)
                    {
                        // With 3 targets, the second step reads "(2/3) " followed by its display
                        // name and the action text.
                        SetStep("(" + (i + 1) + "/" + targets.Count + ") "
                                + targets[i].DisplayName + (dry ? " 확인 중" : " 지우는 중"));
                        results.Add(cleaner.Uninstall(targets[i]));
                    }

                    SetStep("남은 흔적을 찾는 중");
                    var left = Scanner.Scan(cfg);

                    SetStep("남은 레지스트리 정리 중");
                    results.Add(cleaner.CleanRegistry(left.RegistryKeys));

                    SetStep("남은 폴더 정리 중");
                    results.Add(cleaner.CleanFolders(left.Folders));

                    SetStep("바로가기 정리 중");
                    results.Add(cleaner.CleanShortcuts(left.Shortcuts));
                }
                catch (Exception ex) { error = ex; }

                // `logPath` is null when the `Cleaner` constructor itself threw. `OnDeleteDone`
                // then shows the message that no log was written.
                string logPath = cleaner != null ? cleaner.Log.FilePath : null;
                Dispatcher.BeginInvoke(new Action(() => OnDeleteDone(results, error, dry, logPath)));
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        // 백그라운드 스레드에서 호출된다.
        private void SetStep(string text)
        {
            // Safe to call from the worker because every change is posted to the dispatcher. Posts
            // at equal priority run in the order they were made, so the step labels appear in
            // order.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _stepText = text;
                _stepStart = DateTime.Now;
                UpdateStepStatus();
            }));
        }

        private void StartTimer()
        {
            // Resetting the label here keeps the previous run's last step from showing until the
            // first `SetStep` arrives.
            _stepText = "준비 중";
            _stepStart = DateTime.Now;
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += (s, e) => UpdateStepStatus();
            }
            _timer.Start();
            UpdateStepStatus();
        }

        private void UpdateStepStatus()
        {
            // Called on every timer tick and on every step change. Elapsed time is measured from
            // the current step's start, not from the start of the whole run.
            SetStatus(_stepText + "…  " + Cleaner.FormatTime(DateTime.Now - _stepStart), "StWarn");
        }

        private void OnDeleteDone(List<StepResult> results, Exception error, bool dry, string logPath)
        {
            // The timer is stopped first so a late tick cannot overwrite the final status set
            // below.
            if (_timer != null) _timer.Stop();
            _running = false;
            ProgramList.IsEnabled = true;
            SetBusy(false, null);

            if (error != null)
            {
                SetStatus("작업 중 오류가 났습니다: " + error.Message, "StErr");
                MessageBox.Show("작업 중 오류가 났습니다.\n\n" + error.Message,
                                AppInfo.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // A failure counts every step result that is not Ok. After an exception, only the
            // steps that finished are counted.
            int fail = results.Count(r => !r.Ok);
            string title = dry ? "시험 결과" : "지우기 결과";
            string footer = logPath != null ? ("기록 파일: " + logPath)
                                            : "기록 파일을 남기지 못했습니다 (프로그램이 있는 곳에 쓸 수 없음).";
            var list = results.Select(r => r.ToString()).ToList();
            new ListDialog(title, list, "결과가 없습니다.", footer) { Owner = this }.ShowDialog();

            // The status is set only when no exception occurred, so the error status from above
            // stays. A dry run with failures shows the dry-run message with the error colour.
            if (error == null)
                SetStatus(dry ? "시험을 마쳤습니다. 실제로 지운 것은 없습니다."
                      : fail == 0 ? "모두 지웠습니다. 목록을 다시 찾습니다."
                      : "실패 " + fail + "개가 있습니다. 결과를 확인해 주세요.",
                      fail == 0 ? "StOk" : "StErr");

            // A rescan follows only a real run, so the list reflects what was removed. After a dry
            // run the list is left as it was.
            if (!dry) StartScan();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Closing during a scan is not questioned. Only a running delete prompts, and No is
            // the default button.
            if (!_running) return;
            var r = MessageBox.Show(
                "지우는 중입니다.\n지금 닫으면 진행 중인 삭제가 중간에 멈춰서 오피스가 "
                + "반쯤 지워진 상태로 남을 수 있습니다.\n\n그래도 닫을까요?",
                AppInfo.Title, MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No);
            if (r != MessageBoxResult.Yes) e.Cancel = true;
        }

        // ----- 상태 표시 -----

        private void UpdateProgramCount()
        {
            if (_scan == null) { ProgramCount.Text = ""; return; }
            int total = _scan.Programs.Count;
            int sel = _scan.Programs.Count(p => p.IsChecked);
            // For example, with 5 programs and 3 checked this shows "3 / 5개 선택". With none found
            // it shows "0개".
            ProgramCount.Text = total == 0 ? "0개" : (sel + " / " + total + "개 선택");
        }

        // ----- 홈페이지 · 도움말 -----

        private void OnHome(object sender, RoutedEventArgs e) { AppInfo.OpenHomepage(); }

        private void OnManual(object sender, RoutedEventArgs e)
        {
            new ManualDialog { Owner = this }.ShowDialog();
        }

        private void OnRowClick(object sender, RoutedEventArgs e)
        {
            if (_scan == null) return;
            // The button's `Tag` picks the list. Any tag other than the three named ones falls
            // through to the shortcuts list.
            string kind = (string)((Button)sender).Tag;
            string title;
            List<string> items;
            string empty;
            switch (kind)
            {
                case "proc":   title = "실행 중인 프로그램"; items = _scan.RunningProcesses; empty = "지금 실행 중인 오피스 관련 프로그램이 없습니다."; break;
                case "folder": title = "남은 폴더"; items = _scan.Folders; empty = "남은 폴더가 없습니다."; break;
                case "reg":    title = "남은 레지스트리"; items = _scan.RegistryKeys; empty = "남은 레지스트리가 없습니다."; break;
                default:       title = "바로가기"; items = _scan.Shortcuts; empty = "지울 바로가기가 없습니다."; break;
            }
            // 빈 목록이어도 연다. 그래야 사용자는 "버튼이 고장인 것"과 "정말로
            // 해당 항목이 없다는 것"을 구분할 수 있다.
            new ListDialog(title, items, empty) { Owner = this }.ShowDialog();
        }

        private void SetBusy(bool busy, string msg)
        {
            _busy = busy;
            BtnRescan.IsEnabled = !busy;
            // Delete is always disabled first and re-evaluated only when going idle, because
            // `UpdateDeleteButton` reads `_busy`, which was just set.
            BtnDelete.IsEnabled = false;
            if (!busy) UpdateDeleteButton();
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            // A null message keeps whatever status text is already shown.
            if (msg != null) SetStatus(msg, "StWarn");
        }

        private void SetStatus(string msg, string colorKey)
        {
            StatusText.Text = msg;
            // `colorKey` must name a brush resource. `FindResource` throws when the key is
            // missing.
            StatusDot.Fill = (Brush)FindResource(colorKey);
        }
    }
}
