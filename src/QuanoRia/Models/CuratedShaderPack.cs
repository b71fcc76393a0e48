namespace QuanoRia.Models
{
    /// <summary>
    /// A shader pack of the FPS manager, found on Modrinth by its slug.
    /// </summary>
    public class CuratedShaderPack
    {
        public string Slug { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// How the pack's file names begin, compared ignoring case (bsl-shaders ships "BSL…").
        /// </summary>
        public string FilePrefix { get; set; } = string.Empty;
        public bool IsInstalled { get; set; }
        /// <summary>
        /// The file name in the shaderpacks folder, as Iris names it in shaderPack.
        /// </summary>
        public string InstalledFileName { get; set; } = string.Empty;
    }
}
