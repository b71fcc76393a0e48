using System;

namespace QuanoRia.Models
{
    /// <summary>
    /// The signed-in player as the window and the launch see it. An empty username means nobody
    /// is signed in.
    /// </summary>
    public class UserProfile
    {
        public string Username { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        public string Uuid { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;

        public bool IsLoggedIn => !string.IsNullOrWhiteSpace(Username);
        public bool IsPelsatroId => string.Equals(AccountType, "PelsatroID", StringComparison.OrdinalIgnoreCase);
        public string AvatarUrl => $"https://mc-heads.net/avatar/{Uri.EscapeDataString(Username)}/64";
    }
}
