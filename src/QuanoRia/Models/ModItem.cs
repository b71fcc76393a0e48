/*
 * Holds one catalog entry's fixed fields as plain properties and its install state as notifying
 * ones. CanInstall is computed from IsInstalled and IsInstalling and has no setter, so each of
 * those two setters also raises a change for CanInstall; without that, a binding on CanInstall
 * would go stale. Changes are raised on whichever thread sets the property, even when the new
 * value equals the old one.
 */
using System.ComponentModel;

namespace QuanoRia.Models
{
    /// <summary>
    /// One search result of the mod catalog. The install button binds StatusText, CanInstall and
    /// InstallProgress, which change while the item downloads.
    /// </summary>
    public class ModItem : INotifyPropertyChanged
    {
        private bool _isInstalled;
        private bool _isInstalling;
        private string _statusText = "Yükle";
        private int _installProgress;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string IconUrl { get; set; } = string.Empty;
        public long DownloadCount { get; set; }
        public string Provider { get; set; } = string.Empty;
        public string ProjectType { get; set; } = "mod";

        public bool IsInstalled
        {
            get => _isInstalled;
            set { _isInstalled = value; OnPropertyChanged(nameof(IsInstalled)); OnPropertyChanged(nameof(CanInstall)); }
        }

        public bool IsInstalling
        {
            get => _isInstalling;
            set { _isInstalling = value; OnPropertyChanged(nameof(IsInstalling)); OnPropertyChanged(nameof(CanInstall)); }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        public int InstallProgress
        {
            get => _installProgress;
            set { _installProgress = value; OnPropertyChanged(nameof(InstallProgress)); }
        }

        /// <summary>
        /// False while installing or once installed; for example, IsInstalling true with
        /// IsInstalled false gives false.
        /// </summary>
        public bool CanInstall => !IsInstalled && !IsInstalling;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
