using System;
using System.IO;
using System.Xml.Serialization;

namespace OfficeCleaner
{
    /// <summary>
    /// What the program looks for, with the defaults in code. settings.xml beside the exe may
    /// replace any member; a list given there replaces the default list whole (arrays, because
    /// XmlSerializer adds to a List that already holds items).
    /// </summary>
    public class Settings
    {
        public string[] Processes =
        {
            "WINWORD.EXE", "EXCEL.EXE", "POWERPNT.EXE", "OUTLOOK.EXE", "MSACCESS.EXE", "MSPUB.EXE",
            "ONENOTE.EXE", "VISIO.EXE", "WINPROJ.EXE", "lync.exe", "OfficeClickToRun.exe",
            "OfficeC2RClient.exe"
        };

        /// <summary>ConfirmDialog promises at most 10 minutes a program.</summary>
        public int UninstallTimeoutSeconds = 600;

        /// <summary>A DisplayName that contains one of these, in any case, is an Office program.</summary>
        public string[] ProgramNames =
        {
            "Microsoft Office", "Microsoft 365", "Office 16 Click-to-Run", "Microsoft Visio",
            "Microsoft Project", "Microsoft OneNote"
        };

        /// <summary>A "*" path part stands for every subfolder at that place.</summary>
        public string[] Folders =
        {
            @"%ProgramFiles%\Microsoft Office",
            @"%ProgramFiles(x86)%\Microsoft Office",
            @"%CommonProgramFiles%\Microsoft Shared\ClickToRun",
            @"%ProgramData%\Microsoft\Office",
            @"%ProgramData%\Microsoft\ClickToRun",
            @"%SystemDrive%\Users\*\AppData\Roaming\Microsoft\Templates",
            @"%SystemDrive%\Users\*\AppData\Roaming\Microsoft\UProof",
            @"%SystemDrive%\Users\*\AppData\Roaming\Microsoft\Office",
            @"%SystemDrive%\Users\*\AppData\Local\Microsoft\Office"
        };

        public string[] RegistryKeys =
        {
            @"HKEY_CURRENT_USER\Software\Microsoft\Office",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Office",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Office"
        };

        public string[] ShortcutFolders =
        {
            @"%ProgramData%\Microsoft\Windows\Start Menu\Programs",
            @"%PUBLIC%\Desktop",
            @"%SystemDrive%\Users\*\AppData\Roaming\Microsoft\Windows\Start Menu\Programs",
            @"%SystemDrive%\Users\*\Desktop"
        };

        /// <summary>File-name patterns of the shortcuts to delete.</summary>
        public string[] Shortcuts =
        {
            "Word.lnk", "Excel.lnk", "PowerPoint.lnk", "Outlook.lnk", "Access.lnk", "Publisher.lnk",
            "OneNote.lnk", "Word 20*.lnk", "Excel 20*.lnk", "PowerPoint 20*.lnk", "Outlook 20*.lnk",
            "Access 20*.lnk", "Publisher 20*.lnk", "OneNote 20*.lnk"
        };

        /// <summary>A text file: the newest version on its first line, its exe's address on the second.</summary>
        public string UpdateUrl = AppInfo.HomepageUrl + "/latest.txt";

        public static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"); }
        }

        /// <summary>
        /// No file gives the defaults and a null warn; a file that can't be read gives the
        /// defaults and a warning that names the file and the reason.
        /// </summary>
        public static Settings Load(out string warn)
        {
            warn = null;
            string path = FilePath;
            if (!File.Exists(path)) return new Settings();
            try
            {
                using (var stream = File.OpenRead(path))
                    return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
            }
            catch (Exception x)
            {
                warn = "설정 파일을 읽지 못해 기본 설정으로 찾습니다.\n\n" + path + "\n"
                       + x.Message + (x.InnerException != null ? "\n" + x.InnerException.Message : "");
                return new Settings();
            }
        }
    }
}
