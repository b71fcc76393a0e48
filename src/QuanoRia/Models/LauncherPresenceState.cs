/*
 * Names the three launcher phases: menu, launching the game, and playing.
 */
namespace QuanoRia.Models
{
    public enum LauncherPresenceState
    {
        InMenu,
        Launching,
        Playing
    }
}
