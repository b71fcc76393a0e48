namespace QuanoRia.Models
{
    /// <summary>
    /// What the FPS manager found of this computer and what it recommends for it.
    /// </summary>
    public class HardwareProfileInfo
    {
        public int TotalRamGb { get; set; }
        public string CpuName { get; set; } = string.Empty;
        public int RecommendedRamGb { get; set; } = 4;
        /// <summary>
        /// A profile tag: Balanced, MaxFps or UltraShader.
        /// </summary>
        public string RecommendedProfile { get; set; } = "MaxFps";
        public string RecommendedProfileLabel { get; set; } = string.Empty;
        public string SummaryLine { get; set; } = string.Empty;
    }
}
