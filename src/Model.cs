/*
 * UninstallEntry holds one installed program found for removal. IsChecked raises PropertyChanged
 * so a bound checkbox stays in sync, and Detail joins the non-empty version, kind and per-user
 * parts into one line. ScanResult collects the lists that the Cleaner steps work on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace OfficeCleaner
{
    public class UninstallEntry : INotifyPropertyChanged
    {
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        public string RegistryPath { get; set; }
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string Kind { get; set; }
        public bool PerUser { get; set; }

        /// <summary>
        /// Starts true, so every listed program is selected until the user unchecks it.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; OnChanged("IsChecked"); }
        }

        public string Detail
        {
            get
            {
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(Version)) parts.Add(Version);
                if (!string.IsNullOrEmpty(Kind)) parts.Add(Kind);
                if (PerUser) parts.Add("이 사용자만");
                // Version "16.0" with Kind set and PerUser false gives "16.0 · " followed by the
                // kind. Empty parts are left out, with no extra separator.
                return string.Join(" · ", parts);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged(string n)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(n));
        }
    }

    public class ScanResult
    {
        /// <summary>
        /// Each list starts empty rather than null, so the steps' Count checks work even when a
        /// scan adds nothing.
        /// </summary>
        public List<UninstallEntry> Programs = new List<UninstallEntry>();
        public List<string> RunningProcesses = new List<string>();
        public List<string> Folders = new List<string>();
        public List<string> RegistryKeys = new List<string>();
        public List<string> Shortcuts = new List<string>();
        public List<string> Warnings = new List<string>();
    }
}
