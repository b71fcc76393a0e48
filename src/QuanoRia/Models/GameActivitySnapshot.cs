using System;

namespace QuanoRia.Models
{
    /// <summary>
    /// What the player is doing in the game, read from its log: the mode, the activity line and a
    /// detail such as the server's host.
    /// </summary>
    public class GameActivitySnapshot
    {
        public string Mode { get; set; } = string.Empty;
        public string Activity { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;

        public bool IsSameDisplayAs(GameActivitySnapshot? other)
        {
            return other != null
                && string.Equals(Mode, other.Mode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Activity, other.Activity, StringComparison.Ordinal)
                && string.Equals(Detail, other.Detail, StringComparison.Ordinal);
        }
    }
}
