using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace QuanoRia.Models
{
    /// <summary>
    /// One account in the launcher's account list, kept in the settings file.
    /// </summary>
    public class SavedAccount
    {
        public string Id { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        public string Uuid { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        public DateTime LastUsedUtc { get; set; }

        /// <summary>
        /// Set by the account list for display only; it is not saved.
        /// </summary>
        [JsonIgnore]
        public bool IsActive { get; set; }

        public UserProfile ToUserProfile()
        {
            return new UserProfile
            {
                Username = Username,
                Email = Email,
                FullName = FullName,
                AccessToken = AccessToken,
                Uuid = Uuid,
                AccountType = AccountType
            };
        }

        /// <summary>
        /// The offline-mode UUID: a version 3 UUID over the MD5 of "OfflinePlayer:" + username.
        /// </summary>
        public static string CreateOfflineUuid(string username)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
            hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
            hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
            return new Guid(hash, bigEndian: true).ToString();
        }
    }
}
