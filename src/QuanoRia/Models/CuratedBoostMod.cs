namespace QuanoRia.Models
{
    /// <summary>
    /// A performance mod of the FPS manager, found on Modrinth by its slug.
    /// </summary>
    public class CuratedBoostMod
    {
        public string Slug { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// How the mod's jar names begin, compared ignoring case. The slug alone does not do:
        /// ferrite-core ships "ferritecore-…" and "sodium" would also match sodium-extra.
        /// </summary>
        public string FilePrefix { get; set; } = string.Empty;
        public bool IsCoreFps { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// The jar in the mods folder, with its ".disabled" suffix when it is turned off.
        /// </summary>
        public string InstalledFilePath { get; set; } = string.Empty;
    }
}
