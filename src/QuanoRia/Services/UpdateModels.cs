/*
 * Plain data carriers for the update flow: UpdateCheckResult holds the outcome of a version check,
 * with availability, mandatory flag, versions, download sources, expected hash and changelog,
 * while UpdateDownloadProgress reports a percentage and status text during a download.
 */
using System.Collections.Generic;

namespace QuanoRia.Services
{
    public sealed class UpdateCheckResult
    {
        public bool CheckSucceeded { get; set; }
        public bool UpdateAvailable { get; set; }
        public bool IsMandatory { get; set; }

        /// <summary>
        /// The three version strings start equal, so an unpopulated result reports current, latest
        /// and minimum as the same version.
        /// </summary>
        public string CurrentVersion { get; set; } = "1.0.3";
        public string LatestVersion { get; set; } = "1.0.3";
        public string MinVersion { get; set; } = "1.0.3";
        public string ReleaseDate { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string FallbackDownloadUrl { get; set; } = string.Empty;
        public string SetupUrl { get; set; } = string.Empty;
        public string LauncherPageUrl { get; set; } = "https://network.mc-portal.example/minecraft/launcher.php";
        /// <summary>
        /// Empty by default; holds the expected SHA-256 digest as text when one is known.
        /// </summary>
        public string ExpectedSha256 { get; set; } = string.Empty;
        public List<string> Changelog { get; set; } = [];
        public long FileSize { get; set; }
        public string SourceName { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    public sealed class UpdateDownloadProgress
    {
        /// <summary>
        /// Init-only, so each progress report is a new instance; no range is enforced on the value.
        /// </summary>
        public int Percent { get; init; }
        public string StatusText { get; init; } = string.Empty;
    }
}
