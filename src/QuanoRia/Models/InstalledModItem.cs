namespace QuanoRia.Models
{
    /// <summary>
    /// A file in the game's mods, resourcepacks or shaderpacks folder. A disabled file carries the
    /// ".disabled" suffix.
    /// </summary>
    public class InstalledModItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string ProjectType { get; set; } = "mod";
        public bool IsEnabled { get; set; } = true;
        public string StatusText => IsEnabled ? "Aktif" : "Devre Dışı";
    }
}
