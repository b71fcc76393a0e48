/*
 * Publishes the launcher's Discord rich presence through one shared service. Initialize picks a
 * backend, trying the native Social SDK first and falling back to IPC, and routes each backend's
 * status reports through EmitStatus to the LogMessage and StatusChanged events. The Set methods
 * change user, server, launcher state or in-game activity under _stateLock, and call
 * UpdatePresence only when the visible presence could change. UpdatePresence builds a
 * DiscordActivity from that state inside the lock and sends it to the backend outside it. Nothing
 * is sent until Initialize has installed a backend.
 */
using System;
using QuanoRia.Models;
using QuanoRia.Services.DiscordSocial;

namespace QuanoRia.Services
{
    /// <summary>
    /// Launcher presence. Uses the native Discord Social SDK when it can be loaded;
    /// otherwise falls back to Discord IPC.
    /// </summary>
    public class DiscordRpcService : IDisposable
    {
        /// <summary>
        /// Created lazily by Instance on first access.
        /// </summary>
        private static DiscordRpcService? _instance;
        /// <summary>
        /// Guards the presence state fields and _backend; calls into the backend happen after it is
        /// released.
        /// </summary>
        private readonly object _stateLock = new();

        /// <summary>
        /// Contains non-digit characters, so it fails IsValidSnowflake and Initialize stops with
        /// the invalid id status when no other id is supplied.
        /// </summary>
        public const string DefaultClientId = "YOUR_DISCORD_APPLICATION_ID";

        /// <summary>
        /// Initialize replaces an id equal to this value with DefaultClientId.
        /// </summary>
        private const string LegacyPlaceholderClientId = "134912345678901234";
        private string _clientId = DefaultClientId;
        private bool _isEnabled = true;

        private IDiscordSocialBackend? _backend;
        /// <summary>
        /// Fixed at construction; the menu presence counts elapsed time from here.
        /// </summary>
        private readonly DateTime _launcherStartTime = DateTime.UtcNow;
        /// <summary>
        /// Set when entering Playing and cleared in the menu; used as the play timer when no
        /// activity start exists.
        /// </summary>
        private DateTime? _gameStartTime;

        private string _currentUsername = string.Empty;
        private GameActivitySnapshot? _currentActivity;
        /// <summary>
        /// Start of the current in-game activity; reset only when the activity mode changes or no
        /// start is set yet.
        /// </summary>
        private DateTime? _activityStartTime;
        private string _serverDisplay = "play.mc-portal.example";
        private bool _serverOnline;
        private int _playersOnline;
        private int _playersMax = 500;
        /// <summary>
        /// False until the first SetServerStatus call; until then the menu shows only the server
        /// name without player counts.
        /// </summary>
        private bool _hasServerStatus;
        private string _launchStatus = string.Empty;
        private LauncherPresenceState _currentState = LauncherPresenceState.InMenu;
        private string _statusText = "Bekleniyor...";

        private const string LogoImageUrl = "https://network.mc-portal.example/minecraft/assets/img/logo.png";
        private const string WebsiteUrl = "https://network.mc-portal.example/minecraft";
        private const string PlayNowUrl = "https://network.mc-portal.example/minecraft/launcher.php";
        private const string ProfileUrl = "https://network.mc-portal.example/minecraft/profile.php";
        private const string DiscordInviteUrl = "https://discord.gg/example";

        public static DiscordRpcService Instance => _instance ??= new DiscordRpcService();

        public event Action<string>? LogMessage;
        public event Action<string, bool>? StatusChanged;

        /// <summary>
        /// True only when a backend exists and reports itself ready.
        /// </summary>
        public bool IsConnected => _backend?.IsReady == true;
        public bool IsEnabled => _isEnabled;
        public string StatusText => _statusText;

        /// <summary>
        /// Stores the text for StatusText, then raises both events; backend status callbacks also
        /// arrive here.
        /// </summary>
        private void EmitStatus(string text, bool isOk)
        {
            _statusText = text;
            LogMessage?.Invoke(text);
            StatusChanged?.Invoke(text, isOk);
        }

        public void Initialize(string? clientId = null, bool enabled = true)
        {
            _isEnabled = enabled;
            // A blank or null id falls back to DefaultClientId; otherwise surrounding whitespace
            // is removed before validation.
            var trimmed = string.IsNullOrWhiteSpace(clientId) ? DefaultClientId : clientId.Trim();
            _clientId = trimmed == LegacyPlaceholderClientId ? DefaultClientId : trimmed;
            // The previous backend is cleared and disposed before a new one is chosen, so repeated
            // calls do not leave two backends active.
            DisposeBackend();
            if (!_isEnabled)
            {
                EmitStatus("Devre dışı", false);
                return;
            }

            if (!IsValidSnowflake(_clientId))
            {
                EmitStatus("Geçersiz Discord Application ID", false);
                return;
            }

            // Scheme registration runs only once the id has passed validation, before either
            // backend starts.
            DiscordSocialProtocolRegistrar.RegisterSchemes(_clientId);

            var sdkLoaded = false;
            // The native path is kept only if the SDK can be probed and its Initialize returns
            // true; a failed SDK instance is disposed.
            if (DiscordSocialSdkNativeBridge.ProbeNativeSdk())
            {
                var sdk = new DiscordSocialSdkBackend();
                sdk.StatusChanged += (status, isOk) => EmitStatus(status, isOk);
                if (sdk.Initialize(_clientId))
                {
                    _backend = sdk;
                    sdkLoaded = true;
                }
                else
                    sdk.Dispose();
            }

            // IPC is the fallback and becomes the backend whatever its Initialize does; its
            // successful status texts get the backend name appended.
            if (!sdkLoaded)
            {
                var ipc = new DiscordIpcSocialBackend();
                ipc.StatusChanged += (status, isOk) =>
                {
                    var text = isOk ? $"{status} • {ipc.BackendName}" : status;
                    EmitStatus(text, isOk);
                };
                ipc.Initialize(_clientId);
                _backend = ipc;
            }

            // Pushes the presence for the current state right away.
            UpdatePresence();
        }

        /// <summary>
        /// Accepts 17 to 20 digit characters. Example: "12345678901234567" (17 digits) passes; a
        /// 16-digit id or one containing a letter fails.
        /// </summary>
        private static bool IsValidSnowflake(string? id)
        {
            if (string.IsNullOrWhiteSpace(id) || id.Length < 17 || id.Length > 20)
                return false;
            foreach (var ch in id)
            {
                if (!char.IsDigit(ch))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Turning off tears down the backend; turning on reruns Initialize with the stored id,
        /// rebuilding the backend from scratch.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            _isEnabled = enabled;
            if (!_isEnabled)
            {
                DisposeBackend();
                EmitStatus("Devre dışı", false);
            }
            else
                Initialize(_clientId, enabled: true);
        }

        /// <summary>
        /// A null username is stored as empty. The presence refreshes in every state except
        /// Launching, whose text does not show the username.
        /// </summary>
        public void SetUser(string username)
        {
            var changed = false;
            lock (_stateLock)
            {
                _currentUsername = username ?? string.Empty;
                changed = _currentState != LauncherPresenceState.Launching;
            }

            if (changed)
                UpdatePresence();
        }

        public void SetServerStatus(string serverIp, int online, int max, bool isOnline = true)
        {
            // An empty ip, or the one address listed here, is shown as the default server name.
            var display = string.IsNullOrWhiteSpace(serverIp) || serverIp == "203.0.113.130"
                ? "play.mc-portal.example"
                : serverIp;

            bool shouldRefresh;
            lock (_stateLock)
            {
                // Compares incoming values with the stored ones so identical repeated polls skip
                // the refresh.
                var alreadyCaptured = _hasServerStatus
                                      && _serverDisplay == display
                                      && _serverOnline == isOnline
                                      && _playersOnline == online
                                      && _playersMax == max;

                _serverDisplay = display;
                _serverOnline = isOnline;
                // Counts are clamped: online never below 0 and max never below 1, so (-3, 0) is
                // stored as 0/1.
                _playersOnline = Math.Max(0, online);
                _playersMax = Math.Max(1, max);
                _hasServerStatus = true;

                // Only the menu and playing presences show server info, so Launching never
                // refreshes here.
                shouldRefresh = !alreadyCaptured
                                && (_currentState == LauncherPresenceState.InMenu
                                    || _currentState == LauncherPresenceState.Playing);
            }

            if (shouldRefresh)
                UpdatePresence();
        }

        /// <summary>
        /// Clears game timing and activity so a later game starts fresh.
        /// </summary>
        public void SetStateInMenu()
        {
            lock (_stateLock)
            {
                _currentState = LauncherPresenceState.InMenu;
                _gameStartTime = null;
                _currentActivity = null;
                _activityStartTime = null;
            }

            UpdatePresence();
        }

        /// <summary>
        /// Keeps _gameStartTime; the launching presence takes the current time as its start on each
        /// update.
        /// </summary>
        public void SetStateLaunching(string statusText)
        {
            lock (_stateLock)
            {
                _currentState = LauncherPresenceState.Launching;
                _launchStatus = statusText;
                _currentActivity = null;
                _activityStartTime = null;
            }

            UpdatePresence();
        }

        /// <summary>
        /// Starts the game timer now and discards any activity left from an earlier session.
        /// </summary>
        public void SetStatePlaying()
        {
            lock (_stateLock)
            {
                _currentState = LauncherPresenceState.Playing;
                _gameStartTime = DateTime.UtcNow;
                _currentActivity = null;
                _activityStartTime = null;
            }

            UpdatePresence();
        }

        public void SetGameActivity(GameActivitySnapshot? snapshot)
        {
            // A null snapshot is ignored and the current activity stays.
            if (snapshot == null)
                return;

            bool shouldRefresh;
            lock (_stateLock)
            {
                // A snapshot that displays the same as the current one is dropped without touching
                // the timer.
                if (_currentActivity != null && _currentActivity.IsSameDisplayAs(snapshot))
                    return;

                // The activity timer restarts when the mode differs, ignoring case, or when no
                // timer is running; a new detail in the same mode keeps the old start.
                var changedKind = _currentActivity == null
                                  || !string.Equals(_currentActivity.Mode, snapshot.Mode, StringComparison.OrdinalIgnoreCase);
                _currentActivity = snapshot;
                if (changedKind || _activityStartTime == null)
                    _activityStartTime = DateTime.UtcNow;

                // Activity is stored in any state but shown only while Playing.
                shouldRefresh = _currentState == LauncherPresenceState.Playing;
            }

            if (shouldRefresh)
                UpdatePresence();
        }

        public void UpdatePresence()
        {
            IDiscordSocialBackend? backend;
            DiscordActivity? activity;

            lock (_stateLock)
            {
                // Does nothing while disabled or before a backend exists.
                if (!_isEnabled || _backend == null)
                    return;

                backend = _backend;

                var assets = new DiscordActivityAssets
                {
                    LargeImage = LogoImageUrl,
                    LargeText = "Example Network • 1.21.4",
                    LargeUrl = WebsiteUrl
                };

                if (!string.IsNullOrWhiteSpace(_currentUsername))
                {
                    // The username is escaped before going into the avatar path, so spaces or
                    // slashes cannot break the URL.
                    assets.SmallImage = $"https://mc-heads.net/avatar/{Uri.EscapeDataString(_currentUsername)}/64";
                    assets.SmallText = _currentUsername;
                    assets.SmallUrl = ProfileUrl;
                }

                activity = new DiscordActivity
                {
                    Type = DiscordActivityKind.Playing,
                    StatusDisplay = DiscordStatusDisplay.Name,
                    DetailsUrl = PlayNowUrl,
                    StateUrl = WebsiteUrl,
                    Assets = assets
                };

                activity.AddButton("Sende Sunucuya Katıl", PlayNowUrl);
                activity.AddButton("Discord'a Katıl", DiscordInviteUrl);

                switch (_currentState)
                {
                    case LauncherPresenceState.InMenu:
                        activity.Details = string.IsNullOrWhiteSpace(_currentUsername)
                            ? "Launcher Menüsünde"
                            : $"Oyuncu: {_currentUsername}";
                        // Without server status only the name is shown; otherwise the player count
                        // when online, or an offline marker.
                        activity.State = !_hasServerStatus
                            ? _serverDisplay
                            : _serverOnline
                                ? $"{_serverDisplay} • {_playersOnline}/{_playersMax} Oyuncu"
                                : $"{_serverDisplay} • Çevrimdışı";
                        activity.Timestamps = new DiscordActivityTimestamps { StartUtc = _launcherStartTime };
                        break;

                    case LauncherPresenceState.Launching:
                        activity.Details = "Oyun Başlatılıyor";
                        activity.State = string.IsNullOrWhiteSpace(_launchStatus)
                            ? "Oyun hazırlanıyor..."
                            : _launchStatus;
                        // Uses the current time on every update, so the shown timer restarts with
                        // each launch status change.
                        activity.Timestamps = new DiscordActivityTimestamps { StartUtc = DateTime.UtcNow };
                        break;

                    case LauncherPresenceState.Playing:
                        activity.Details = string.IsNullOrWhiteSpace(_currentActivity?.Activity)
                            ? "Lobi'de"
                            : _currentActivity.Activity;

                        // With a detail, State becomes the detail plus either the players line
                        // (status known and online) or the server name.
                        var trimmed = _currentActivity?.Detail?.Trim() ?? string.Empty;
                        var playersLine = $"{_playersOnline}/{_playersMax} Oyuncu";

                        if (!string.IsNullOrWhiteSpace(trimmed))
                        {
                            var suffix = _hasServerStatus && _serverOnline ? playersLine : _serverDisplay;
                            // Reserves room for the suffix and the three-character separator so
                            // State normally stays within 128 characters, leaving at least 16 for
                            // the detail. Example: suffix "37/500 Oyuncu" is 13 characters, so
                            // reservedWidth is 112; a 150-character detail is cut to its first 111
                            // characters, trailing spaces removed, plus an ellipsis.
                            var reservedWidth = Math.Max(16, 128 - suffix.Length - 3);
                            var detail = trimmed.Length <= reservedWidth
                                ? trimmed
                                : trimmed[..(reservedWidth - 1)].TrimEnd() + "…";
                            activity.State = $"{detail} • {suffix}";
                        }
                        else if (_hasServerStatus && _serverOnline)
                        {
                            activity.State = $"{_serverDisplay} • {playersLine}";
                        }
                        else
                        {
                            activity.State = string.IsNullOrWhiteSpace(_currentUsername)
                                ? _serverDisplay
                                : $"{_currentUsername} • {_serverDisplay}";
                        }

                        // Prefers the activity start, then the game start, then the current time.
                        activity.Timestamps = new DiscordActivityTimestamps
                        {
                            StartUtc = _activityStartTime ?? _gameStartTime ?? DateTime.UtcNow
                        };
                        break;
                }
            }

            // Called outside the lock so a slow backend does not block the state setters.
            backend.UpdateRichPresence(activity);
        }

        /// <summary>
        /// Detaches the backend under the lock, then clears presence and disposes outside it;
        /// exceptions from either step are swallowed so a failed clear still lets Dispose run.
        /// </summary>
        private void DisposeBackend()
        {
            IDiscordSocialBackend? backend;
            lock (_stateLock)
            {
                backend = _backend;
                _backend = null;
            }

            try
            {
                backend?.ClearRichPresence();
            }
            catch
            {
                // noop
            }

            try
            {
                backend?.Dispose();
            }
            catch
            {
                // noop
            }
        }

        /// <summary>
        /// Same teardown as disabling, without emitting a status.
        /// </summary>
        public void Dispose()
        {
            DisposeBackend();
        }
    }
}
