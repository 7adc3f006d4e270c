using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace OfficeCleaner
{
    // 지우기 전에 한 번 더 멈추는 확인창. 삭제를 되돌릴 수 없다.
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// Set only in `OnGo`, so it is meaningful only when `ShowDialog` returned true. On cancel
        /// it stays false.
        /// </summary>
        public bool DryRun { get; private set; }

        public ConfirmDialog(ScanResult scan, List<UninstallEntry> programs)
        {
            InitializeComponent();

            CntKill.Text = scan.RunningProcesses.Count + "개";
            CntLeft.Text = "폴더 " + scan.Folders.Count + " · 레지스트리 " + scan.RegistryKeys.Count
                           + " · 바로가기 " + scan.Shortcuts.Count;
            CntRemove.Text = programs.Count + "개";

            var names = new List<string>();
            // At most six names are listed. With 9 programs, six names appear followed by "외 3개".
            // With none, only "없음" appears.
            foreach (var p in programs.Count > 6 ? programs.GetRange(0, 6) : programs)
                names.Add("· " + p.DisplayName);
            if (programs.Count > 6) names.Add("외 " + (programs.Count - 6) + "개");
            if (programs.Count == 0) names.Add("없음");
            NameList.Text = string.Join("\n", names);

            DevNote.Text = AppInfo.KeepWords(
                "남은 흔적은 프로그램을 지운 뒤 다시 찾아서 지웁니다. 모든 사용자의 오피스 "
                + "설정(서식 파일, 사용자 사전 등)도 함께 지워집니다.");

            WarnText.Text = AppInfo.KeepWords(
                "※ 지운 프로그램은 되돌릴 수 없습니다. 프로그램마다 최대 10분 걸릴 수 있고, "
                + "그동안 창을 닫지 마세요.");

            // `DragMove` throws when the left button is no longer down. The empty catch drops that
            // case.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        private void OnDryRunChanged(object sender, RoutedEventArgs e)
        {
            // `IsChecked` is nullable, so an indeterminate state counts as not a dry run.
            bool dry = ChkDryRun.IsChecked == true;
            BtnGo.Content = dry ? "시험 시작" : "지우기 시작";
            // 시험할 때는 빨간색 단추를 쓰지 않는다 — 지우지 않을 것이니까.
            BtnGo.Style = (Style)FindResource(dry ? "PrimaryButton" : "DangerButton");
        }

        private void OnGo(object sender, RoutedEventArgs e)
        {
            DryRun = ChkDryRun.IsChecked == true;
            // Setting `DialogResult` on a modal window closes it and makes `ShowDialog` return
            // this value.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; }
    }

    // 남은 것이 0개일 때도 연다. 검은 창이 뜨고 내용이 없으면 사용자는 그 버튼이
    // 고장 난 줄 안다. 빈 목록을 보여 줘야 "정말 없는 것"과 "보여 주지 않은 것"이
    // 구분된다.
    public partial class ListDialog : Window
    {
        /// <summary>
        /// Passes a null footer, so the footer stays hidden.
        /// </summary>
        public ListDialog(string title, List<string> items, string emptyMessage)
            : this(title, items, emptyMessage, null)
        {
        }

        public ListDialog(string title, List<string> items, string emptyMessage, string footer)
        {
            InitializeComponent();

            TitleText.Text = title;
            CountText.Text = items.Count + "개";
            // The item source is set even for an empty list. Only the list's visibility changes.
            Items.ItemsSource = items;

            if (items.Count == 0)
            {
                Items.Visibility = Visibility.Collapsed;
                EmptyText.Text = emptyMessage;
                EmptyText.Visibility = Visibility.Visible;
            }

            // Both null and empty footers leave the footer hidden.
            if (!string.IsNullOrEmpty(footer))
            {
                FooterText.Text = footer;
                FooterText.Visibility = Visibility.Visible;
            }

            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
    }

    // 도움말 창. 프로그램을 쓰는 순서와 버전 · 저작권 · 홈페이지를 보여 준다.
    public partial class ManualDialog : Window
    {
        public ManualDialog()
        {
            InitializeComponent();

            // The numbered lines are joined with newlines before `KeepWords` processes the whole
            // text.
            HelpText.Text = AppInfo.KeepWords(string.Join("\n", new[]
            {
                "1. 프로그램을 켜면 이 PC의 오피스를 바로 찾습니다. 다시 찾으려면 [다시 찾기]를 누르세요.",
                "2. 지울 프로그램에 체크하세요. 처음에는 찾은 프로그램이 모두 체크되어 있습니다.",
                "3. 오른쪽 '함께 정리할 것'의 줄을 누르면 실행 중인 프로그램, 남은 폴더, 레지스트리, 바로가기 목록을 볼 수 있습니다.",
                "4. [지우기]를 누르면 확인창이 뜹니다. '시험만 하기'에 체크하면 실제로 지우지 않고 할 일만 확인합니다.",
                "5. 프로그램을 지운 뒤 남은 흔적을 다시 찾아서 함께 지웁니다.",
                "6. 작업 기록은 프로그램이 있는 곳의 logs 폴더에 남고, 30일이 지나면 지워집니다.",
                "7. 관리자 권한으로 실행해야 모든 프로그램과 흔적을 지울 수 있습니다.",
                "8. 위쪽의 버전을 누르면 새 버전이 있는지 확인합니다.",
                "9. 찾을 대상은 프로그램이 있는 곳의 settings.xml로 바꿀 수 있습니다."
            }));

            VersionText.Text = AppInfo.Title + " v" + AppInfo.Version;
            CopyrightText.Text = AppInfo.CopyrightLine;
            NoteText.Text = AppInfo.KeepWords(AppInfo.CopyrightNote);
            HomeText.Text = AppInfo.Homepage;

            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        private void OnHome(object sender, RoutedEventArgs e) { AppInfo.OpenHomepage(); }

        private void OnClose(object sender, RoutedEventArgs e) { Close(); }
    }
}
