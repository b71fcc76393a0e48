/*
 * Code-behind for the launcher's main window. It connects the launch, local sign-in callback,
 * Discord presence, activity tracking, mod catalog and performance services to the WPF controls,
 * and keeps LauncherConfig in step with what the user edits. Each settings control writes its
 * change straight into _config and saves it through ConfigService; _isInitializingUi suppresses
 * those writes while the code itself fills the controls. Accounts flow from the local auth server
 * callback through UpsertSavedAccount and ActivateAccount into _currentUser, the saved-account
 * list and the visible panels. Play hands _currentUser and _config to the launch service, and its
 * GameStarted and GameExited events fill and drain _runningGames, which drives the Play button,
 * tray tooltip, presence state and hiding or restoring the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using QuanoRia.Models;
using QuanoRia.Services;

namespace QuanoRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor and then mutated in place by every settings, account and
        /// performance handler; each handler saves the whole object after changing it, so there is
        /// a single shared copy rather than per-tab copies.
        /// </summary>
        private LauncherConfig _config;
        private UserProfile _currentUser;
        private readonly MinecraftLaunchService _launchService;
        private readonly LocalAuthServer _localAuthServer;
        private readonly DiscordRpcService _rpcService;
        private readonly MinecraftActivityTrackerService _activityTracker;
        private readonly ModManagerService _modManager;
        private readonly PerformanceOptimizerService _perfService;
        /// <summary>
        /// Starts as an empty profile so the preset buttons have an object to read before
        /// InitializePerformanceManagerUi replaces it with the detected hardware values during
        /// Loaded.
        /// </summary>
        private HardwareProfileInfo _hardwareInfo = new HardwareProfileInfo();
        /// <summary>
        /// True only while RefreshPerformanceManagerUi rebuilds the performance controls;
        /// CmbActiveShader_SelectionChanged checks it so clearing and refilling the shader combo
        /// does not count as a user choice and save a shader.
        /// </summary>
        private bool _isUpdatingPerfUi;
        /// <summary>
        /// Starts true so that change handlers raised while XAML and LoadSettingsToUi set initial
        /// control values return early instead of writing those values back to the config.
        /// MainWindow_Loaded, BtnResetDefaults_Click and BtnApplySmartPreset_Click raise it again
        /// around code-driven updates.
        /// </summary>
        private bool _isInitializingUi = true;
        private DispatcherTimer _serverStatusTimer;
        /// <summary>
        /// Re-entrancy flag for RefreshServerStatusAsync: a timer tick or post-launch refresh that
        /// arrives while a query is still running returns at once instead of starting a second
        /// query.
        /// </summary>
        private bool _isRefreshingServerStatus;
        /// <summary>
        /// Holds the last check result that reported an available update; BtnStartUpdate_Click
        /// reads it for the download and BtnLaterUpdate_Click reads IsMandatory to decide whether
        /// the modal may close.
        /// </summary>
        private UpdateCheckResult _pendingUpdate;
        /// <summary>
        /// Cancels an in-flight update download. A new source replaces the old one at each start,
        /// and MainWindow_Closing cancels it so closing the window stops the download.
        /// </summary>
        private CancellationTokenSource _updateCts;
        /// <summary>
        /// Set while an update download runs; it blocks a second download and also makes
        /// CheckForLauncherUpdatesAsync return at once, so a background check cannot reopen the
        /// modal mid-download.
        /// </summary>
        private bool _isUpdatingLauncher;
        /// <summary>
        /// The username that was active when an add-another-account flow began. OnLocalAuthReceived
        /// compares it with the callback's username to detect that the browser signed in the same
        /// account again.
        /// </summary>
        private string _previousUsernameBeforeAdd = string.Empty;

        /// <summary>
        /// Together with _lastAuthCallbackUsername, remembers the last accepted auth callback so a
        /// repeat for the same username within three seconds can be ignored in OnLocalAuthReceived.
        /// </summary>
        private DateTime _lastAuthCallbackUtc = DateTime.MinValue;
        private string _lastAuthCallbackUsername = string.Empty;

        /// <summary>
        /// These collections are bound as ItemsSource in the constructor and are only ever cleared
        /// and refilled, never replaced, so the bindings stay valid for the window's lifetime.
        /// </summary>
        public ObservableCollection<ModItem> ModCatalogItems { get; } = new ObservableCollection<ModItem>();
        public ObservableCollection<InstalledModItem> InstalledItems { get; } = new ObservableCollection<InstalledModItem>();
        public ObservableCollection<SavedAccount> SavedAccounts { get; } = new ObservableCollection<SavedAccount>();
        public ObservableCollection<CuratedBoostMod> BoostModItems { get; } = new ObservableCollection<CuratedBoostMod>();
        public ObservableCollection<CuratedShaderPack> CuratedShaderItems { get; } = new ObservableCollection<CuratedShaderPack>();

        // Çoklu Eşzamanlı Oyun Desteği
        private readonly Dictionary<int, string> _runningGames = new Dictionary<int, string>();
        /// <summary>
        /// True from the moment Play starts a launch until the launch service reports GameStarted
        /// or LaunchAsync returns false. While set, Play shows a busy state and account add,
        /// switch, delete and logout are refused.
        /// </summary>
        private bool _isLaunchingGame;
        /// <summary>
        /// Set by OpenPelsatroBrowserAuth when the browser flow was opened to add an account rather
        /// than to sign in; cleared when a callback arrives or the flow is cancelled.
        /// </summary>
        private bool _isAddingAnotherAccount;

        // Sistem Tepsisi (Tray) İkonu
        private System.Windows.Forms.NotifyIcon _trayIcon;
        /// <summary>
        /// Ensures the tray balloon hint is shown only the first time the window hides after a game
        /// starts in this process; it is not stored in the config, so a restart shows it again.
        /// </summary>
        private bool _trayHintShown;

        /// <summary>
        /// Services are created and their events subscribed before InitializeComponent, so handlers
        /// that touch controls must tolerate controls that do not exist yet; the StatusChanged
        /// handler below null-checks its text block for that reason. Collection bindings happen
        /// only after InitializeComponent, and the heavier startup work is deferred to the Loaded
        /// handler.
        /// </summary>
        public MainWindow()
        {
            // The config is loaded first because later steps in the constructor and in Loaded read
            // it without checking for null.
            _config = ConfigService.LoadConfig();
            _currentUser = new UserProfile();

            _launchService = new MinecraftLaunchService();
            _localAuthServer = new LocalAuthServer();
            _rpcService = DiscordRpcService.Instance;
            _activityTracker = new MinecraftActivityTrackerService();
            // Each activity snapshot from the tracker is forwarded straight to Discord presence;
            // the tracker is started and stopped by the game start and exit handlers further down.
            _activityTracker.ActivityChanged += snapshot => _rpcService.SetGameActivity(snapshot);

            _modManager = new ModManagerService();
            _perfService = new PerformanceOptimizerService();
 
            // Curated Boost Mod ve Shader listelerini modern yöneticiye yükle
            foreach (var mod in PerformanceOptimizerService.CreateDefaultBoostMods())
            {
                BoostModItems.Add(mod);
            }
            foreach (var shader in PerformanceOptimizerService.CreateDefaultShaders())
            {
                CuratedShaderItems.Add(shader);
            }

            // The launch service reports progress, log lines, game start and exit and token
            // upgrades through these events. Every handler wraps its work in Dispatcher.Invoke, so
            // they work whichever thread the service raises them from.
            _launchService.ProgressChanged += OnLaunchProgressChanged;
            _launchService.LogMessage += OnLaunchLogMessage;
            _launchService.GameStarted += OnMinecraftGameStarted;
            _launchService.GameExited += OnMinecraftGameExited;
            _launchService.TokenUpgraded += OnAuthTokenUpgraded;

            // A browser sign-in that reaches the local auth server ends up in OnLocalAuthReceived;
            // the show-window request restores the launcher on the UI thread.
            _localAuthServer.AuthReceived += OnLocalAuthReceived;
            _localAuthServer.ShowWindowRequested += () => Dispatcher.Invoke(RestoreLauncherWindow);
            // Log output from the auth server and the presence service is subscribed with empty
            // handlers, so those messages are discarded.
            _localAuthServer.LogMessage += msg => {}; 
            _rpcService.LogMessage += msg => {};
            // Presence status text is shown in the settings tab; isOk picks one of two brushes for
            // the text color.
            _rpcService.StatusChanged += (status, isOk) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (TxtDiscordRpcStatus != null)
                    {
                        TxtDiscordRpcStatus.Text = status;
                        TxtDiscordRpcStatus.Foreground = isOk
                            ? new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e))
                            : new SolidColorBrush(Color.FromRgb(0x8e, 0x92, 0xa0));
                    }
                });
            };

            // Creates the named XAML controls; everything below that touches a control must run
            // after this call.
            InitializeComponent();

            // The tray icon is created here rather than in Loaded so that the tray menu exists as
            // soon as the window does.
            InitializeSystemTrayIcon();

            // Bind collections safely after UI instantiation
            if (ItemsCatalogList != null)
                ItemsCatalogList.ItemsSource = ModCatalogItems;
            // ItemsSource is set in code after InitializeComponent so the lists always point at
            // these long-lived collections; each assignment is skipped when its control is absent.
            if (ItemsInstalledList != null)
                ItemsInstalledList.ItemsSource = InstalledItems;
            if (ItemsSavedAccounts != null)
                ItemsSavedAccounts.ItemsSource = SavedAccounts;
            if (ItemsBoostMods != null)
                ItemsBoostMods.ItemsSource = BoostModItems;
            if (ItemsCuratedShaders != null)
                ItemsCuratedShaders.ItemsSource = CuratedShaderItems;

            // Loaded does the startup work that needs live controls; Closing releases services
            // when the window closes by the normal path.
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        // ==========================================
        // Sistem Tepsisi (Tray) Simgesi ve Zamanlayıcı
        // ==========================================
        private void InitializeSystemTrayIcon()
        {
            // The whole tray setup is guarded so that a failure leaves the launcher running
            // without a tray icon instead of failing window construction; _trayIcon then stays
            // null and later code checks for that.
            try
            {
                // Launcher'ın logosunu icon.ico dosyasından otomatik yükle
                System.Drawing.Icon trayIconObj = System.Drawing.SystemIcons.Application;
                try
                {
                    // The icon is read from the application's packaged resources; if that fails or
                    // returns null, the generic application icon chosen above is kept.
                    var resourceStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/icon.ico"));
                    if (resourceStream != null)
                    {
                        using (resourceStream.Stream)
                        {
                            trayIconObj = new System.Drawing.Icon(resourceStream.Stream);
                        }
                    }
                }
                catch { }

                // Menu items run their actions through Dispatcher.Invoke because WinForms raises
                // the clicks on its own message loop, not through the WPF dispatcher.
                var menu = new System.Windows.Forms.ContextMenuStrip();
                menu.Items.Add("Launcher'ı Göster", null, (_, _) => Dispatcher.Invoke(RestoreLauncherWindow));
                menu.Items.Add("Hesaplarım (Yeni Oyun Aç)", null, (_, _) => Dispatcher.Invoke(() => 
                {
                    RestoreLauncherWindow();
                    BtnOpenAccounts_Click(this, new RoutedEventArgs());
                }));
                menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                // The Exit item releases the tray icon, activity tracker, auth server and presence
                // service before shutting the application down; BtnClose_Click, the "Close"
                // on-play mode and a successful update repeat the same sequence.
                menu.Items.Add("Çıkış", null, (_, _) => Dispatcher.Invoke(() => 
                {
                    DisposeTrayIcon();
                    _activityTracker.Dispose();
                    _localAuthServer.Dispose();
                    _rpcService.Dispose();
                    System.Windows.Application.Current.Shutdown();
                }));

                // The tray icon stays visible for the window's whole life, including while the
                // window is hidden during play, so it is the way back to the launcher.
                _trayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = trayIconObj,
                    Text = "PelsatroMC Launcher",
                    ContextMenuStrip = menu,
                    Visible = true
                };

                // Only a left click restores the window; a right click is left to the context
                // menu.
                _trayIcon.Click += (sender, args) => 
                {
                    if (args is System.Windows.Forms.MouseEventArgs mEvent && mEvent.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        Dispatcher.Invoke(RestoreLauncherWindow);
                    }
                };
                _trayIcon.DoubleClick += (sender, args) => 
                {
                    Dispatcher.Invoke(RestoreLauncherWindow);
                };
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Tray icon initialization failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Hiding the icon before disposing it removes it from the notification area at once.
        /// Setting the field to null makes a second call a no-op, which matters because several
        /// exit paths call this in turn.
        /// </summary>
        private void DisposeTrayIcon()
        {
            try
            {
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the window if hidden and un-minimizes it, then brings it to the front. Every step
        /// is wrapped so that a failure during shutdown or from another thread's call cannot throw
        /// out of tray or auth callbacks.
        /// </summary>
        private void RestoreLauncherWindow()
        {
            try
            {
                // Show is needed after the "Hide" on-play mode, which removes the window from the
                // screen entirely rather than minimizing it.
                if (!this.IsVisible)
                    this.Show();
                
                if (this.WindowState == WindowState.Minimized)
                    this.WindowState = WindowState.Normal;

                // Öne almak için pencereyi geçici olarak TopMost yap
                this.Topmost = true;
                // Resetting Topmost right away keeps the window from staying above other
                // applications after it has been raised.
                this.Topmost = false;
                this.Activate();
                this.Focus();
            }
            catch { }
        }

        /// <summary>
        /// _isInitializingUi stays true until the settings are on screen, so the change handlers
        /// fired by LoadSettingsToUi do not save values back. The finally clears it even if a step
        /// throws.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Set again here because the handler can run after the field was cleared
                // elsewhere; it must be true before LoadSettingsToUi raises control change events.
                _isInitializingUi = true;

                // The version badge depends only on EnableFabricModLoader, which is already
                // loaded, so it can be drawn before the rest of the settings.
                UpdateTopVersionBadge();
                // The local auth server starts on the fixed port 58421, the same port
                // OpenPelsatroBrowserAuth uses when restarting it.
                _localAuthServer.Start(58421);

                // Order matters: settings first, then the installed list, then the performance
                // tab, which sets the RAM slider's maximum and reads the game directory from the
                // config.
                LoadSettingsToUi();
                RefreshInstalledList();
                InitializePerformanceManagerUi();
                UpdateDiscordUiStatus(_config.EnableDiscordRpc);

                // Discord RPC Başlat
                _rpcService.Initialize(_config.DiscordClientId, _config.EnableDiscordRpc);

                // Başlangıçta kaydedilmiş hesapları ve son aktif hesabı geri yükle
                RestoreSavedAccountsOnStartup();

                // The settings are on screen by now; a change made while the status query waits
                // must be saved.
                _isInitializingUi = false;

                // Sunucu çevrimiçi durumunu başlat
                await RefreshServerStatusAsync();
                // The first refresh is awaited before polling starts, so the status pill has data
                // before the first 15-second tick.
                StartServerStatusPolling();

                // Güncelleme sonrası başlatılırsa bilgi mesajı göster
                string curVer = LauncherUpdateService.GetCurrentVersionString();
                if (TxtLauncherVersionInfo != null)
                    TxtLauncherVersionInfo.Text = "PelsatroMC Launcher v" + curVer;

                // LaunchedAfterUpdate is a startup flag on App; when set, the status line
                // announces the version just installed.
                if (App.LaunchedAfterUpdate && TxtStatus != null)
                {
                    TxtStatus.Text = "✓ Launcher v" + curVer + " sürümüne başarıyla güncellendi!";
                }

                // Otomatik güncelleme kontrolü (Açılışta)
                _ = CheckForLauncherUpdatesAsync(userInitiated: false);

                // Deep-Link aktifse otomatik oyunu başlat
                if (!string.IsNullOrWhiteSpace(App.StartupDeepLink) 
                    && App.StartupDeepLink.Contains("play", StringComparison.OrdinalIgnoreCase) 
                    && _currentUser.IsLoggedIn)
                {
                    // A startup deep link containing "play" auto-starts the game only when a saved
                    // account was restored as logged in; otherwise the link is ignored.
                    BtnPlay_Click(this, new RoutedEventArgs());
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("MainWindow_Loaded error: " + ex.Message);
            }
            finally
            {
                // Cleared in finally as well, so an exception part way through startup cannot
                // leave every settings handler permanently ignoring user changes.
                _isInitializingUi = false;
            }
        }

        /// <summary>
        /// Cancels a running update download and stops polling before releasing the tray icon and
        /// services, so no timer tick or progress callback runs against disposed objects.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            _updateCts?.Cancel();
            _serverStatusTimer?.Stop();
            DisposeTrayIcon();
            _activityTracker.Dispose();
            _localAuthServer.Dispose();
            _rpcService.Dispose();
        }

        // ==========================================
        // Yan Navigasyon Yönetimi
        // ==========================================
        private void SetActiveTab(Button activeBtn, params Button[] inactiveBtns)
        {
            // The active tab gets a filled background, light text and semibold weight; every
            // inactive button is reset to a transparent background, muted text and medium weight,
            // so the last clicked tab is the only highlighted one.
            activeBtn.Background = new SolidColorBrush(Color.FromRgb(0x17, 0x19, 0x22));
            activeBtn.Foreground = new SolidColorBrush(Color.FromRgb(0xf4, 0xf5, 0xf8));
            activeBtn.FontWeight = System.Windows.FontWeights.SemiBold;

            foreach (var btn in inactiveBtns)
            {
                btn.Background = Brushes.Transparent;
                btn.Foreground = new SolidColorBrush(Color.FromRgb(0x8e, 0x92, 0xa0));
                btn.FontWeight = System.Windows.FontWeights.Medium;
            }
        }

        /// <summary>
        /// Each navigation handler shows one of the four view grids and collapses the other three,
        /// then highlights its own button.
        /// </summary>
        private void BtnNavHome_Click(object sender, RoutedEventArgs e)
        {
            HomeViewGrid.Visibility = Visibility.Visible;
            PerformanceViewGrid.Visibility = Visibility.Collapsed;
            ModsViewGrid.Visibility = Visibility.Collapsed;
            SettingsViewGrid.Visibility = Visibility.Collapsed;

            SetActiveTab(BtnNavHome, BtnNavPerformance, BtnNavMods, BtnNavSettings);
            RefreshPerformanceManagerUi();
        }

        private void BtnNavPerformance_Click(object sender, RoutedEventArgs e)
        {
            HomeViewGrid.Visibility = Visibility.Collapsed;
            PerformanceViewGrid.Visibility = Visibility.Visible;
            ModsViewGrid.Visibility = Visibility.Collapsed;
            SettingsViewGrid.Visibility = Visibility.Collapsed;

            SetActiveTab(BtnNavPerformance, BtnNavHome, BtnNavMods, BtnNavSettings);
            RefreshPerformanceManagerUi();
        }

        /// <summary>
        /// Opening the Mods tab refreshes the installed list from disk every time, but fetches the
        /// catalog only while it is empty, so the first visit triggers a search and later visits
        /// keep the previous results.
        /// </summary>
        private async void BtnNavMods_Click(object sender, RoutedEventArgs e)
        {
            HomeViewGrid.Visibility = Visibility.Collapsed;
            PerformanceViewGrid.Visibility = Visibility.Collapsed;
            ModsViewGrid.Visibility = Visibility.Visible;
            SettingsViewGrid.Visibility = Visibility.Collapsed;

            SetActiveTab(BtnNavMods, BtnNavHome, BtnNavPerformance, BtnNavSettings);
            RefreshInstalledList();

            // A search that returned no items leaves the catalog empty, so the next visit to this
            // tab searches again.
            if (ModCatalogItems.Count == 0)
            {
                await PerformModSearchAsync();
            }
        }

        private void BtnNavSettings_Click(object sender, RoutedEventArgs e)
        {
            HomeViewGrid.Visibility = Visibility.Collapsed;
            PerformanceViewGrid.Visibility = Visibility.Collapsed;
            ModsViewGrid.Visibility = Visibility.Collapsed;
            SettingsViewGrid.Visibility = Visibility.Visible;

            SetActiveTab(BtnNavSettings, BtnNavHome, BtnNavPerformance, BtnNavMods);
        }

        // ==========================================
        // Mod & İçerik Kataloğu Arama Mantığı
        // ==========================================
        private async Task PerformModSearchAsync()
        {
            // Returns quietly when any required control or service is missing, for example when a
            // filter SelectionChanged fires while XAML is still being built.
            if (TxtModSearch == null || CmbModSource == null || CmbModType == null || TxtModCatalogStatus == null || _modManager == null || _config == null) return;

            string searchTerm = TxtModSearch.Text.Trim();
            // Source and type filters come from the selected ComboBoxItem's Tag; with no selection
            // or no tag both fall back to "all".
            string source = (CmbModSource.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
            string type = (CmbModType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";

            TxtModCatalogStatus.Text = $"'{searchTerm}' için Modrinth ve CurseForge kütüphanelerinde aranıyor...";
            TxtModCatalogStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xff, 0x88));

            try
            {
                // The game version passed to the catalog search is fixed at "1.21.4", matching the
                // version named in the status text after launch. The CurseForge key and game
                // directory come from the config.
                var results = await _modManager.SearchContentAsync(
                    searchTerm, source, type,
                    gameVersion: "1.21.4",
                    curseForgeApiKey: _config.CurseForgeApiKey,
                    gameDir: _config.GameDirectory);

                // Results replace the catalog wholesale; on an exception the old items stay and
                // only the status text changes.
                ModCatalogItems.Clear();
                foreach (var item in results)
                {
                    ModCatalogItems.Add(item);
                }

                // The count message uses results.Count, which equals the number of items just
                // added to the catalog.
                if (results.Count > 0)
                {
                    TxtModCatalogStatus.Text = $"Toplam {results.Count} adet uyumlu mod/içerik listelendi.";
                    TxtModCatalogStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xff, 0x88));
                }
                else
                {
                    TxtModCatalogStatus.Text = "Aramanıza uygun sonuç bulunamadı. Lütfen farklı bir arama terimi deneyin.";
                    TxtModCatalogStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x88, 0x88));
                }
            }
            catch (Exception ex)
            {
                TxtModCatalogStatus.Text = $"Arama sırasında hata oluştu: {ex.Message}";
                TxtModCatalogStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x66, 0x66));
            }
        }

        private async void BtnModSearch_Click(object sender, RoutedEventArgs e)
        {
            await PerformModSearchAsync();
        }

        private async void TxtModSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await PerformModSearchAsync();
            }
        }

        /// <summary>
        /// Filter changes made while the UI is initializing are ignored, so loading the window does
        /// not run a search for every default filter selection.
        /// </summary>
        private async void CmbModFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializingUi) return;
            await PerformModSearchAsync();
        }

        private void BtnSubTabCatalog_Click(object sender, RoutedEventArgs e)
        {
            PanelModCatalog.Visibility = Visibility.Visible;
            PanelModInstalled.Visibility = Visibility.Collapsed;
            SetActiveTab(BtnSubTabCatalog, BtnSubTabInstalled);
        }

        private void BtnSubTabInstalled_Click(object sender, RoutedEventArgs e)
        {
            PanelModCatalog.Visibility = Visibility.Collapsed;
            PanelModInstalled.Visibility = Visibility.Visible;
            SetActiveTab(BtnSubTabInstalled, BtnSubTabCatalog);
            RefreshInstalledList();
        }

        /// <summary>
        /// The button's Tag carries the catalog item; items that cannot be installed are ignored
        /// without feedback.
        /// </summary>
        private async void BtnInstallMod_Click(object sender, RoutedEventArgs e)
        {
            // IsInstalling and StatusText are set before the await so the row shows progress at
            // once; the bar starts at 15 until the service reports real progress.
            if (sender is Button btn && btn.Tag is ModItem item && item.CanInstall)
            {
                item.IsInstalling = true;
                item.StatusText = "İndiriliyor...";
                item.InstallProgress = 15;

                // Progress<int> is created on the UI thread, so the service's progress reports are
                // posted back to it and can set the bound InstallProgress property directly.
                var progress = new Progress<int>(pct => item.InstallProgress = pct);
                bool success = await _modManager.InstallItemAsync(item, _config.GameDirectory, _config.CurseForgeApiKey, progress);

                if (success)
                {
                    item.IsInstalled = true;
                    item.StatusText = "✓ Yüklendi";
                    RefreshInstalledList();
                    TxtStatus.Text = $"{item.Title} başarıyla yüklendi! Oyun dizinine eklendi.";
                }
                else
                {
                    // On failure the row is reset so its button can be pressed again; on success
                    // IsInstalling is left as it was and IsInstalled is set instead.
                    item.IsInstalling = false;
                    item.StatusText = "Tekrar Dene";
                    MessageBox.Show($"'{item.Title}' indirilemedi. Lütfen internet bağlantınızı kontrol edin veya CurseForge API anahtarını doğrulayın.", 
                        "İndirme Hatası", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Rebuilds the installed list from what the mod manager finds in the game directory, then
        /// updates the count text and the sub-tab caption, e.g. three files give "Yüklü (3)".
        /// </summary>
        private void RefreshInstalledList()
        {
            if (_modManager == null || _config == null || InstalledItems == null) return;
            
            var installed = _modManager.GetInstalledItems(_config.GameDirectory);
            InstalledItems.Clear();
            foreach (var item in installed)
            {
                InstalledItems.Add(item);
            }

            if (TxtInstalledCount != null)
            {
                TxtInstalledCount.Text = $"Toplam {installed.Count} yüklü dosya.";
            }
            if (BtnSubTabInstalled != null)
            {
                BtnSubTabInstalled.Content = $"Yüklü ({installed.Count})";
            }
        }

        private void BtnRefreshInstalled_Click(object sender, RoutedEventArgs e)
        {
            RefreshInstalledList();
        }

        /// <summary>
        /// Toggling enables or disables the file through the mod manager; the list is rebuilt
        /// afterwards and the status line reads the item's StatusText after the toggle.
        /// </summary>
        private void BtnToggleInstalled_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is InstalledModItem item)
            {
                _modManager.ToggleItemEnabled(item);
                RefreshInstalledList();
                TxtStatus.Text = $"{item.DisplayName} durumu güncellendi: {item.StatusText}";
            }
        }

        /// <summary>
        /// Deletion asks for confirmation first. After a successful delete the catalog's installed
        /// flags are recomputed, so a catalog entry for the deleted file can be installed again.
        /// </summary>
        private void BtnDeleteInstalled_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is InstalledModItem item)
            {
                var result = MessageBox.Show($"'{item.DisplayName}' dosyasını silmek istediğinize emin misiniz?\nBu işlem geri alınamaz.",
                    "Dosyayı Sil", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.Yes)
                {
                    if (_modManager.DeleteInstalledItem(item))
                    {
                        RefreshInstalledList();
                        // Without this step a catalog row would keep showing as installed for a
                        // file that no longer exists.
                        _modManager.CheckInstalledStatus(ModCatalogItems, _config.GameDirectory);
                        TxtStatus.Text = $"{item.DisplayName} silindi.";
                    }
                }
            }
        }

        private void BtnOpenModsFolder_Click(object sender, RoutedEventArgs e)
        {
            string modsPath = Path.Combine(_config.GameDirectory, "mods");
            OpenDirectorySafe(modsPath);
        }

        private void BtnOpenShadersFolder_Click(object sender, RoutedEventArgs e)
        {
            string shaderPath = Path.Combine(_config.GameDirectory, "shaderpacks");
            OpenDirectorySafe(shaderPath);
        }

        /// <summary>
        /// Creates the folder when missing so the shell always has something to open, then opens it
        /// through the shell. Any failure, from creation or from the shell, is reported in a
        /// message box.
        /// </summary>
        private void OpenDirectorySafe(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Klasör açılamadı: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==========================================
        // Ayarlar Ekranı Yükleme ve Kaydetme
        // ==========================================
        private void LoadSettingsToUi()
        {
            // Copies every stored setting into its control. Callers must hold _isInitializingUi
            // true around this method, because each assignment raises the control's change
            // handler, which would otherwise save the value again.
            if (_config == null) return;

            if (SliderRamSettings != null)
                SliderRamSettings.Value = _config.AllocatedRamGb;
            if (TxtRamSettingsValue != null)
                TxtRamSettingsValue.Text = $"{_config.AllocatedRamGb} GB";

            if (TxtJavaPath != null)
                TxtJavaPath.Text = _config.CustomJavaPath ?? string.Empty;
            UpdateJavaStatusDisplay();

            if (TxtCustomJvm != null)
                TxtCustomJvm.Text = _config.CustomJvmArguments ?? string.Empty;

            if (TxtGameDir != null)
                TxtGameDir.Text = _config.GameDirectory;

            if (CmbLauncherAction != null)
            {
                // The stored action maps to combo positions: "Close" is 2, "KeepOpen" is 1, and
                // "Hide" or any unknown value is 0. This order must match the items in the XAML,
                // because saving reads the selected item's Tag instead.
                switch (_config.LauncherActionOnPlay)
                {
                    case "Close": CmbLauncherAction.SelectedIndex = 2; break;
                    case "KeepOpen": CmbLauncherAction.SelectedIndex = 1; break;
                    case "Hide":
                    default: CmbLauncherAction.SelectedIndex = 0; break;
                }
            }

            if (ChkAutoConnect != null)
                ChkAutoConnect.IsChecked = _config.AutoConnectServer;
            if (ChkCloseOnDisconnect != null)
                ChkCloseOnDisconnect.IsChecked = _config.CloseGameOnDisconnect;
            if (ChkFullScreen != null)
                ChkFullScreen.IsChecked = _config.IsFullScreen;

            // Resolution is mapped in its own method because it decides between fixed combo
            // entries and the custom width and height panel.
            SyncResolutionUi();

            // Discord RPC UI senkronizasyonu
            if (ChkDiscordRpcSettings != null)
                ChkDiscordRpcSettings.IsChecked = _config.EnableDiscordRpc;
            if (TxtDiscordClientId != null)
                TxtDiscordClientId.Text = _config.DiscordClientId ?? string.Empty;

            // Modlu Açılış Profili (Fabric) senkronizasyonu
            if (ChkEnableFabric != null)
                ChkEnableFabric.IsChecked = _config.EnableFabricModLoader;
            if (ChkAutoFabricApi != null)
                ChkAutoFabricApi.IsChecked = _config.AutoInstallFabricApi;
            if (ChkAutoPelsatroHud != null)
                ChkAutoPelsatroHud.IsChecked = _config.AutoInstallPelsatroHud;
            if (ChkAutoPelsatroChat != null)
                ChkAutoPelsatroChat.IsChecked = _config.AutoInstallPelsatroChat;

            // CurseForge API Anahtarı senkronizasyonu
            if (TxtCurseForgeApiKey != null)
                TxtCurseForgeApiKey.Text = _config.CurseForgeApiKey ?? string.Empty;
        }

        // ==========================================
        // Minecraft Profili Yönetim Buton Handlerları
        // ==========================================
        private void ChkEnableFabric_Click(object sender, RoutedEventArgs e)
        {
            // Like every settings handler, it returns while the UI is initializing. A null
            // IsChecked falls back to true; the top badge is redrawn because it shows Fabric or
            // Vanilla from this flag.
            if (_isInitializingUi) return;
            _config.EnableFabricModLoader = ChkEnableFabric?.IsChecked ?? true;
            ConfigService.SaveConfig(_config);
            UpdateTopVersionBadge();
        }

        private void ChkAutoFabricApi_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi) return;
            _config.AutoInstallFabricApi = ChkAutoFabricApi?.IsChecked ?? true;
            ConfigService.SaveConfig(_config);
        }

        private void ChkAutoPelsatroHud_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi) return;
            _config.AutoInstallPelsatroHud = ChkAutoPelsatroHud?.IsChecked ?? true;
            ConfigService.SaveConfig(_config);
        }

        private void ChkAutoPelsatroChat_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi) return;
            _config.AutoInstallPelsatroChat = ChkAutoPelsatroChat?.IsChecked ?? true;
            ConfigService.SaveConfig(_config);
        }

        /// <summary>
        /// The badge shows " • Fabric" when the Fabric loader is enabled and " • Vanilla"
        /// otherwise.
        /// </summary>
        private void UpdateTopVersionBadge()
        {
            if (TxtTopVersion != null)
            {
                TxtTopVersion.Text = _config.EnableFabricModLoader ? " • Fabric" : " • Vanilla";
            }
        }

        /// <summary>
        /// Matches the stored size against the combo's fixed entries: 0×0 selects index 0, 1280×720
        /// index 1, 1920×1080 index 2, 2560×1440 index 3. Any other pair selects index 4 and shows
        /// the custom panel.
        /// </summary>
        private void SyncResolutionUi()
        {
            if (CmbResolution == null) return;

            int w = _config.ResolutionWidth;
            int h = _config.ResolutionHeight;

            // A width and height of 0 mean no size is set, the same pair
            // CmbResolution_SelectionChanged stores when an item's tag is missing.
            if (w == 0 && h == 0)
            {
                CmbResolution.SelectedIndex = 0; // Oyun Varsayılanı
                if (PanelCustomResolution != null) PanelCustomResolution.Visibility = Visibility.Collapsed;
            }
            else if (w == 1280 && h == 720)
            {
                CmbResolution.SelectedIndex = 1;
                if (PanelCustomResolution != null) PanelCustomResolution.Visibility = Visibility.Collapsed;
            }
            else if (w == 1920 && h == 1080)
            {
                CmbResolution.SelectedIndex = 2;
                if (PanelCustomResolution != null) PanelCustomResolution.Visibility = Visibility.Collapsed;
            }
            else if (w == 2560 && h == 1440)
            {
                CmbResolution.SelectedIndex = 3;
                if (PanelCustomResolution != null) PanelCustomResolution.Visibility = Visibility.Collapsed;
            }
            else
            {
                CmbResolution.SelectedIndex = 4; // Özel
                if (PanelCustomResolution != null) PanelCustomResolution.Visibility = Visibility.Visible;
                // In the custom case a stored 0 or negative side is shown as 1920 or 1080 so the
                // boxes are never empty; e.g. width 1600, height 0 shows 1600 and 1080.
                if (TxtResWidth != null) TxtResWidth.Text = w > 0 ? w.ToString() : "1920";
                if (TxtResHeight != null) TxtResHeight.Text = h > 0 ? h.ToString() : "1080";
            }
        }

        /// <summary>
        /// Runs the same Java resolution the launch service uses, passing the typed path or null
        /// when the box is blank. The status shows found only when a path comes back and the file
        /// exists on disk.
        /// </summary>
        private void UpdateJavaStatusDisplay()
        {
            if (TxtJavaPath == null || TxtJavaStatusDetail == null) return;

            var resolved = MinecraftLaunchService.ResolveJava21Path(string.IsNullOrWhiteSpace(TxtJavaPath.Text) ? null : TxtJavaPath.Text.Trim());
            if (!string.IsNullOrEmpty(resolved) && File.Exists(resolved))
            {
                TxtJavaStatusDetail.Text = "✓ Bulundu: " + resolved;
                TxtJavaStatusDetail.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xff, 0x88));
            }
            else
            {
                TxtJavaStatusDetail.Text = "⚠ Java 21 bulunamadı! Lütfen geçerli bir javaw.exe seçin.";
                TxtJavaStatusDetail.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x66, 0x88));
            }
        }

        private void SliderRamSettings_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializingUi || _config == null || SliderRamSettings == null || TxtRamSettingsValue == null) return;
            
            // The cast truncates the slider value, e.g. 6.7 becomes 6 GB; the home badge is
            // redrawn because it shows the RAM amount.
            int val = (int)SliderRamSettings.Value;
            _config.AllocatedRamGb = val;
            TxtRamSettingsValue.Text = $"{val} GB";
            ConfigService.SaveConfig(_config);
            UpdateHomePerformanceBadge();
        }

        /// <summary>
        /// Saves on every keystroke with the path trimmed, then re-runs Java detection so the
        /// status line follows what is typed.
        /// </summary>
        private void TxtJavaPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializingUi || _config == null || TxtJavaPath == null) return;
            _config.CustomJavaPath = TxtJavaPath.Text.Trim();
            ConfigService.SaveConfig(_config);
            UpdateJavaStatusDisplay();
        }

        private void BtnBrowseJava_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Java 21 Çalıştırılabilir Dosyasını Seçin (javaw.exe)",
                Filter = "Java Çalıştırıcı (javaw.exe;java.exe)|javaw.exe;java.exe|Tüm Dosyalar (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            };

            // Setting the text box raises TxtJavaPath_TextChanged, which saves the chosen path and
            // refreshes the Java status.
            if (dialog.ShowDialog() == true && TxtJavaPath != null)
            {
                TxtJavaPath.Text = dialog.FileName;
            }
        }

        private void BtnAutoDetectJava_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box raises TextChanged, which saves an empty custom path and so returns
            // the config to automatic detection before the detection below runs.
            if (TxtJavaPath != null)
                TxtJavaPath.Text = string.Empty;

            var detected = MinecraftLaunchService.ResolveJava21Path(null);
            if (!string.IsNullOrEmpty(detected) && File.Exists(detected))
            {
                MessageBox.Show($"Sistemde Java 21 otomatik olarak tespit edildi:\n{detected}", 
                    "Java 21 Doğrulandı", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Sistemde veya bilinen dizinlerde Java 21 bulunamadı.\nLütfen 'Gözat...' butonunu kullanarak javaw.exe yolunu manuel seçin.", 
                    "Java Bulunamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void TxtCustomJvm_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializingUi || _config == null || TxtCustomJvm == null) return;
            _config.CustomJvmArguments = TxtCustomJvm.Text;
            ConfigService.SaveConfig(_config);
        }

        private void BtnOpenGameFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_config != null)
                OpenDirectorySafe(_config.GameDirectory);
        }

        /// <summary>
        /// The stored action is the selected item's Tag; an item without a tag is saved as "Hide".
        /// </summary>
        private void CmbLauncherAction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializingUi || _config == null || CmbLauncherAction == null) return;
            if (CmbLauncherAction.SelectedItem is ComboBoxItem item)
            {
                // The Tag values are the strings compared elsewhere: "Hide" hides the window when
                // the game starts, "Close" shuts the launcher down.
                string action = item.Tag?.ToString() ?? "Hide";
                _config.LauncherActionOnPlay = action;
                ConfigService.SaveConfig(_config);
            }
        }

        private void ChkAutoConnect_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi || _config == null || ChkAutoConnect == null) return;
            // A null IsChecked falls back to true here and in the disconnect checkbox, while full
            // screen falls back to false.
            _config.AutoConnectServer = ChkAutoConnect.IsChecked ?? true;
            ConfigService.SaveConfig(_config);
        }

        private void ChkCloseOnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi || _config == null || ChkCloseOnDisconnect == null) return;
            _config.CloseGameOnDisconnect = ChkCloseOnDisconnect.IsChecked ?? true;
            ConfigService.SaveConfig(_config);
        }

        private void ChkFullScreen_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi || _config == null || ChkFullScreen == null) return;
            _config.IsFullScreen = ChkFullScreen.IsChecked ?? false;
            ConfigService.SaveConfig(_config);
        }

        /// <summary>
        /// Each fixed item's Tag has the form "WIDTHxHEIGHT"; the "custom" tag instead shows the
        /// panel and reads the two text boxes. Only values that parse are stored, and the config is
        /// saved in every branch.
        /// </summary>
        private void CmbResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializingUi || _config == null || CmbResolution == null) return;
            if (CmbResolution.SelectedItem is ComboBoxItem item)
            {
                // An item without a tag is treated as "0x0", which stores 0 for both sides.
                string tag = item.Tag?.ToString() ?? "0x0";
                if (tag == "custom")
                {
                    if (PanelCustomResolution != null)
                        PanelCustomResolution.Visibility = Visibility.Visible;
                    
                    if (TxtResWidth != null && int.TryParse(TxtResWidth.Text, out int customWidth))
                        _config.ResolutionWidth = customWidth;
                    if (TxtResHeight != null && int.TryParse(TxtResHeight.Text, out int customHeight))
                        _config.ResolutionHeight = customHeight;
                }
                else
                {
                    if (PanelCustomResolution != null)
                        PanelCustomResolution.Visibility = Visibility.Collapsed;

                    // For example "2560x1440" splits into "2560" and "1440"; a tag without exactly
                    // one 'x' or with non-numeric parts changes nothing, but the config is still
                    // saved.
                    var parts = tag.Split('x');
                    if (parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h))
                    {
                        _config.ResolutionWidth = w;
                        _config.ResolutionHeight = h;
                    }
                }
                ConfigService.SaveConfig(_config);
            }
        }

        /// <summary>
        /// Stores the custom size only when both boxes hold integers, so a half-typed or empty box
        /// leaves the previous pair in the config.
        /// </summary>
        private void CustomRes_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializingUi || _config == null || TxtResWidth == null || TxtResHeight == null) return;
            if (int.TryParse(TxtResWidth.Text, out int w) && int.TryParse(TxtResHeight.Text, out int h))
            {
                _config.ResolutionWidth = w;
                _config.ResolutionHeight = h;
                ConfigService.SaveConfig(_config);
            }
        }

        /// <summary>
        /// Presence is switched on the service at once, so the user need not restart; the config is
        /// saved before the service is told.
        /// </summary>
        private void ChkDiscordRpcSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi || _config == null || ChkDiscordRpcSettings == null) return;
            bool enabled = ChkDiscordRpcSettings.IsChecked ?? true;
            _config.EnableDiscordRpc = enabled;
            ConfigService.SaveConfig(_config);

            // SetEnabled changes the running service; the client id is not re-read here, which
            // TxtDiscordClientId_TextChanged does instead.
            _rpcService.SetEnabled(enabled);
            UpdateDiscordUiStatus(enabled);
            if (TxtStatus != null)
                TxtStatus.Text = enabled ? "Discord Rich Presence aktif edildi." : "Discord Rich Presence devre dışı bırakıldı.";
        }

        /// <summary>
        /// The id is trimmed and saved on each keystroke.
        /// </summary>
        private void TxtDiscordClientId_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializingUi || _config == null || TxtDiscordClientId == null) return;
            string clientId = TxtDiscordClientId.Text.Trim();
            _config.DiscordClientId = clientId;
            ConfigService.SaveConfig(_config);

            // While presence is enabled, every edit re-initializes the service with the new id, so
            // a partially typed id is tried too.
            if (_config.EnableDiscordRpc)
            {
                _rpcService.Initialize(clientId, true);
            }
        }

        private void TxtCurseForgeApiKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializingUi || _config == null || TxtCurseForgeApiKey == null) return;
            _config.CurseForgeApiKey = TxtCurseForgeApiKey.Text.Trim();
            ConfigService.SaveConfig(_config);
        }

        /// <summary>
        /// Overwrites each listed setting with its default, saves, then reloads the controls with
        /// _isInitializingUi held true so their change handlers do not save again. Settings not
        /// listed here, such as the game directory and saved accounts, are kept.
        /// </summary>
        private void BtnResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Tüm Launcher ve Oyun ayarları varsayılan değerlere sıfırlansın mı?", 
                "Ayarları Sıfırla", MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                _config.AllocatedRamGb = 4;
                _config.CustomJavaPath = string.Empty;
                _config.CustomJvmArguments = string.Empty;
                _config.LauncherActionOnPlay = "Hide";
                _config.AutoConnectServer = true;
                _config.CloseGameOnDisconnect = true;
                _config.EnableFabricModLoader = true;
                _config.AutoInstallFabricApi = true;
                _config.AutoInstallPelsatroHud = true;
                _config.AutoInstallPelsatroChat = true;
                _config.IsFullScreen = false;
                _config.ResolutionWidth = 0;
                _config.ResolutionHeight = 0;
                _config.EnableDiscordRpc = true;
                _config.DiscordClientId = "YOUR_DISCORD_CLIENT_ID";
                _config.CurseForgeApiKey = "YOUR_CURSEFORGE_API_KEY";
                ConfigService.SaveConfig(_config);
                
                // Without raising the flag, each control update in LoadSettingsToUi would trigger
                // its handler and save the config again, and the client id handler would also
                // re-initialize presence.
                _isInitializingUi = true;
                LoadSettingsToUi();
                _isInitializingUi = false;

                MessageBox.Show("Ayarlar başarıyla varsayılanlara sıfırlandı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // ==========================================
        // Launcher Otomatik Güncelleme Sistemi
        // ==========================================
        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            // A user check shows a message box for every outcome; the startup check in
            // MainWindow_Loaded passes false and stays silent unless an update is found.
            await CheckForLauncherUpdatesAsync(userInitiated: true);
        }

        /// <summary>
        /// Asks the update service for the latest version and shows the result in the settings
        /// badge. Whether the check is user-started or automatic, an available update sets
        /// _pendingUpdate and opens the update modal.
        /// </summary>
        private async Task CheckForLauncherUpdatesAsync(bool userInitiated)
        {
            // No check runs while an update download is in progress, so a finished check cannot
            // reset the modal being used for the download.
            if (_isUpdatingLauncher) return;

            if (userInitiated)
            {
                if (BtnCheckUpdates != null) BtnCheckUpdates.IsEnabled = false;
                if (TxtUpdateCheckBadge != null)
                {
                    TxtUpdateCheckBadge.Text = "Kontrol ediliyor...";
                    TxtUpdateCheckBadge.Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8));
                }
            }

            try
            {
                var result = await LauncherUpdateService.CheckForUpdateAsync();
                // Controls are updated inside Dispatcher.Invoke, which also works when the
                // continuation already runs on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    if (!result.CheckSucceeded)
                    {
                        if (TxtUpdateCheckBadge != null)
                        {
                            TxtUpdateCheckBadge.Text = "Sunucuya ulaşılamadı";
                            TxtUpdateCheckBadge.Foreground = new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71));
                        }
                        if (userInitiated)
                        {
                            MessageBox.Show(result.ErrorMessage, "Güncelleme Kontrolü", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        return;
                    }

                    if (TxtUpdateSourceInfo != null)
                        TxtUpdateSourceInfo.Text = "Kaynak: " + result.SourceName;

                    // Only when an update is available is _pendingUpdate set; an "up to date"
                    // result leaves any earlier value in place.
                    if (result.UpdateAvailable)
                    {
                        _pendingUpdate = result;
                        if (TxtUpdateCheckBadge != null)
                        {
                            TxtUpdateCheckBadge.Text = "v" + result.LatestVersion + " mevcut!";
                            TxtUpdateCheckBadge.Foreground = new SolidColorBrush(Color.FromRgb(0xfa, 0xcc, 0x15)); // Gold/Yellow
                        }
                        ShowUpdateModal(result);
                    }
                    else
                    {
                        if (TxtUpdateCheckBadge != null)
                        {
                            TxtUpdateCheckBadge.Text = "Güncel";
                            TxtUpdateCheckBadge.Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e)); // Green
                        }
                        if (userInitiated)
                        {
                            MessageBox.Show($"PelsatroMC Launcher güncel (v{result.CurrentVersion}).", "Güncelleme Kontrolü", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Launcher update check failed: " + ex.Message);
            }
            finally
            {
                if (userInitiated && BtnCheckUpdates != null)
                {
                    BtnCheckUpdates.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Fills and shows the update modal from a check result. A mandatory update uses the
        /// mandatory texts and brushes, hides the Later button and disables Play; nothing in this
        /// class re-enables Play except RefreshPlayButtonUi.
        /// </summary>
        private void ShowUpdateModal(UpdateCheckResult update)
        {
            if (UpdateModalOverlay == null) return;

            if (TxtUpdateBadge != null)
            {
                TxtUpdateBadge.Text = update.IsMandatory ? "ZORUNLU GÜNCELLEME" : "YENİ SÜRÜM MEVCUT";
                TxtUpdateBadge.Foreground = update.IsMandatory
                    ? new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71))
                    : new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e));
            }

            if (UpdateBadgeBorder != null)
            {
                UpdateBadgeBorder.BorderBrush = update.IsMandatory
                    ? new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71))
                    : new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e));
                UpdateBadgeBorder.Background = update.IsMandatory
                    ? new SolidColorBrush(Color.FromRgb(0x2a, 0x14, 0x18))
                    : new SolidColorBrush(Color.FromRgb(0x14, 0x26, 0x1e));
            }

            if (TxtUpdateTitle != null)
            {
                TxtUpdateTitle.Text = update.IsMandatory ? "Launcher Güncellemesi Gerekli" : "Yeni Launcher Sürümü Hazır";
            }

            if (TxtUpdateVersions != null)
            {
                // Size appears only when the result gives one; bytes are divided by 1048576 and
                // shown with one decimal, e.g. 15728640 bytes becomes "15.0 MB".
                string sizeInfo = update.FileSize > 0 ? $"  •  {update.FileSize / 1048576.0:F1} MB" : "";
                TxtUpdateVersions.Text = $"v{update.CurrentVersion}  →  v{update.LatestVersion}{sizeInfo}";
            }

            if (TxtUpdateChangelog != null)
            {
                if (update.Changelog.Count > 0)
                {
                    // Changelog lines are joined as a bulleted list, e.g. two entries become "•
                    // first\n• second"; an empty changelog shows a generic line instead.
                    TxtUpdateChangelog.Text = "• " + string.Join("\n• ", update.Changelog);
                }
                else
                {
                    TxtUpdateChangelog.Text = "• Performans iyileştirmeleri ve hata düzeltmeleri.";
                }
            }

            if (PanelUpdateProgress != null) PanelUpdateProgress.Visibility = Visibility.Collapsed;
            if (UpdateProgressBar != null) UpdateProgressBar.Value = 0;
            if (BtnStartUpdate != null)
            {
                BtnStartUpdate.IsEnabled = true;
                BtnStartUpdate.Content = "ŞİMDİ GÜNCELLE";
            }
            if (BtnLaterUpdate != null)
            {
                // Hiding Later is what keeps a mandatory update from being dismissed;
                // BtnLaterUpdate_Click also returns early for mandatory updates.
                BtnLaterUpdate.Visibility = update.IsMandatory ? Visibility.Collapsed : Visibility.Visible;
            }

            // Disabling Play here lasts only until something calls RefreshPlayButtonUi, for
            // example switching accounts or a game event.
            if (update.IsMandatory && BtnPlay != null)
            {
                BtnPlay.IsEnabled = false;
            }

            UpdateModalOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Downloads and applies the pending update. On success the launcher shuts down after
        /// releasing its services; on failure the modal returns to a retry state and offers the
        /// download page in a browser.
        /// </summary>
        private async void BtnStartUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The flag also stops a double-click from starting two downloads.
            if (_pendingUpdate == null || _isUpdatingLauncher) return;

            _isUpdatingLauncher = true;
            // Any earlier download is cancelled before a new token source replaces it, so only one
            // download can still be receiving progress.
            _updateCts?.Cancel();
            _updateCts = new CancellationTokenSource();

            if (BtnStartUpdate != null)
            {
                BtnStartUpdate.IsEnabled = false;
                BtnStartUpdate.Content = "İNDİRİLİYOR...";
            }
            if (BtnLaterUpdate != null) BtnLaterUpdate.Visibility = Visibility.Collapsed;
            if (PanelUpdateProgress != null) PanelUpdateProgress.Visibility = Visibility.Visible;

            // The Progress callback runs on the UI thread because it is created there; each report
            // updates the bar, the modal text and the main status line.
            var progress = new Progress<UpdateDownloadProgress>(p =>
            {
                if (UpdateProgressBar != null) UpdateProgressBar.Value = p.Percent;
                if (TxtUpdateProgress != null) TxtUpdateProgress.Text = p.StatusText;
                if (TxtStatus != null) TxtStatus.Text = p.StatusText;
            });

            // The service returns a success flag and a message rather than throwing, so failures
            // arrive in the else branch with msg explaining them.
            var (ok, msg) = await LauncherUpdateService.DownloadAndApplyUpdateAsync(_pendingUpdate, progress, _updateCts.Token);

            // On success, polling and services are shut down before the application exits.
            if (ok)
            {
                _serverStatusTimer?.Stop();
                _activityTracker.Dispose();
                _localAuthServer.Dispose();
                _rpcService.Dispose();
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                // Clearing the flag lets the user retry and lets later checks run; Later reappears
                // only for optional updates.
                _isUpdatingLauncher = false;
                if (BtnStartUpdate != null)
                {
                    BtnStartUpdate.IsEnabled = true;
                    BtnStartUpdate.Content = "TEKRAR DENE";
                }
                if (BtnLaterUpdate != null && !_pendingUpdate.IsMandatory) BtnLaterUpdate.Visibility = Visibility.Visible;
                
                if (TxtUpdateProgress != null) TxtUpdateProgress.Text = msg;
                
                var result = MessageBox.Show($"{msg}\n\nGüncel Launcher'ı tarayıcıdan indirmek ister misiniz?", 
                    "Güncelleme Hatası", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    OpenUrlInBrowser(_pendingUpdate.LauncherPageUrl);
                }
            }
        }

        /// <summary>
        /// Only optional updates can be dismissed; for mandatory ones the overlay stays visible.
        /// </summary>
        private void BtnLaterUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingUpdate != null && _pendingUpdate.IsMandatory)
            {
                return; // Cannot close mandatory updates
            }
            if (UpdateModalOverlay != null)
            {
                UpdateModalOverlay.Visibility = Visibility.Collapsed;
            }
        }

        // ==========================================
        // Oyun Web Sitesi Sunucu Durumu (Play-MC)
        // ==========================================

        private void StartServerStatusPolling()
        {
            // Guards against creating a second timer, which would double the polling rate.
            if (_serverStatusTimer != null) return;

            // DispatcherTimer ticks on the UI thread, so the async tick handler starts each
            // refresh there; a tick that comes while a refresh is running is dropped by the flag
            // in RefreshServerStatusAsync.
            _serverStatusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15)
            };
            // The async lambda is effectively async void; RefreshServerStatusAsync catches its own
            // exceptions, so a failed query does not escape the timer.
            _serverStatusTimer.Tick += async (s, e) => await RefreshServerStatusAsync();
            _serverStatusTimer.Start();
        }

        /// <summary>
        /// Queries the game server's status, then updates the dot, player count text and Discord
        /// presence. Failures are swallowed and the controls keep their last values.
        /// </summary>
        private async Task RefreshServerStatusAsync()
        {
            // The flag is read and set on the UI thread before the first await, so two callers on
            // that thread cannot both pass this check.
            if (_isRefreshingServerStatus) return;
            _isRefreshingServerStatus = true;

            try
            {
                // The address comes from ConnectServerIp, with a fixed fallback when that setting
                // is blank; the port comes from ServerPort.
                var status = await ServerStatusService.GetStatusAsync(
                    !string.IsNullOrWhiteSpace(_config.ConnectServerIp) ? _config.ConnectServerIp : "203.0.113.10",
                    _config.ServerPort);

                // The presence service receives the same online flag and counts as the pill,
                // including when the server is offline.
                Dispatcher.Invoke(() =>
                {
                    if (ServerStatusDot != null)
                    {
                        ServerStatusDot.Fill = status.Online
                            ? new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e))
                            : new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44));
                    }

                    if (ServerPlayerCountText != null)
                    {
                        ServerPlayerCountText.Text = status.Online
                            ? $"{status.PlayersOnline}/{status.PlayersMax}"
                            : "Çevrimdışı";
                    }

                    if (ServerPingText != null)
                    {
                        ServerPingText.Text = "play-mc.blocknet.example";
                    }

                    // Discord RPC varsa ona da bildir
                    _rpcService.SetServerStatus("play-mc.blocknet.example", status.PlayersOnline, status.PlayersMax, status.Online);
                });
            }
            catch
            {
                // Sessiz hata yut
            }
            finally
            {
                // Cleared in finally so a thrown query cannot leave polling blocked for the rest
                // of the session.
                _isRefreshingServerStatus = false;
            }
        }

        // ==========================================
        // Discord RPC UI Controls
        // ==========================================
        private void UpdateDiscordUiStatus(bool enabled)
        {
            // Artık Discord Pill gösterilmiyor
        }

        private void DiscordPill_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Kaldırıldı
        }

        /// <summary>
        /// Picks the account to restore: first by ActiveAccountId, then by LastUsername, both
        /// ignoring case. A match becomes _currentUser and its fields are copied back into the
        /// config; no match leaves the user logged out. The config is not saved here.
        /// </summary>
        private void RestoreSavedAccountsOnStartup()
        {
            // A config written without a SavedAccounts list yields null here; creating an empty
            // list lets the loops below run.
            _config.SavedAccounts ??= new List<SavedAccount>();

            SavedAccount target = null;

            // Önce aktif hesap ID'sine bak
            if (!string.IsNullOrWhiteSpace(_config.ActiveAccountId))
            {
                foreach (var acc in _config.SavedAccounts)
                {
                    if (string.Equals(acc.Id, _config.ActiveAccountId, StringComparison.OrdinalIgnoreCase))
                    {
                        target = acc;
                        break;
                    }
                }
            }

            // Aktif ID bulunamazsa son kullanılan kullanıcı adına bak
            if (target == null && !string.IsNullOrWhiteSpace(_config.LastUsername))
            {
                foreach (var acc in _config.SavedAccounts)
                {
                    if (string.Equals(acc.Username, _config.LastUsername, StringComparison.OrdinalIgnoreCase))
                    {
                        target = acc;
                        break;
                    }
                }
            }

            // Copying the account back into the Last* fields keeps them consistent with
            // ActiveAccountId, which matters when the match came only through LastUsername.
            if (target != null)
            {
                _currentUser = target.ToUserProfile();
                _config.ActiveAccountId = target.Id;
                _config.LastUsername = target.Username;
                _config.LastEmail = target.Email;
                _config.LastToken = target.AccessToken;
                _rpcService.SetUser(_currentUser.Username);
            }
            else
            {
                // Eşleşen hesap yoksa tamamen boş kullanıcı profili ata
                _currentUser = new UserProfile();
            }

            SyncSavedAccountsCollection();
            UpdateUserUi();
        }

        /// <summary>
        /// Sorts the stored accounts in place and mirrors them into the bound collection,
        /// recomputing IsActive and the count-dependent controls. Callers must update _currentUser
        /// and ActiveAccountId first, because both are read here.
        /// </summary>
        private void SyncSavedAccountsCollection()
        {
            _config.SavedAccounts ??= new List<SavedAccount>();

            // The active account sorts first; the rest go newest LastUsedUtc first. For example,
            // active B plus A used yesterday and C used today gives B, C, A.
            _config.SavedAccounts.Sort((a, b) =>
            {
                bool activeA = string.Equals(a.Id, _config.ActiveAccountId, StringComparison.OrdinalIgnoreCase);
                bool activeB = string.Equals(b.Id, _config.ActiveAccountId, StringComparison.OrdinalIgnoreCase);
                if (activeA != activeB) return activeA ? -1 : 1;
                return b.LastUsedUtc.CompareTo(a.LastUsedUtc);
            });

            SavedAccounts.Clear();
            foreach (var account in _config.SavedAccounts)
            {
                // An account is marked active only while a user is logged in; after logout
                // ActiveAccountId is empty, so no row is marked.
                account.IsActive = _currentUser.IsLoggedIn && string.Equals(account.Id, _config.ActiveAccountId, StringComparison.OrdinalIgnoreCase);
                SavedAccounts.Add(account);
            }

            int count = SavedAccounts.Count;

            if (TxtAccountManagerCount != null)
                TxtAccountManagerCount.Text = count == 0 ? "Kayıtlı hesap yok" : $"{count} kayıtlı hesap";
            if (PanelNoAccounts != null)
                PanelNoAccounts.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;

            if (TxtAccountCountBadge != null)
                TxtAccountCountBadge.Text = count.ToString();
            // The small badge appears only with two or more accounts; the logged-out accounts
            // button appears as soon as there is one.
            if (AccountCountBadgeBorder != null)
                AccountCountBadgeBorder.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
            if (BtnSavedAccountsLoggedOut != null)
            {
                BtnSavedAccountsLoggedOut.Content = count > 0 ? $"Hesaplar ({count})" : "Hesaplar";
                BtnSavedAccountsLoggedOut.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            if (BtnLogoutFromModal != null)
                BtnLogoutFromModal.Visibility = _currentUser.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Finds or creates the saved account for a profile. A match is the same username, ignoring
        /// case, or, when both sides are PelsatroID, the same non-empty email. The first match in
        /// list order wins.
        /// </summary>
        private SavedAccount UpsertSavedAccount(UserProfile profile, string accountType)
        {
            _config.SavedAccounts ??= new List<SavedAccount>();

            string username = (profile.Username ?? string.Empty).Trim();
            string email = (profile.Email ?? string.Empty).Trim();
            string fullName = string.IsNullOrWhiteSpace(profile.FullName) ? username : profile.FullName.Trim();
            // A profile without an access token gets a random 32-character hex string, so every
            // stored account has a non-empty token.
            string token = string.IsNullOrWhiteSpace(profile.AccessToken) ? Guid.NewGuid().ToString("N") : profile.AccessToken;
            // An empty account type is stored as "PelsatroID".
            string type = string.IsNullOrWhiteSpace(accountType) ? "PelsatroID" : accountType;

            SavedAccount existing = null;
            foreach (var acc in _config.SavedAccounts)
            {
                bool sameUsername = string.Equals(acc.Username, username, StringComparison.OrdinalIgnoreCase);
                // The email match needs a non-empty email and PelsatroID on both sides. Two offline
                // accounts with blank emails therefore never match each other through email.
                bool samePelsatroEmail = !string.IsNullOrWhiteSpace(email)
                    && string.Equals(acc.AccountType, "PelsatroID", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(type, "PelsatroID", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(acc.Email, email, StringComparison.OrdinalIgnoreCase);

                if (sameUsername || samePelsatroEmail)
                {
                    existing = acc;
                    break;
                }
            }

            if (existing != null)
            {
                existing.Username = username;
                existing.FullName = fullName;
                // Only PelsatroID logins overwrite email, token and type. Any other type updates
                // only the name fields and keeps the stored credentials.
                if (string.Equals(type, "PelsatroID", StringComparison.OrdinalIgnoreCase))
                {
                    existing.Email = email;
                    existing.AccessToken = token;
                    existing.AccountType = "PelsatroID";
                }
                // Older entries without a UUID receive an offline UUID derived from the username;
                // an existing UUID is never replaced.
                if (string.IsNullOrWhiteSpace(existing.Uuid))
                    existing.Uuid = SavedAccount.CreateOfflineUuid(username);
                existing.LastUsedUtc = DateTime.UtcNow;
                return existing;
            }

            // A new account gets a fresh id; its UUID comes from the profile or, when blank, is
            // derived from the username as above.
            var created = new SavedAccount
            {
                Id = Guid.NewGuid().ToString("N"),
                Username = username,
                Email = email,
                FullName = fullName,
                AccessToken = token,
                Uuid = string.IsNullOrWhiteSpace(profile.Uuid) ? SavedAccount.CreateOfflineUuid(username) : profile.Uuid,
                AccountType = type,
                LastUsedUtc = DateTime.UtcNow
            };

            _config.SavedAccounts.Add(created);
            return created;
        }

        /// <summary>
        /// Makes a saved account the current user: stamps LastUsedUtc, copies its fields into the
        /// config, saves, then redraws the account list and user panel and tells presence. The
        /// stamp before saving makes the account sort first after the active one in later syncs.
        /// </summary>
        private void ActivateAccount(SavedAccount account, string statusMessage = null)
        {
            account.LastUsedUtc = DateTime.UtcNow;
            _currentUser = account.ToUserProfile();
            _config.ActiveAccountId = account.Id;
            _config.LastUsername = account.Username;
            _config.LastEmail = account.Email;
            _config.LastToken = account.AccessToken;
            // Saving happens before the UI sync, so the active account survives a crash during
            // redrawing.
            ConfigService.SaveConfig(_config);

            // Sync must follow the _currentUser assignment, because it marks IsActive from that
            // user's login state.
            SyncSavedAccountsCollection();
            UpdateUserUi();
            _rpcService.SetUser(_currentUser.Username);

            if (TxtStatus != null)
                TxtStatus.Text = statusMessage ?? ("Aktif hesap: " + _currentUser.Username);
        }

        private void SetLoggedInUser(UserProfile profile)
        {
            // The account type is taken from the profile if it has one. Otherwise a non-empty
            // email means PelsatroID, and anything else is Offline.
            string accountType = !string.IsNullOrWhiteSpace(profile.AccountType)
                ? profile.AccountType
                : (!string.IsNullOrWhiteSpace(profile.Email) ? "PelsatroID" : "Offline");

            // Upsert merges with an existing entry by username or email, so signing in again to
            // the same account updates it rather than adding a duplicate.
            SavedAccount account = UpsertSavedAccount(profile, accountType);
            ActivateAccount(account, "Giriş yapıldı: " + account.Username);

            if (AuthModalOverlay != null)
                AuthModalOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Starts browser sign-in. It ensures the local auth server is listening, records whether
        /// an account is being added, and opens the login URL built from the server's port. If the
        /// browser cannot be started it shows an in-app login dialog instead and returns before the
        /// waiting modal appears.
        /// </summary>
        private void OpenPelsatroBrowserAuth(bool addingAnotherAccount)
        {
            // The server may have been stopped or failed to start; it is started on the same port
            // used at load, so the callback address in the URL matches.
            if (!_localAuthServer.IsRunning)
                _localAuthServer.Start(58421);

            _isAddingAnotherAccount = addingAnotherAccount;
            // The previous username is stored only when adding, so a normal sign-in never triggers
            // the same-account notice in OnLocalAuthReceived.
            _previousUsernameBeforeAdd = addingAnotherAccount ? _currentUser.Username : string.Empty;

            // The URL carries the local port so the sign-in page knows where to deliver the
            // result.
            string loginUrl = PelsatroAuthService.GetWebLoginUrl(_localAuthServer.Port);
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = loginUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
                // No default browser: sign in inside the launcher and take the same path as a
                // browser callback.
                var loginWindow = new LoginWindow { Owner = this };
                if (loginWindow.ShowDialog() == true && loginWindow.AuthenticatedProfile != null)
                    OnLocalAuthReceived(loginWindow.AuthenticatedProfile);
                return;
            }

            if (TxtAuthModalTitle != null)
                TxtAuthModalTitle.Text = addingAnotherAccount ? "Yeni PelsatroID Hesabı Ekle" : "PelsatroID Girişi";
            if (TxtAuthModalDesc != null)
            {
                TxtAuthModalDesc.Text = addingAnotherAccount
                    ? "Tarayıcıda açılan sayfadan eklemek istediğiniz PelsatroID hesabıyla giriş yapın."
                    : "Tarayıcıda açılan sayfadan hesabınızla giriş yapmanız bekleniyor.";
            }
            // The hint about switching accounts is shown when adding or when any accounts are
            // already saved.
            if (AuthSwitchHintBox != null)
                AuthSwitchHintBox.Visibility = (addingAnotherAccount || SavedAccounts.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            if (BtnCopyLoginUrl != null)
                BtnCopyLoginUrl.Content = "Linki Kopyala";

            if (AuthModalOverlay != null)
                AuthModalOverlay.Visibility = Visibility.Visible;

            if (TxtStatus != null)
                TxtStatus.Text = "Tarayıcıda yetkilendirme sayfası açıldı (auth.blocknet.example). Bekleniyor...";
        }

        private void BtnPelsatroIdLogin_Click(object sender, RoutedEventArgs e)
        {
            OpenPelsatroBrowserAuth(addingAnotherAccount: false);
        }

        private void BtnAddPelsatroAccount_Click(object sender, RoutedEventArgs e)
        {
            if (_isLaunchingGame)
            {
                ShowAccountNotice("Oyun başlatılırken hesap eklenemez.", isError: true);
                return;
            }

            HideAccountNotice();
            // The flow counts as adding only when accounts are already saved; with none, it
            // behaves as a first sign-in.
            OpenPelsatroBrowserAuth(addingAnotherAccount: _config.SavedAccounts.Count > 0);
        }

        private void BtnOpenAccounts_Click(object sender, RoutedEventArgs e)
        {
            HideAccountNotice();
            SyncSavedAccountsCollection();
            if (AccountManagerOverlay != null)
                AccountManagerOverlay.Visibility = Visibility.Visible;
        }

        private void BtnCloseAccounts_Click(object sender, RoutedEventArgs e)
        {
            if (AccountManagerOverlay != null)
                AccountManagerOverlay.Visibility = Visibility.Collapsed;
            HideAccountNotice();
        }

        /// <summary>
        /// Closes only when the click lands on the overlay itself, so clicks inside the dialog's
        /// content do not close it.
        /// </summary>
        private void AccountOverlayBackdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == AccountManagerOverlay)
                BtnCloseAccounts_Click(sender, e);
        }

        /// <summary>
        /// Switching accounts is refused while a launch is in progress, because the launch service
        /// already received _currentUser.
        /// </summary>
        private void BtnSelectAccount_Click(object sender, RoutedEventArgs e)
        {
            if (_isLaunchingGame)
            {
                ShowAccountNotice("Oyun başlatılırken hesap değiştirilemez.", isError: true);
                return;
            }

            if (sender is Button btn && btn.Tag is SavedAccount account)
            {
                ActivateAccount(account, "Aktif hesap değiştirildi: " + account.Username);
                if (AccountManagerOverlay != null)
                    AccountManagerOverlay.Visibility = Visibility.Collapsed;
                HideAccountNotice();
            }
        }

        /// <summary>
        /// Removes an account by Id after confirmation. Removing the active account activates the
        /// most recently used remaining one, or logs out when none remain; removing any other
        /// account only saves and redraws.
        /// </summary>
        private void BtnDeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            if (_isLaunchingGame)
            {
                ShowAccountNotice("Oyun başlatılırken hesap silinemez.", isError: true);
                return;
            }

            if (!(sender is Button btn && btn.Tag is SavedAccount account)) return;

            var result = MessageBox.Show($"'{account.Username}' hesabını kayıtlı hesaplardan kaldırmak istiyor musunuz?",
                "Hesabı Kaldır", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            // Computed before removal, because the account will no longer be found in the list
            // afterwards.
            bool removedActive = _currentUser.IsLoggedIn
                && string.Equals(account.Id, _config.ActiveAccountId, StringComparison.OrdinalIgnoreCase);

            // RemoveAll matches on Id ignoring case, so all entries sharing that Id are removed,
            // not just the row clicked.
            _config.SavedAccounts.RemoveAll(a => string.Equals(a.Id, account.Id, StringComparison.OrdinalIgnoreCase));

            // For example, deleting the active account A with B used Monday and C used Tuesday
            // activates C; equal timestamps keep the earlier list entry.
            if (removedActive)
            {
                if (_config.SavedAccounts.Count > 0)
                {
                    // Diğer hesaplardan en son kullanılanı aktif yap
                    SavedAccount fallback = _config.SavedAccounts[0];
                    foreach (var acc in _config.SavedAccounts)
                    {
                        if (acc.LastUsedUtc > fallback.LastUsedUtc) fallback = acc;
                    }
                    ActivateAccount(fallback, $"'{account.Username}' silindi. Aktif hesap: {fallback.Username}");
                }
                else
                {
                    // Hiç hesap kalmadıysa profili komple sıfırla
                    _currentUser = new UserProfile();
                    _config.ActiveAccountId = string.Empty;
                    _config.LastUsername = string.Empty;
                    _config.LastEmail = string.Empty;
                    _config.LastToken = string.Empty;
                    ConfigService.SaveConfig(_config);
                    
                    SyncSavedAccountsCollection();
                    UpdateUserUi();
                    _rpcService.SetUser(string.Empty);
                    
                    if (TxtStatus != null)
                        TxtStatus.Text = $"'{account.Username}' silindi. Lütfen bir hesap ekleyin.";
                }
            }
            else
            {
                ConfigService.SaveConfig(_config);
                SyncSavedAccountsCollection();
                if (TxtStatus != null)
                    TxtStatus.Text = $"'{account.Username}' hesabı kaldırıldı.";
            }

            ShowAccountNotice($"'{account.Username}' hesabı listeden kaldırıldı.", isError: false);
        }

        /// <summary>
        /// Shows the account manager's notice banner with one of two color sets picked by isError;
        /// it does nothing when the banner controls are absent.
        /// </summary>
        private void ShowAccountNotice(string message, bool isError)
        {
            if (AccountNoticeBanner == null || TxtAccountNotice == null) return;
            TxtAccountNotice.Text = message;
            TxtAccountNotice.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(0xfc, 0xa5, 0xa5)
                : Color.FromRgb(0x93, 0xc5, 0xfd));
            AccountNoticeBanner.Background = new SolidColorBrush(isError
                ? Color.FromRgb(0x23, 0x13, 0x17)
                : Color.FromRgb(0x11, 0x1a, 0x26));
            AccountNoticeBanner.BorderBrush = new SolidColorBrush(isError
                ? Color.FromRgb(0x4b, 0x22, 0x2a)
                : Color.FromRgb(0x23, 0x37, 0x52));
            AccountNoticeBanner.Visibility = Visibility.Visible;
        }

        private void HideAccountNotice()
        {
            if (AccountNoticeBanner != null)
                AccountNoticeBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reopens the same login URL, built from the auth server's current port; failures to start
        /// the browser are ignored.
        /// </summary>
        private void BtnOpenBrowserAgain_Click(object sender, RoutedEventArgs e)
        {
            string url = PelsatroAuthService.GetWebLoginUrl(_localAuthServer.Port);
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Copying the URL lets the user open it in a private browser window to sign in as a
        /// different account; a clipboard failure is ignored.
        /// </summary>
        private void BtnCopyLoginUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string url = PelsatroAuthService.GetWebLoginUrl(_localAuthServer.Port);
                System.Windows.Clipboard.SetText(url);
                if (BtnCopyLoginUrl != null) BtnCopyLoginUrl.Content = "✓ Kopyalandı";
                if (TxtStatus != null)
                    TxtStatus.Text = "Giriş bağlantısı kopyalandı. Gizli sekmede açıp farklı PelsatroID ekleyebilirsiniz.";
            }
            catch { }
        }

        /// <summary>
        /// Opening the web logout page ends the browser session, so the next sign-in can use a
        /// different account than the one the browser remembers.
        /// </summary>
        private void BtnWebLogout_Click(object sender, RoutedEventArgs e)
        {
            string logoutUrl = PelsatroAuthService.GetWebLogoutUrl();
            OpenUrlInBrowser(logoutUrl);
            if (TxtStatus != null)
                TxtStatus.Text = "Web oturumu kapatıldı. Şimdi 'Tarayıcıda Tekrar Aç' ile yeni hesabınıza girebilirsiniz.";
        }

        /// <summary>
        /// Cancelling clears the adding state, so a callback arriving later is handled as an
        /// ordinary sign-in.
        /// </summary>
        private void BtnCancelAuth_Click(object sender, RoutedEventArgs e)
        {
            _isAddingAnotherAccount = false;
            _previousUsernameBeforeAdd = string.Empty;

            if (AuthModalOverlay != null)
                AuthModalOverlay.Visibility = Visibility.Collapsed;
            if (TxtStatus != null)
                TxtStatus.Text = "Giriş işlemi iptal edildi.";
        }

        /// <summary>
        /// Handles a profile delivered by the local auth server or the in-app login dialog. All
        /// work runs on the UI thread: it drops duplicate callbacks, stores the profile as a
        /// "PelsatroID" account, activates it, and either closes the account manager or explains
        /// that the browser signed in the same account again.
        /// </summary>
        private void OnLocalAuthReceived(UserProfile profile)
        {
            Dispatcher.Invoke(() =>
            {
                var now = DateTime.UtcNow;
                // A callback counts as a duplicate when it names the same username, ignoring case,
                // less than 3 seconds after the previous one, e.g. callbacks at 10.0 s and 12.5 s
                // for the same name keep only the first.
                bool dup = string.Equals(_lastAuthCallbackUsername, profile.Username, StringComparison.OrdinalIgnoreCase)
                           && (now - _lastAuthCallbackUtc).TotalSeconds < 3;
                _lastAuthCallbackUtc = now;
                _lastAuthCallbackUsername = profile.Username;
                // The timestamp is updated before this check, so a steady stream of repeats every
                // 2 seconds keeps being treated as duplicates.
                if (dup)
                {
                    if (AuthModalOverlay != null)
                        AuthModalOverlay.Visibility = Visibility.Collapsed;
                    return;
                }

                // The adding state is captured and cleared first, so it applies to this callback
                // only.
                bool wasAdding = _isAddingAnotherAccount;
                string previousUser = _previousUsernameBeforeAdd;
                _isAddingAnotherAccount = false;
                _previousUsernameBeforeAdd = string.Empty;

                // Every browser callback is stored as a PelsatroID account. This is what lets
                // UpsertSavedAccount overwrite email and token and match on email.
                profile.AccountType = "PelsatroID";
                if (string.IsNullOrWhiteSpace(profile.Uuid))
                    profile.Uuid = SavedAccount.CreateOfflineUuid(profile.Username);

                SetLoggedInUser(profile);

                // When adding, a callback for the same username as before means the browser reused
                // its session; the manager stays open with a notice on how to reach a different
                // account.
                if (wasAdding && !string.IsNullOrWhiteSpace(previousUser)
                    && string.Equals(previousUser, profile.Username, StringComparison.OrdinalIgnoreCase))
                {
                    if (AccountManagerOverlay != null)
                        AccountManagerOverlay.Visibility = Visibility.Visible;
                    ShowAccountNotice(
                        $"Tarayıcıda zaten '{profile.Username}' hesabı açık olduğu için aynı hesap yenilendi. " +
                        $"Farklı bir PelsatroID eklemek için '+ PelsatroID Hesabı Ekle' ekranındaki 'Web\'den Çıkış Yap' veya 'Linki Kopyala' (gizli sekme) seçeneğini kullanın.",
                        isError: false);
                }
                else
                {
                    if (AccountManagerOverlay != null)
                        AccountManagerOverlay.Visibility = Visibility.Collapsed;
                    HideAccountNotice();
                }

                // The window is raised after sign-in so the user returns from the browser to the
                // launcher; failures are ignored.
                try
                {
                    if (this.WindowState == WindowState.Minimized) this.WindowState = WindowState.Normal;
                    this.Topmost = true;
                    this.Topmost = false;
                    this.Activate();
                    this.Focus();
                }
                catch { }
            });
        }

        /// <summary>
        /// Switches between the logged-in and logged-out panels from _currentUser and loads the
        /// avatar when logged in. It ends by redrawing the Play button, whose text depends on the
        /// current user.
        /// </summary>
        private void UpdateUserUi()
        {
            if (_currentUser.IsLoggedIn)
            {
                if (LoggedOutPanel != null) LoggedOutPanel.Visibility = Visibility.Collapsed;
                if (LoggedInPanel != null) LoggedInPanel.Visibility = Visibility.Visible;
                if (TxtPlayerName != null) TxtPlayerName.Text = _currentUser.Username;
                // A PelsatroID shows its email, or "verified" when the email is empty. Every other
                // type shows as a local offline account.
                if (TxtPlayerEmail != null) TxtPlayerEmail.Text = _currentUser.IsPelsatroId ? (string.IsNullOrEmpty(_currentUser.Email) ? "PelsatroID Doğrulandı" : _currentUser.Email) : "Yerel Hesap (Çevrimdışı)";

                // A missing or malformed avatar URL throws while the Uri is built and is
                // swallowed, leaving the previous image in place.
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(_currentUser.AvatarUrl, UriKind.Absolute);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    if (ImgUserAvatar != null) ImgUserAvatar.Source = bitmap;
                }
                catch { /* Avatar indirilemezse yüklenmesin */ }
            }
            else
            {
                if (LoggedOutPanel != null) LoggedOutPanel.Visibility = Visibility.Visible;
                if (LoggedInPanel != null) LoggedInPanel.Visibility = Visibility.Collapsed;
                if (ImgUserAvatar != null) ImgUserAvatar.Source = null;
            }

            // Called here so every account change also refreshes Play's label.
            RefreshPlayButtonUi();
        }

        /// <summary>
        /// Clears the current user and the Last* config fields but keeps saved accounts, so the
        /// user can pick one again from the account list.
        /// </summary>
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            if (_isLaunchingGame)
            {
                ShowAccountNotice("Oyun başlatılırken oturum kapatılamaz.", isError: true);
                return;
            }

            _currentUser = new UserProfile();
            _config.ActiveAccountId = string.Empty;
            _config.LastUsername = string.Empty;
            _config.LastEmail = string.Empty;
            _config.LastToken = string.Empty;
            ConfigService.SaveConfig(_config);

            SyncSavedAccountsCollection();
            UpdateUserUi();
            _rpcService.SetUser(string.Empty);

            if (AccountManagerOverlay != null)
                AccountManagerOverlay.Visibility = Visibility.Collapsed;

            if (TxtStatus != null)
                TxtStatus.Text = SavedAccounts.Count > 0
                    ? "Aktif oturum kapatıldı. Kayıtlı hesaplarınız korundu."
                    : "Oturum kapatıldı. Lütfen giriş yapın.";
        }

        /// <summary>
        /// Escape closes the sign-in modal first; only if it is not open does it close the account
        /// manager. Escape never closes the window, and it is marked handled only when an overlay
        /// was closed.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;

            // Önce açık olan overlay'i kapat, pencereyi kapatmayalım
            if (AuthModalOverlay != null && AuthModalOverlay.Visibility == Visibility.Visible)
            {
                BtnCancelAuth_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (AccountManagerOverlay != null && AccountManagerOverlay.Visibility == Visibility.Visible)
            {
                BtnCloseAccounts_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns true when any running game was started with this username, ignoring case; a
        /// blank name always returns false.
        /// </summary>
        private bool IsAccountCurrentlyRunning(string username)
        {
            if (string.IsNullOrWhiteSpace(username)) return false;
            foreach (var user in _runningGames.Values)
            {
                if (string.Equals(user, username, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets Play's enabled state and label from the launch flag, the running games and the
        /// current user, and copies the game count into the tray tooltip.
        /// </summary>
        private void RefreshPlayButtonUi()
        {
            if (BtnPlay == null) return;

            // While a launch is in progress, Play is disabled; this branch returns before the tray
            // tooltip update.
            if (_isLaunchingGame)
            {
                BtnPlay.IsEnabled = false;
                BtnPlay.Content = "BAŞLATILIYOR...";
                return;
            }

            BtnPlay.IsEnabled = true;
            int activeCount = _runningGames.Count;

            // Labels: no games gives "OYNA", a running game for the current account gives "YENİ AÇ
            // (n açık)", and games running only for other accounts give "OYNA (n açık)".
            if (activeCount == 0)
            {
                BtnPlay.Content = "OYNA";
            }
            else if (_currentUser.IsLoggedIn && IsAccountCurrentlyRunning(_currentUser.Username))
            {
                BtnPlay.Content = $"YENİ AÇ ({activeCount} açık)";
            }
            else
            {
                BtnPlay.Content = $"OYNA ({activeCount} açık)";
            }

            // Sistem tepsisi (Tray tooltip) dinamik güncelle
            if (_trayIcon != null)
            {
                string tip = activeCount > 0 ? $"PelsatroMC Launcher ({activeCount} oyun açık)" : "PelsatroMC Launcher";
                // The tooltip is cut to at most 63 characters before being assigned.
                _trayIcon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
            }
        }

        /// <summary>
        /// Stores a refreshed token from the launch service on the current user and on every saved
        /// account with the same username, ignoring case. A blank token is ignored.
        /// </summary>
        private void OnAuthTokenUpgraded(string username, string newToken)
        {
            Dispatcher.Invoke(() =>
            {
                // The blank check is inside the dispatched block, so an empty token changes
                // nothing anywhere.
                if (string.IsNullOrWhiteSpace(newToken)) return;

                if (string.Equals(_currentUser.Username, username, StringComparison.OrdinalIgnoreCase))
                {
                    _currentUser.AccessToken = newToken;
                    _config.LastToken = newToken;
                }

                bool savedChanged = false;
                foreach (var acc in _config.SavedAccounts)
                {
                    if (string.Equals(acc.Username, username, StringComparison.OrdinalIgnoreCase))
                    {
                        acc.AccessToken = newToken;
                        savedChanged = true;
                    }
                }

                // The config is written only when at least one saved account changed; an update
                // that touched only the current user and LastToken is saved by the next save of
                // any kind.
                if (savedChanged)
                {
                    ConfigService.SaveConfig(_config);
                }
            });
        }

        /// <summary>
        /// Starts a game for the current account. Without a login it opens the account list or
        /// sign-in instead. A repeat launch of a running account needs confirmation, and at most
        /// one launch runs at a time.
        /// </summary>
        private async void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (_isLaunchingGame) return;

            // Logged-out users with saved accounts are sent to choose one; with none, browser
            // sign-in starts.
            if (!_currentUser.IsLoggedIn)
            {
                if (SavedAccounts.Count > 0)
                {
                    BtnOpenAccounts_Click(sender, e);
                }
                else
                {
                    BtnPelsatroIdLogin_Click(sender, e);
                }
                return;
            }

            // Eğer bu hesap zaten açıksa uyarı ver
            if (IsAccountCurrentlyRunning(_currentUser.Username))
            {
                var result = MessageBox.Show(
                    $"'{_currentUser.Username}' hesabı zaten çalışıyor.\n\nFarklı bir hesapla 2. veya 3. Minecraft'ı açmak için sağ üstteki hesap butonundan başka bir PelsatroID hesabı seçebilirsiniz.\n\nYine de aynı hesapla yeni pencere açılsın mı?",
                    "Hesap Zaten Açık",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                    
                if (result != MessageBoxResult.Yes)
                {
                    BtnOpenAccounts_Click(sender, e);
                    return;
                }
            }

            // The flag stays true after a successful LaunchAsync; only the GameStarted handler
            // clears it, so Play stays disabled until the game process is reported.
            _isLaunchingGame = true;
            RefreshPlayButtonUi();

            if (LaunchProgressBar != null)
                LaunchProgressBar.Value = 5;
            _rpcService.SetStateLaunching("Minecraft Hazırlanıyor (" + _currentUser.Username + ")...");

            // Aynı anda 2. ve 3. Minecraft başlayabilsin diye çalışan oyun sayısı iletiliyor
            bool started = await _launchService.LaunchAsync(_currentUser, _config, _runningGames.Count);

            // A failed start resets the button and progress bar; presence returns to the menu
            // state only when no other game is running.
            if (!started)
            {
                _isLaunchingGame = false;
                RefreshPlayButtonUi();
                if (LaunchProgressBar != null) LaunchProgressBar.Value = 0;
                if (TxtStatus != null)
                    TxtStatus.Text = "Başlatma başarısız oldu. Logları kontrol edin.";
                
                // With other games running, their playing state is left unchanged.
                if (_runningGames.Count == 0)
                {
                    _rpcService.SetStateInMenu();
                }
            }
        }

        /// <summary>
        /// Progress from the launch service drives the bar and status text; presence shows it only
        /// while no game is running, so a second launch does not replace the playing state.
        /// </summary>
        private void OnLaunchProgressChanged(int percent, string statusText)
        {
            Dispatcher.Invoke(() =>
            {
                if (LaunchProgressBar != null)
                    LaunchProgressBar.Value = percent;
                if (TxtStatus != null)
                    TxtStatus.Text = statusText;
                
                if (_runningGames.Count == 0)
                {
                    _rpcService.SetStateLaunching(statusText);
                }
            });
        }

        /// <summary>
        /// Each log line replaces the status text, so only the latest message is visible.
        /// </summary>
        private void OnLaunchLogMessage(string message)
        {
            Dispatcher.Invoke(() =>
            {
                if (TxtStatus != null)
                    TxtStatus.Text = message;
            });
        }

        /// <summary>
        /// Records a started game under its process id and ends the launch state. The first running
        /// game switches presence to playing and starts the activity tracker. The window is then
        /// hidden, left open or the launcher is shut down, according to LauncherActionOnPlay.
        /// </summary>
        private void OnMinecraftGameStarted(int pid, string username)
        {
            Dispatcher.Invoke(() =>
            {
                // Clearing the flag here re-enables Play, which BtnPlay_Click left disabled after
                // a successful LaunchAsync.
                _isLaunchingGame = false;
                _runningGames[pid] = username;
                RefreshPlayButtonUi();

                if (LaunchProgressBar != null)
                    LaunchProgressBar.Value = 0; // Başlayınca gizle

                if (TxtStatus != null)
                {
                    string activeAccounts = string.Join(", ", _runningGames.Values);
                    TxtStatus.Text = _runningGames.Count > 1
                        ? $"Çalışan oyunlar ({_runningGames.Count}): {activeAccounts}"
                        : "Minecraft 1.21.4 çalışıyor (" + username + ")! Yeni pencere için başka hesap seçip OYNA'ya basabilirsin.";
                }

                // Only the first concurrent game changes presence and starts the tracker; later
                // games share the same tracker run.
                if (_runningGames.Count == 1)
                {
                    _rpcService.SetStatePlaying();
                    if (_config.LauncherActionOnPlay != "Close")
                        _activityTracker.Start(_config.GameDirectory);
                }

                // Oyun açıldıktan 4sn sonra sunucu sayısını anında yenile
                Dispatcher.InvokeAsync(async () => {
                    // The server status is refreshed 4 seconds after a start so the player count
                    // can include the new player without waiting for the next 15-second tick.
                    await Task.Delay(4000);
                    await RefreshServerStatusAsync();
                });

                string onPlayAction = _config.LauncherActionOnPlay;
                if (onPlayAction == "Hide")
                {
                    this.Hide();

                    // Hide moduna geçildiğinde (ilk kez) bilgi ver
                    if (!_trayHintShown && _trayIcon != null)
                    {
                        _trayHintShown = true;
                        try
                        {
                            _trayIcon.ShowBalloonTip(3500, "PelsatroMC Launcher Tepside", 
                                "Başka bir hesapla 2. veya 3. Minecraft'ı açmak için sistem tepsisindeki Pelsatro simgesine tıklayın.",
                                System.Windows.Forms.ToolTipIcon.Info);
                        }
                        catch { }
                    }
                }
                else if (onPlayAction == "Close")
                {
                    DisposeTrayIcon();
                    _activityTracker.Dispose();
                    _localAuthServer.Dispose();
                    _rpcService.Dispose();
                    System.Windows.Application.Current.Shutdown();
                }
            });
        }

        /// <summary>
        /// Removes an exited game by process id. While others remain, the status lists them; when
        /// the last one exits, the tracker stops, the window comes back in "Hide" mode and presence
        /// returns to the menu.
        /// </summary>
        private void OnMinecraftGameExited(int pid, string username)
        {
            Dispatcher.Invoke(() =>
            {
                // Remove does nothing for an unknown process id, so a repeated exit report for the
                // same process leaves the dictionary unchanged.
                _runningGames.Remove(pid);
                RefreshPlayButtonUi();

                if (_runningGames.Count > 0)
                {
                    string activeAccounts = string.Join(", ", _runningGames.Values);
                    if (TxtStatus != null)
                        TxtStatus.Text = $"'{username}' kapandı. Hâlâ çalışan ({_runningGames.Count}): {activeAccounts}";
                    RefreshServerStatusAsync();
                }
                else
                {
                    // The launch flag is also cleared here, so Play becomes usable again even if a
                    // launch never reported GameStarted.
                    _isLaunchingGame = false;
                    _activityTracker.Stop();

                    if (_config.LauncherActionOnPlay == "Hide")
                    {
                        RestoreLauncherWindow();
                    }

                    if (TxtStatus != null)
                        TxtStatus.Text = "Tüm Minecraft oturumları sonlandı. PelsatroMC Launcher hazır.";
                    if (LaunchProgressBar != null)
                        LaunchProgressBar.Value = 0;
                    _rpcService.SetStateInMenu();
                    RefreshServerStatusAsync();
                }
            });
        }

        // ==========================================
        // Çevrimiçi Web Sitesi Yönlendirmeleri
        // ==========================================
        private void ServerPill_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Sunucu IP'sini panoya kopyala
            try
            {
                // Copies the ServerIp setting, not the ConnectServerIp used for status queries; a
                // clipboard failure is ignored.
                System.Windows.Clipboard.SetText(_config.ServerIp);
                if (TxtStatus != null)
                    TxtStatus.Text = "IP kopyalandı: " + _config.ServerIp;
            }
            catch { }
        }

        private void BtnOpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            OpenUrlInBrowser("https://network.blocknet.example/minecraft");
        }

        private void BtnOpenDiscord_Click(object sender, RoutedEventArgs e)
        {
            OpenUrlInBrowser("https://discord.gg/example");
        }

        private void BtnOpenStore_Click(object sender, RoutedEventArgs e)
        {
            OpenUrlInBrowser("https://network.blocknet.example/minecraft/store.php");
        }

        /// <summary>
        /// Opens a URL through the shell's default handler; a failure is shown in a message box
        /// instead of throwing.
        /// </summary>
        private void OpenUrlInBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Web sayfası açılamadı: " + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==========================================
        // FPS Manager (Profil/Shader) Yönetim Bloğu
        // ==========================================
        private void InitializePerformanceManagerUi()
        {
            // Hardware is detected once here; the preset and recommended-RAM buttons reuse this
            // snapshot until the window is created again.
            _hardwareInfo = PerformanceOptimizerService.DetectHardwareInfo();

            if (TxtHardwareSummary != null)
                TxtHardwareSummary.Text = _hardwareInfo.SummaryLine;
            if (TxtHardwareRecommendation != null)
                TxtHardwareRecommendation.Text = $"Önerilen: {_hardwareInfo.RecommendedRamGb} GB RAM  ·  {_hardwareInfo.RecommendedProfileLabel} profili  ·  {_hardwareInfo.CpuName}";

            if (BtnApplySmartPreset != null)
                BtnApplySmartPreset.Content = $"Önerileni Uygula ({_hardwareInfo.RecommendedRamGb} GB)";

            if (TxtSystemRamHint != null)
                TxtSystemRamHint.Text = $"(Sistem: {_hardwareInfo.TotalRamGb} GB)";
            if (BtnApplyRecommendedRam != null)
                BtnApplyRecommendedRam.Content = $"Önerilen ({_hardwareInfo.RecommendedRamGb} GB)";

            if (SliderRamSettings != null)
            {
                // The slider's maximum is system RAM minus 2, held between 4 and 24, e.g. 16 GB
                // gives 14, 4 GB gives 4 and 64 GB gives 24.
                SliderRamSettings.Maximum = Math.Clamp(_hardwareInfo.TotalRamGb - 2, 4, 24);
            }

            RefreshPerformanceManagerUi();
        }

        /// <summary>
        /// Reloads curated mod and shader states from the game directory, then redraws the pack
        /// summary, profile buttons, shader combo, Iris hint and home badge. The _isUpdatingPerfUi
        /// flag is held for the whole refresh so the shader combo's handler ignores the rebuild.
        /// </summary>
        private void RefreshPerformanceManagerUi()
        {
            if (_config == null || _perfService == null) return;

            // The flag is cleared in finally so an exception during the refresh cannot leave the
            // shader combo ignoring user choices.
            _isUpdatingPerfUi = true;
            try
            {
                // Installed and enabled states are refreshed from disk before any counts are
                // taken.
                _perfService.RefreshBoostModStates(BoostModItems, _config.GameDirectory);
                _perfService.RefreshShaderStates(CuratedShaderItems, _config.GameDirectory, _config.ActiveShaderPack);

                // --- FPS Boost Mod Paketi özeti ---
                int coreTotal = 0, coreActive = 0, coreInstalled = 0;
                bool irisActive = false;
                foreach (var mod in BoostModItems)
                {
                    // Core mods are counted three ways: total, installed, and installed and
                    // enabled; the summary and toggle button use these counts.
                    if (mod.IsCoreFps) { coreTotal++; if (mod.IsInstalled) coreInstalled++; if (mod.IsInstalled && mod.IsEnabled) coreActive++; }
                    if (mod.Slug == "iris" && mod.IsInstalled && mod.IsEnabled) irisActive = true;
                }

                if (TxtFpsPackSummary != null)
                {
                    TxtFpsPackSummary.Text = (coreActive == coreTotal)
                        ? $"✓ Tüm temel FPS modları aktif ({coreActive}/{coreTotal})"
                        : $"{coreActive}/{coreTotal} temel FPS modu aktif ({coreInstalled} kurulu)";
                    TxtFpsPackSummary.Foreground = (coreActive == coreTotal)
                        ? new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e))
                        : new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8));
                }
                if (BtnToggleAllFpsPack != null)
                {
                    // The toggle turns everything off when any core mod is active and on
                    // otherwise, and is usable only when at least one core mod is installed.
                    BtnToggleAllFpsPack.Content = coreActive > 0 ? "Tümünü Kapat" : "Tümünü Aç";
                    BtnToggleAllFpsPack.IsEnabled = coreInstalled > 0;
                }

                // --- Optimizasyon profili seçimi (tek tıkla anında uygula) ---
                HighlightProfileButton(BtnProfileBalanced, string.Equals(_config.PerformanceProfile, "Balanced", StringComparison.OrdinalIgnoreCase));
                // A blank profile highlights MaxFps, and the description below also treats blank
                // as MaxFps, so both agree on the default.
                HighlightProfileButton(BtnProfileMaxFps, string.Equals(_config.PerformanceProfile, "MaxFps", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(_config.PerformanceProfile));
                HighlightProfileButton(BtnProfileUltraShader, string.Equals(_config.PerformanceProfile, "UltraShader", StringComparison.OrdinalIgnoreCase));

                if (TxtProfileDesc != null)
                {
                    // The profile name is matched in lower case; any value other than "balanced"
                    // or "ultrashader" gets the MaxFps description.
                    TxtProfileDesc.Text = (_config.PerformanceProfile ?? "MaxFps").ToLowerInvariant() switch
                    {
                        "balanced" => "Dengeli G1GC — standart bellek tüketimi, kararlı akış.",
                        "ultrashader" => "Ultra Shader G1GC — Iris shader + yüksek doku kararlılığı (6+ GB RAM önerilir).",
                        _ => "Maks. FPS G1GC — düşük GC duraksaması (30ms hedefi), PvP ve akıcı kare hızı."
                    };
                }

                // --- Shader dropdown ---
                if (CmbActiveShader != null)
                {
                    // Entry 0 is always the "shaders off" choice with an empty Tag, so installed
                    // file i sits at combo index i + 1.
                    var installed = _perfService.GetInstalledShaderFiles(_config.GameDirectory);
                    CmbActiveShader.Items.Clear();
                    CmbActiveShader.Items.Add(new ComboBoxItem { Content = "Shader Kapalı (En Yüksek FPS)", Tag = "" });

                    // For example, with files A and B installed and B active, B is at index 2 and
                    // is selected.
                    int selectedIndex = 0;
                    for (int i = 0; i < installed.Count; i++)
                    {
                        string file = installed[i];
                        CmbActiveShader.Items.Add(new ComboBoxItem { Content = Path.GetFileNameWithoutExtension(file), Tag = file });
                        if (string.Equals(file, _config.ActiveShaderPack, StringComparison.OrdinalIgnoreCase))
                            selectedIndex = i + 1;
                    }

                    CmbActiveShader.SelectedIndex = selectedIndex;
                    // When the saved shader is no longer installed, the config is reset to no
                    // shader and saved, so later launches do not refer to a missing pack.
                    if (selectedIndex == 0 && !string.IsNullOrEmpty(_config.ActiveShaderPack))
                    {
                        // Seçili shader yok/silindi → kapalı moda çek
                        _config.ActiveShaderPack = string.Empty;
                        ConfigService.SaveConfig(_config);
                    }
                }

                if (TxtIrisHint != null)
                {
                    if (irisActive)
                    {
                        TxtIrisHint.Text = string.IsNullOrWhiteSpace(_config.ActiveShaderPack)
                            ? "✓ Iris Shaders aktif — aşağıdan tek tıkla shader kurup seçebilirsin."
                            : "✓ Iris aktif · Seçili shader: " + Path.GetFileNameWithoutExtension(_config.ActiveShaderPack);
                        TxtIrisHint.Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e));
                    }
                    else
                    {
                        TxtIrisHint.Text = "Shader kullanmak için Iris Shaders gerekir (aşağıdan 'Kur & Seç' tıklayınca otomatik kurulur).";
                        TxtIrisHint.Foreground = new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b));
                    }
                }

                UpdateHomePerformanceBadge();
            }
            finally
            {
                _isUpdatingPerfUi = false;
            }
        }

        /// <summary>
        /// Builds the home page's one-line summary from the active core mod count, allocated RAM
        /// and active shader. It reads BoostModItems as last refreshed, without going back to disk.
        /// </summary>
        private void UpdateHomePerformanceBadge()
        {
            if (_config == null || TxtHomePerfSummary == null) return;

            int coreTotal = 0, coreActive = 0;
            foreach (var mod in BoostModItems)
            {
                if (mod.IsCoreFps)
                {
                    coreTotal++;
                    if (mod.IsInstalled && mod.IsEnabled) coreActive++;
                }
            }

            string shaderText = string.IsNullOrWhiteSpace(_config.ActiveShaderPack)
                ? "Shader: Kapalı" 
                : ("Shader: " + Path.GetFileNameWithoutExtension(_config.ActiveShaderPack));
            // Shader text longer than 26 characters is cut to its first 25 plus an ellipsis,
            // keeping it at 26 characters.
            if (shaderText.Length > 26) shaderText = shaderText.Substring(0, 25) + "…";

            // Boost shows as active over total, e.g. "3/5", or as off when none are active.
            string boostText = coreActive > 0 ? $"FPS Boost: {coreActive}/{coreTotal}" : "FPS Boost: Kapalı";
            TxtHomePerfSummary.Text = $"{boostText}  ·  {_config.AllocatedRamGb} GB RAM  ·  {shaderText}";

            if (HomePerfDot != null)
            {
                HomePerfDot.Fill = coreActive > 0
                    ? new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e))
                    : new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b));
            }
        }

        /// <summary>
        /// Applies one of two fixed brush sets to a profile button, one for the selected profile
        /// and one for the rest.
        /// </summary>
        private static void HighlightProfileButton(Button btn, bool active)
        {
            if (btn == null) return;
            btn.Background = active
                ? new SolidColorBrush(Color.FromRgb(0x11, 0x29, 0x22))
                : new SolidColorBrush(Color.FromRgb(0x16, 0x18, 0x22));
            btn.BorderBrush = active
                ? new SolidColorBrush(Color.FromRgb(0x00, 0xe5, 0x99))
                : new SolidColorBrush(Color.FromRgb(0x25, 0x29, 0x38));
            btn.Foreground = active
                ? new SolidColorBrush(Color.FromRgb(0x00, 0xff, 0x88))
                : new SolidColorBrush(Color.FromRgb(0xa1, 0xa8, 0xb8));
        }

        private void HomePerfPill_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BtnNavPerformance_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Applies the detected RAM recommendation and profile, saves, and moves the slider with
        /// _isInitializingUi raised so the slider's handler does not save again.
        /// </summary>
        private void BtnApplySmartPreset_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;

            _config.AllocatedRamGb = _hardwareInfo.RecommendedRamGb;
            _config.PerformanceProfile = _hardwareInfo.RecommendedProfile;
            ConfigService.SaveConfig(_config);

            // The flag is held only around the slider update, then released before the performance
            // refresh.
            _isInitializingUi = true;
            if (SliderRamSettings != null)
                SliderRamSettings.Value = _config.AllocatedRamGb;
            if (TxtRamSettingsValue != null)
                TxtRamSettingsValue.Text = $"{_config.AllocatedRamGb} GB";
            _isInitializingUi = false;

            RefreshPerformanceManagerUi();

            if (TxtPerfStatusInline != null)
                TxtPerfStatusInline.Text = $"✓ Uygulandı ({_config.AllocatedRamGb} GB · {_hardwareInfo.RecommendedProfileLabel})";
            TxtStatus.Text = $"Donanıma göre önerilen ayar uygulandı: {_config.AllocatedRamGb} GB RAM · {_hardwareInfo.RecommendedProfileLabel}";
        }

        /// <summary>
        /// Applies only the recommended RAM. The flag is not raised here, so moving the slider also
        /// runs SliderRamSettings_ValueChanged, which saves the same value again and redraws the
        /// badge.
        /// </summary>
        private void BtnApplyRecommendedRam_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;
            _config.AllocatedRamGb = _hardwareInfo.RecommendedRamGb;
            ConfigService.SaveConfig(_config);

            if (SliderRamSettings != null)
                SliderRamSettings.Value = _config.AllocatedRamGb;
            if (TxtRamSettingsValue != null)
                TxtRamSettingsValue.Text = $"{_config.AllocatedRamGb} GB";

            UpdateHomePerformanceBadge();
            TxtStatus.Text = $"RAM ayarı sisteminize göre önerilen {_config.AllocatedRamGb} GB olarak güncellendi.";
        }

        /// <summary>
        /// Each profile button carries its profile name in Tag; the name is saved as is and the
        /// display name for the status comes from the service.
        /// </summary>
        private void BtnProfileSelect_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;
            if (sender is Button btn && btn.Tag is string profileTag)
            {
                _config.PerformanceProfile = profileTag;
                ConfigService.SaveConfig(_config);
                RefreshPerformanceManagerUi();
                TxtStatus.Text = $"Performans profili '{PerformanceOptimizerService.GetProfileDisplayName(profileTag)}' olarak ayarlandı.";
            }
        }

        /// <summary>
        /// Turns on Fabric and Fabric API, then goes through every core boost mod in order: enabled
        /// ones count as installed, disabled ones are toggled on, missing ones are downloaded. The
        /// button is restored in finally whatever happens.
        /// </summary>
        private async void BtnInstallFpsPack_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null || BtnInstallFpsPack == null) return;

            BtnInstallFpsPack.IsEnabled = false;
            BtnInstallFpsPack.Content = "Kuruluyor...";
            int installed = 0;
            int failed = 0;

            try
            {
                // Ön ayar: performans optimizasyon altyapısı (Fabric + Fabric API) desteklenen profille devreye sokulur
                _config.EnableFabricModLoader = true;
                // Fabric settings are saved before any download, so they stay enabled even if the
                // loop fails part way.
                _config.AutoInstallFabricApi = true;
                ConfigService.SaveConfig(_config);

                var targets = new List<CuratedBoostMod>();
                foreach (var mod in BoostModItems)
                {
                    if (mod.IsCoreFps) targets.Add(mod);
                }

                for (int i = 0; i < targets.Count; i++)
                {
                    var mod = targets[i];
                    // The launch bar is reused as progress: with four mods, step 1 gives 25 → 15
                    // and step 4 gives 100 → 90, clamped to 5–95 until the final 100.
                    int progress = (int)((i + 1) * 100.0 / targets.Count);
                    LaunchProgressBar.Value = Math.Clamp(progress - 10, 5, 95);
                    TxtStatus.Text = $"FPS Boost kuruluyor ({i + 1}/{targets.Count}): {mod.Title}...";

                    // A disabled install is counted as installed after it is toggled on; only a
                    // failed download adds to failed.
                    if (mod.IsInstalled && !mod.IsEnabled)
                    {
                        _perfService.ToggleCuratedMod(mod);
                        installed++;
                    }
                    else if (mod.IsInstalled && mod.IsEnabled)
                    {
                        installed++;
                    }
                    else
                    {
                        bool ok = await _perfService.InstallCuratedModAsync(mod, _config.GameDirectory);
                        if (ok) installed++;
                        else failed++;
                    }
                }

                LaunchProgressBar.Value = 100;
                RefreshInstalledList();
                RefreshPerformanceManagerUi();

                TxtStatus.Text = failed == 0
                    ? $"✓ FPS Boost Paketi hazır! ({installed}/{targets.Count} mod aktif)"
                    : $"FPS Boost tamamlandı: {installed} kuruldu, {failed} mod indirilemedi.";
                if (TxtPerfStatusInline != null)
                    TxtPerfStatusInline.Text = failed == 0 ? "✓ FPS Paketi hazır" : $"⚠ {failed} mod kurulamadı";
            }
            finally
            {
                // Restoring the button in finally keeps it usable even when a download throws.
                BtnInstallFpsPack.Content = "⚡ Paket Kur";
                BtnInstallFpsPack.IsEnabled = true;
            }
        }

        /// <summary>
        /// Toggles all installed core boost mods together. If any is active, every active one is
        /// turned off; otherwise every disabled one is turned on.
        /// </summary>
        private void BtnToggleAllFpsPack_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;

            // The decision is made from the state before any toggle, so the second loop does not
            // flip its own choice half way.
            bool anyActive = false;
            foreach (var mod in BoostModItems)
            {
                if (mod.IsCoreFps && mod.IsInstalled && mod.IsEnabled) { anyActive = true; break; }
            }

            // Sadece kurulu temel FPS modlarını aç/kapa
            foreach (var mod in BoostModItems)
            {
                // Mods that are not core or not installed are never touched.
                if (!mod.IsCoreFps || !mod.IsInstalled) continue;
                if (anyActive && mod.IsEnabled) _perfService.ToggleCuratedMod(mod);
                else if (!anyActive && !mod.IsEnabled) _perfService.ToggleCuratedMod(mod);
            }

            RefreshInstalledList();
            RefreshPerformanceManagerUi();
            TxtStatus.Text = anyActive
                ? "FPS Boost modları geçici olarak devre dışı bırakıldı."
                : "✓ Tüm FPS Boost modları yeniden aktifleştirildi!";
        }

        /// <summary>
        /// For a missing mod, the button downloads it; for an installed one, it toggles enabled.
        /// Both paths refresh the installed list and the performance tab afterwards.
        /// </summary>
        private async void BtnBoostModAction_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;
            if (sender is Button btn && btn.Tag is CuratedBoostMod mod)
            {
                if (!mod.IsInstalled)
                {
                    TxtStatus.Text = $"{mod.Title} (Fabric 1.21.4) Modrinth üzerinden indiriliyor...";
                    bool success = await _perfService.InstallCuratedModAsync(mod, _config.GameDirectory);
                    RefreshInstalledList();
                    RefreshPerformanceManagerUi();
                    TxtStatus.Text = success
                        ? $"✓ {mod.Title} başarıyla kuruldu!"
                        : $"{mod.Title} indirilemedi. İnternet bağlantınızı kontrol edin.";
                }
                else
                {
                    _perfService.ToggleCuratedMod(mod);
                    RefreshInstalledList();
                    RefreshPerformanceManagerUi();
                    TxtStatus.Text = mod.IsEnabled
                        ? $"✓ {mod.Title} aktifleştirildi."
                        : $"{mod.Title} devre dışı bırakıldı.";
                }
            }
        }

        /// <summary>
        /// Stores the chosen shader file, with an empty Tag meaning no shader, and writes it into
        /// Iris's configuration in the game directory.
        /// </summary>
        private void CmbActiveShader_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns during RefreshPerformanceManagerUi's rebuild of the combo, so clearing and
            // reselecting items does not save anything.
            if (_isUpdatingPerfUi || _config == null || CmbActiveShader == null) return;
            if (CmbActiveShader.SelectedItem is not ComboBoxItem item) return;

            string selectedShaderFile = item.Tag?.ToString() ?? string.Empty;
            _config.ActiveShaderPack = selectedShaderFile;
            ConfigService.SaveConfig(_config);

            // The Iris config file is updated here as well as the launcher config, so the game
            // opens with the same shader the combo shows.
            PerformanceOptimizerService.ApplyIrisShaderConfig(_config.GameDirectory, selectedShaderFile);
            RefreshPerformanceManagerUi();
            TxtStatus.Text = string.IsNullOrWhiteSpace(selectedShaderFile)
                ? "Shader paketi kapatıldı (maksimum FPS modu)."
                : $"✓ Aktif shader ayarlandı: {Path.GetFileNameWithoutExtension(selectedShaderFile)}";
        }

        /// <summary>
        /// Makes sure Sodium and Iris are installed and enabled, then uses the shader's installed
        /// file or downloads it, and makes that file the active shader in both the launcher config
        /// and Iris's configuration.
        /// </summary>
        private async void BtnShaderPresetAction_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;
            if (sender is Button btn && btn.Tag is CuratedShaderPack shader)
            {
                // Sodium & Iris Shaders ön gereksinimini kontrol et ve aktif et
                var requiredMods = new[] { "sodium", "iris" };
                // A required mod that is missing from BoostModItems is skipped; download results
                // for the required mods are not checked before the shader step.
                foreach (string reqSlug in requiredMods)
                {
                    var req = BoostModItems.FirstOrDefault(m => m.Slug == reqSlug);
                    if (req != null)
                    {
                        if (!req.IsInstalled)
                        {
                            TxtStatus.Text = $"Shader motoru kuruluyor: {req.Title}...";
                            await _perfService.InstallCuratedModAsync(req, _config.GameDirectory);
                        }
                        else if (!req.IsEnabled)
                        {
                            _perfService.ToggleCuratedMod(req);
                        }
                    }
                }

                // An installed shader with no recorded file name is treated as not installed and
                // downloaded again.
                string? resultFile = shader.IsInstalled ? shader.InstalledFileName : null;
                if (string.IsNullOrWhiteSpace(resultFile))
                {
                    TxtStatus.Text = $"{shader.Title} indiriliyor...";
                    resultFile = await _perfService.InstallCuratedShaderAsync(shader, _config.GameDirectory);
                }

                // The download returns the stored file name, or blank on failure; only a non-blank
                // result becomes the active shader.
                if (!string.IsNullOrWhiteSpace(resultFile))
                {
                    _config.ActiveShaderPack = resultFile;
                    ConfigService.SaveConfig(_config);
                    PerformanceOptimizerService.ApplyIrisShaderConfig(_config.GameDirectory, resultFile);
                    RefreshInstalledList();
                    RefreshPerformanceManagerUi();
                    TxtStatus.Text = $"✓ {shader.Title} kuruldu ve aktif shader olarak ayarlandı!";
                }
                else
                {
                    RefreshPerformanceManagerUi();
                    TxtStatus.Text = $"{shader.Title} indirilemedi. Lütfen tekrar deneyin.";
                }
            }
        }

        private void BtnOpenShaderFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_config == null) return;
            string shaderPath = Path.Combine(_config.GameDirectory, "shaderpacks");
            // The folder is created outside the try, so a failure to create it throws out of the
            // handler, while a failure to open it is ignored.
            Directory.CreateDirectory(shaderPath);
            try
            {
                Process.Start(new ProcessStartInfo { FileName = shaderPath, UseShellExecute = true });
            }
            catch { }
        }
     

        // ==========================================
        // Pencere kontrol tuş bloğu işlemleri
        // ==========================================
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window has a custom title bar; a left press starts a system drag of the whole
            // window.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Closing from the title bar exits the application directly after releasing the tray icon
        /// and services, rather than hiding to the tray.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            DisposeTrayIcon();
            _activityTracker.Dispose();
            _localAuthServer.Dispose();
            _rpcService.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
    }
}
