/*
 * Prepares and starts a Minecraft 1.21.4 Java client on Windows, with optional Fabric mod support.
 * LaunchAsync runs every step in a fixed order. It finds Java 21 and fetches the version JSON and
 * client jar when they are missing. It resolves libraries and assets, copying from the standard
 * .minecraft folder before downloading in parallel. It may install the Fabric loader and mods,
 * then obtains session and join tokens, sizes the heap and builds one command line. Each launch
 * extracts natives into its own run-* folder, deleted on early failure or after the game exits. A
 * static HttpClient serves all downloads, and a poller over the Windows TCP table can close the
 * game once it leaves its server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Compression;
using QuanoRia.Models;

namespace QuanoRia.Services
{
    public class MinecraftLaunchService
    {
        /// <summary>
        /// Carries a percentage and status text. Handlers can run on thread-pool threads, because
        /// the parallel download workers raise this event from inside Task.Run.
        /// </summary>
        public event Action<int, string>? ProgressChanged;
        /// <summary>
        /// Like ProgressChanged, this event is also raised from download workers and from the
        /// background disconnect monitor, not only from the calling thread.
        /// </summary>
        public event Action<string>? LogMessage;
        /// <summary>
        /// Raised only after the process has survived the two-second early-exit check and the exit
        /// handler has been attached.
        /// </summary>
        public event Action<int, string>? GameStarted; // (PID, Username)
        /// <summary>
        /// Raised from the Process.Exited handler, which runs on a thread-pool thread rather than
        /// the thread that called LaunchAsync.
        /// </summary>
        public event Action<int, string>? GameExited;  // (PID, Username)
        /// <summary>
        /// Raised when session registration hands back a new token, so the caller can store it in
        /// place of the token it passed in.
        /// </summary>
        public event Action<string, string>? TokenUpgraded; // (username, token)

        /// <summary>
        /// Shared by every download in the class, so pooled connections are reused across launches
        /// and across the many parallel asset and library requests.
        /// </summary>
        private static readonly HttpClient HttpClient;

        static MinecraftLaunchService()
        {
            // Pooled connections are recycled every two minutes, so long-running sessions pick up
            // DNS changes. Up to 32 sockets per host covers the download semaphores of 16, 24 and
            // 8 without queueing in the pool.
            HttpClient = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 32
            })
            {
                // The 30-second limit covers the whole request, including reading the body in
                // GetByteArrayAsync, so the client jar download must also finish within it.
                Timeout = TimeSpan.FromSeconds(30)
            };
            // Sent on every request from this client, including the manifest, library, asset and
            // mod downloads.
            HttpClient.DefaultRequestHeaders.Add("User-Agent", "PelsatroMC-Launcher/1.0");
        }

        /// <summary>
        /// Returns true only when Java started and was still running two seconds later; every other
        /// path returns false. Exceptions are caught, logged and shown in a message box.
        /// activeInstanceCount is the number of games the caller already has open. At zero, stale
        /// natives folders are cleaned and the heap is not capped; above zero, cleanup is skipped
        /// and RAM may be reduced.
        /// </summary>
        public async Task<bool> LaunchAsync(UserProfile user, LauncherConfig config, int activeInstanceCount = 0)
        {
            // Declared outside the try so the catch block can delete this launch's natives folder,
            // whatever step failed. It stays null if the failure came before the folder was
            // created, and the delete helper ignores null.
            string? instanceNativesDir = null;
            try
            {
                var gameDir = config.GameDirectory;
                // The version folder, jar and JSON names are fixed to 1.21.4, matching the id
                // looked up in the manifest by DownloadVersionAsync.
                var versionDir = Path.Combine(gameDir, "versions", "1.21.4");
                var clientJar = Path.Combine(versionDir, "1.21.4.jar");
                var clientJson = Path.Combine(versionDir, "1.21.4.json");
                var assetsDir = Path.Combine(gameDir, "assets");
                var librariesDir = Path.Combine(gameDir, "libraries");
                var nativesRootDir = Path.Combine(versionDir, "natives");
                // CreateDirectory does nothing when the folder exists, so these calls are safe on
                // every launch.
                Directory.CreateDirectory(versionDir);
                Directory.CreateDirectory(assetsDir);
                Directory.CreateDirectory(librariesDir);
                Directory.CreateDirectory(nativesRootDir);

                // Launcher açılışında bırakılmış olabilecek eski çalışma dizinlerini (run-*)
                // yalnızca başka oyun çalışmıyorken temizle.
                if (activeInstanceCount == 0)
                {
                    // Deletion errors are swallowed per folder, so a folder still locked by a
                    // leftover Java process stays behind without stopping the rest of the launch.
                    CleanupStaleNativeDirs(nativesRootDir);
                }

                // EŞZAMANLI ÇALIŞTIRMALARDA NATIVE DLL ÇAKIŞMASINI ÖNLEMEK İÇİN:
                // Her başlatma kendi native çıkarma kök dizinini (run-<random> altında) kullanır.
                // Bu dizin oyun KAPANANA KADAR kilitli kalır; bu yüzden oyun bitince silinir.
                instanceNativesDir = Path.Combine(nativesRootDir, "run-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                // Eight hex characters of a new GUID give about four billion possible names, which
                // keeps concurrent launches from picking the same folder.
                Directory.CreateDirectory(instanceNativesDir);
                // This folder is passed below as java.library.path and as the JNA, LWJGL and Netty
                // extraction directories, so every native library of this game lands in one place.
                var nativesDir = instanceNativesDir;

                // 1. Java 21 Kontrolü
                ProgressChanged?.Invoke(5, "Java 21 runtime kontrol ediliyor...");
                // Returns an empty string, not null, when no Java of major version 21 or higher is
                // found. A custom path is returned as is if the file exists.
                string javaPath = ResolveJava21Path(config.CustomJavaPath);
                if (string.IsNullOrEmpty(javaPath))
                {
                    // Blocks until the user answers. The launch ends with false whichever button
                    // is chosen; Yes only opens the download page first.
                    var res = MessageBox.Show(
                        "Minecraft 1.21.4 çalıştırmak için Java 21 gereklidir.\n\n" +
                        "Sisteminizde Java 21 bulunamadı.\n\nResmi Adoptium Java 21 indirme sayfası açılsın mı?",
                        "Java 21 Gerekli",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (res == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // With UseShellExecute, the URL is opened by the default browser. A
                            // failure here is ignored because the launch is already being
                            // abandoned.
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "https://adoptium.net/temurin/releases/?version=21",
                                UseShellExecute = true
                            });
                        }
                        catch { }
                    }
                    LogMessage?.Invoke("Java 21 bulunamadı.");
                    return false;
                }
                LogMessage?.Invoke($"Kullanılan Java: {javaPath}");

                // 2. İstemci JAR ve JSON 1.21.4 İndir
                if (!File.Exists(clientJar) || !File.Exists(clientJson) || new FileInfo(clientJar).Length < 5000000)
                {
                    // This branch runs when the jar or JSON is missing, or the jar is under
                    // 5,000,000 bytes, so a truncated jar is downloaded again.
                    ProgressChanged?.Invoke(15, "Minecraft 1.21.4 dosyaları hazırlanıyor...");
                    // Overwrites both the version JSON and the client jar; on false the launch
                    // stops before any library or asset work.
                    if (!await DownloadVersionAsync(clientJson, clientJar))
                    {
                        LogMessage?.Invoke("Minecraft 1.21.4 dosyaları indirilemedi.");
                        return false;
                    }
                }
                else
                {
                    // An existing jar is accepted on its size alone; its contents are not checked
                    // against any hash.
                    ProgressChanged?.Invoke(20, "1.21.4 istemci dosyaları doğrulandı.");
                }

                // 3. Kütüphaneleri İndir
                ProgressChanged?.Invoke(30, "Minecraft kütüphaneleri kontrol ediliyor...");
                // Returns the expected jar paths even when some downloads failed. BuildClassPath
                // later drops paths whose files do not exist.
                var libraryJars = await EnsureLibrariesAsync(clientJson, librariesDir);

                // 4. Assets İndir
                ProgressChanged?.Invoke(50, "Oyun dokuları ve kaynakları kontrol ediliyor...");
                // Returns the index id from the version JSON, or the built-in default id when the
                // JSON or its assetIndex entry cannot be read.
                var assetIndexId = await EnsureAssetsAndObjectsAsync(clientJson, assetsDir);

                // 5. Fabric Mod Loader & Mod Desteği Hazırlığı
                string mainClass = "net.minecraft.client.main.Main";
                // Stays empty for a vanilla launch. When Fabric succeeds, it gets the profile's
                // JVM flags plus a trailing space.
                string fabricJvmFlags = "";
                var modsDir = Path.Combine(gameDir, "mods");
                // Created even for vanilla launches, so the mods folder always exists for the mod
                // installers below.
                Directory.CreateDirectory(modsDir);

                if (config.EnableFabricModLoader)
                {
                    ProgressChanged?.Invoke(70, "Fabric Mod Loader & Mod desteği hazırlanıyor...");
                    // On failure it returns the vanilla main class, empty flags and whatever jar
                    // paths it collected, and the launch continues as vanilla.
                    var (success, fabricMainClass, fabricJvmFlagsRaw, fabricJars) = await EnsureFabricLoaderAsync(
                        gameDir,
                        librariesDir,
                        config.FabricLoaderVersion ?? "0.16.10");

                    if (success)
                    {
                        // Replaced by the profile's main class, or the Knot client fallback when
                        // the profile has none.
                        mainClass = fabricMainClass;
                        // The trailing space lets the flags sit directly in front of -Xms in the
                        // command line.
                        fabricJvmFlags = fabricJvmFlagsRaw + " ";

                        // Çakışan orijinal ASM kütüphanelerini classpath'ten kaldır (daha güncel olanları Fabric Loader getirecek)
                        libraryJars.RemoveAll(j => j.Replace('/', '\\').Contains("\\org\\ow2\\asm\\"));
                        // The ASM filter above runs before this AddRange, so only the game's own
                        // ASM jars are removed and the loader's newer ones stay. Separators are
                        // normalised to backslashes first, so paths written with either separator
                        // match.
                        libraryJars.AddRange(fabricJars);

                        LogMessage?.Invoke($"Fabric Mod Loader ({config.FabricLoaderVersion}) aktif. Modlar yüklenebilir.");

                        if (config.AutoInstallFabricApi)
                        {
                            // Skipped when any jar whose name contains fabric-api already sits in
                            // the mods folder, whatever its version.
                            await EnsureFabricApiAsync(modsDir);
                        }

                        if (config.AutoInstallPelsatroHud)
                        {
                            // Runs synchronously: the embedded jar is read from the assembly and
                            // written only when it differs from the file on disk.
                            EnsurePelsatroHud(modsDir);
                        }

                        if (config.AutoInstallPelsatroChat)
                        {
                            // Also deletes any active pelsatro-chat-*.jar files before installing
                            // the message mod, unless a disabled copy exists.
                            EnsurePelsatroMessage(modsDir);
                        }
                    }
                    else
                    {
                        // libraryJars, mainClass and the empty Fabric flags are left as they were,
                        // so the command line is the vanilla one.
                        LogMessage?.Invoke("Fabric Loader yüklenemedi, vanilla olarak devam ediliyor.");
                    }
                }

                // 6. Classpath & Natives çıkarma ardından JVM parametrelerini oluştur
                ProgressChanged?.Invoke(85, "Classpath ve JVM parametreleri oluşturuluyor...");
                // Library jars come first, separated by semicolons, and the client jar is always
                // last.
                string classpath = BuildClassPath(libraryJars, clientJar);

                // --- AKILLI RAM AYARLAMASI ---
                // Çok sayıda örnek beraber başlatılırsa, bilgisayarı belleksiz bırakmamak için
                // bellek gerektiğinde otomatik olarak düşürülür. Tek örnek açılınca etkisi yok.
                int ramMb = Math.Max(1024, config.AllocatedRamGb * 1024);
                // ramMb is at least 1024 MB even when AllocatedRamGb is zero or negative. It is
                // only capped when other games are already running; a single launch keeps the
                // configured value.
                if (activeInstanceCount > 0)
                {
                    // TotalAvailableMemoryBytes is the memory the runtime considers available to
                    // this process, normally the machine's physical memory or a container limit.
                    // Here it is converted to MB.
                    long totalAvailableMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
                    // A zero reading skips the cap entirely, leaving the configured amount.
                    if (totalAvailableMb > 0)
                    {
                        // 20 GB ve altı sistemlerde en fazla 4 GB, üzeri sistemlerde en fazla 6 GB tahsis edilir.
                        long maxRamLimit = totalAvailableMb <= 20480 ? 4096 : 6144;

                        // 2.5 GB dışındaki kullanılabilir bellek açık örnek sayısıyla (+1) paylaştırılır.
                        // En az 1.5 GB garanti edilir.
                        long perInstanceRam = Math.Clamp((totalAvailableMb - 2560) / (activeInstanceCount + 1), 1536, maxRamLimit);

                        // Example: 16,384 MB available with 2 games open gives (16,384 − 2,560) /
                        // 3 = 4,608. That is clamped to 4,096 because the machine has no more than
                        // 20,480 MB, so a configured 8,192 drops to 4,096. The cap only lowers
                        // ramMb, never raises it. The 1,536 floor applies even when that exceeds
                        // the real memory left.
                        if (ramMb > perInstanceRam)
                        {
                            // The cast is safe because perInstanceRam is at most 6,144 after the
                            // clamp.
                            ramMb = (int)perInstanceRam;
                            LogMessage?.Invoke($"Çoklu oyun ({activeInstanceCount + 1}. pencere): Bellek güvenli olarak {ramMb} MB ayarlandı.");
                        }
                    }
                }
                // A blank username falls back to a fixed name, which also feeds the offline UUID
                // derived on the next line.
                string username = string.IsNullOrWhiteSpace(user.Username) ? "PelsatroPlayer" : user.Username;
                // Without a stored UUID, one is derived from the username, so the same name always
                // maps to the same UUID.
                string uuid = string.IsNullOrWhiteSpace(user.Uuid) ? SavedAccount.CreateOfflineUuid(username) : user.Uuid;
                // A "0" placeholder is used when the profile has no token, so the command line
                // always has a value after --accessToken.
                string launcherToken = string.IsNullOrWhiteSpace(user.AccessToken) ? "0" : user.AccessToken;

                // gameAccessToken is what the game receives. It starts as the launcher token, may
                // be replaced by a fresh session token, and is finally replaced by a join token if
                // one is issued.
                string gameAccessToken = launcherToken;

                // Önce oyun oturumu kaydedilir, ardından istemci tek kullanımlık join_token ile giriş yapar.
                ProgressChanged?.Invoke(90, "Pelsatro Auth (PC) oturumu ve join_token doğrulanıyor...");
                // Registration must happen before the join-token request, because the join request
                // is made with the token registration may return.
                var (sessionRegistered, sessionToken, returnedUuid, regStatus) = await PelsatroAuthService.RegisterGameSessionAsync(username, launcherToken, user.Email);
                if (sessionRegistered)
                {
                    if (!string.IsNullOrWhiteSpace(sessionToken))
                    {
                        // From here on the upgraded session token is used for the join-token
                        // request as well as the game.
                        launcherToken = sessionToken;
                        gameAccessToken = launcherToken;
                        TokenUpgraded?.Invoke(username, sessionToken);
                    }
                    if (!string.IsNullOrWhiteSpace(returnedUuid))
                    {
                        // A UUID returned by the server takes precedence over the profile's stored
                        // or derived one.
                        uuid = returnedUuid;
                    }

                    // Asked for with 120 as the last argument. The TTL that comes back is only
                    // logged, in seconds.
                    var (joinIssued, joinToken, joinUuid, joinTtl, _) = await PelsatroAuthService.IssueJoinTokenAsync(username, launcherToken, user.Email, 120);
                    if (joinIssued && !string.IsNullOrWhiteSpace(joinToken))
                    {
                        // Only the game gets the join token; launcherToken stays the session
                        // token, which is the one reported through TokenUpgraded.
                        gameAccessToken = joinToken;
                        if (!string.IsNullOrWhiteSpace(joinUuid))
                        {
                            uuid = joinUuid;
                        }
                        LogMessage?.Invoke($"Tek kullanımlık PC join_token alındı (TTL: {joinTtl}sn).");
                    }
                }
                else
                {
                    // A failed registration does not stop the launch by itself. The user is asked
                    // to confirm only when auto-connect is on.
                    LogMessage?.Invoke($"Uyarı: PelsatroAuth oturumu oluşturulamadı ({regStatus}).");
                    if (config.AutoConnectServer)
                    {
                        var errRes = MessageBox.Show(
                            $"'{username}' hesabı için sunucu doğrulama oturumu oluşturulamadı:\n{regStatus}\n\n" +
                            "Bu hesapla sunucuya bağlanabilmek için Hesaplarım menüsünden PelsatroID ile yeniden giriş yapmanız gerekebilir.\n\n" +
                            "Yine de oyunu başlatmak ister misiniz?",
                            "PelsatroAuth Oturum Uyarısı",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        if (errRes != MessageBoxResult.Yes)
                        {
                            // This early return bypasses the catch block, so the natives folder
                            // has to be removed here.
                            TryDeleteDirectoryQuietly(instanceNativesDir);
                            return false;
                        }
                    }
                }

                // Bağlanacak sunucu IP'si (ayarlanmamışsa varsayılan adres)
                string connectIp = !string.IsNullOrWhiteSpace(config.ConnectServerIp) ? config.ConnectServerIp : "203.0.113.10";

                // SHADER CONFIG SYNC: Çalıştırmadan önce Iris video ayarları dosyasını seçili shader'a sabitle.
                if (config.EnableFabricModLoader)
                {
                    // Runs whenever Fabric is enabled in the config, even if loading Fabric failed
                    // above.
                    PerformanceOptimizerService.ApplyIrisShaderConfig(gameDir, config.ActiveShaderPack);
                }

                // Özel JVM argümanları bir GC seçiyorsa (-XX:+Use...) profil bayrakları eklenmez.
                string customJvmFlags = string.IsNullOrWhiteSpace(config.CustomJvmArguments) ? "" : config.CustomJvmArguments.Trim() + " ";
                // Any custom argument containing -XX:+Use (case-insensitive) drops all profile
                // flags. For example, -XX:+UseZGC prevents a second collector being selected next
                // to the profile's choice. Other -XX:+Use options, such as
                // -XX:+UseStringDeduplication, trigger the same skip.
                string baselineFlags = customJvmFlags.Contains("-XX:+Use", StringComparison.OrdinalIgnoreCase)
                    ? ""
                    : PerformanceOptimizerService.GetJvmFlagsForProfile(config.PerformanceProfile, ramMb);

                string extraArgs = "";
                // Fullscreen takes precedence; width and height are passed only in windowed mode
                // and only when both are positive.
                if (config.IsFullScreen)
                {
                    extraArgs += " --fullscreen";
                }
                else if (config.ResolutionWidth > 0 && config.ResolutionHeight > 0)
                {
                    extraArgs += $" --width {config.ResolutionWidth} --height {config.ResolutionHeight}";
                }

                if (config.AutoConnectServer)
                {
                    // Tells the game to join host:port directly after start-up, using the fallback
                    // address when no IP is configured.
                    extraArgs += $" --quickPlayMultiplayer {connectIp}:{config.ServerPort}";
                }

                // Profile flags come first, then custom flags, then Fabric flags, then -Xms512M
                // and the computed -Xmx. On HotSpot the last -Xmx wins, so the computed heap
                // overrides any -Xmx in the custom arguments. Paths and the username are quoted
                // because they may contain spaces. The token is passed both as a system property
                // and as --accessToken.
                string jvmArgs =
                    $"{baselineFlags}{customJvmFlags}{fabricJvmFlags}-Xms512M -Xmx{ramMb}M " +
                    $"-Djava.library.path=\"{nativesDir}\" " +
                    $"-Djna.tmpdir=\"{nativesDir}\" " +
                    $"-Dorg.lwjgl.system.SharedLibraryExtractPath=\"{nativesDir}\" " +
                    $"-Dio.netty.native.workdir=\"{nativesDir}\" " +
                    $"-Dminecraft.launcher.brand=PelsatroMC -Dminecraft.launcher.version={LauncherUpdateService.GetCurrentVersionString()} " +
                    $"-Dpelsatro.platform=pc -Dpelsatro.joinToken={gameAccessToken} " +
                    $"-cp \"{classpath}\" {mainClass} " +
                    $"--username \"{username}\" " +
                    $"--version 1.21.4 " +
                    $"--gameDir \"{gameDir}\" " +
                    $"--assetsDir \"{assetsDir}\" " +
                    $"--assetIndex {assetIndexId} " +
                    $"--uuid {uuid} " +
                    $"--accessToken {gameAccessToken} " +
                    $"--userType mojang " +
                    $"--versionType release" +
                    extraArgs;

                if (config.AutoConnectServer)
                {
                    ProgressChanged?.Invoke(95, $"{config.ServerIp} sunucusuna bağlanılıyor ({username})...");
                }
                else
                {
                    ProgressChanged?.Invoke(95, $"Minecraft başlatılıyor ({username})...");
                }

                // 7. Minecraft'ı Başlat
                var psi = new ProcessStartInfo
                {
                    FileName = javaPath,
                    Arguments = jvmArgs,
                    WorkingDirectory = gameDir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                LogMessage?.Invoke($"Minecraft 1.21.4 başlatılıyor ({username})...");

                // Process.Start can return null; the method then falls through to the final return
                // false.
                var process = Process.Start(psi);
                if (process != null)
                {
                    // The PID and username are copied into locals so the exit handler and events
                    // keep working after the Process object is disposed.
                    int pid = process.Id;
                    string launchedUsername = username;
                    // Bu oyunun kendi native dizini.
                    string launchedNativesDir = instanceNativesDir;

                    // The lock is needed because ErrorDataReceived fires on thread-pool threads
                    // while the early-exit check reads the buffer. Appending stops once 4,096
                    // characters are reached, so one last line may push it slightly past that.
                    var errorBuffer = new StringBuilder();
                    process.ErrorDataReceived += (s, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                        {
                            lock (errorBuffer)
                            {
                                if (errorBuffer.Length < 4096)
                                {
                                    errorBuffer.AppendLine(e.Data);
                                }
                            }
                        }
                    };
                    // The handler does nothing, but the output is still read asynchronously so the
                    // game never blocks on a full stdout pipe.
                    process.OutputDataReceived += (s, e) =>
                    {
                    };

                    // Both readers start only after the handlers are attached, and both redirected
                    // streams must be drained for the child to keep running.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // 2 saniye içinde çökerse hatayı tespit et ve kullanıcıya göster
                    bool exitedEarly = false;
                    try
                    {
                        // The two-second wait runs on a pool thread so the calling thread is not
                        // blocked. A game that exits later than this counts as a successful
                        // launch.
                        await Task.Run(() =>
                        {
                            Thread.Sleep(2000);
                            if (process.HasExited)
                            {
                                exitedEarly = true;
                            }
                        });
                    }
                    catch 
                    { 
                    }

                    if (exitedEarly)
                    {
                        // Oyun hiç açılamadı — bu örneğin native dizinini hemen temizle.
                        TryDeleteDirectoryQuietly(launchedNativesDir);

                        string errorDetail;
                        lock (errorBuffer)
                        {
                            // Holds whatever stderr lines the asynchronous reader had delivered by
                            // now. An empty buffer gives a generic message instead.
                            errorDetail = errorBuffer.Length > 0 ? errorBuffer.ToString().Trim() : "Java beklenmedik şekilde kapandı.";
                        }
                        // Disposed before the blocking message box, since nothing else will use
                        // this process object.
                        process.Dispose();
                        LogMessage?.Invoke($"Başlatma Hatası: {errorDetail}");
                        MessageBox.Show($"Minecraft başlatılamadı:\n\n{errorDetail}", "Java Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    else
                    {
                        // Oyun açıldı — kapandığında olayı bildir ve native dizinini temizle.
                        try
                        {
                            // Exited is raised only when EnableRaisingEvents is set.
                            process.EnableRaisingEvents = true;
                            process.Exited += (s, e) =>
                            {
                                // Fires on a thread-pool thread, before the process object is
                                // disposed and before the folder is removed.
                                GameExited?.Invoke(pid, launchedUsername);
                                process.Dispose();
                                // Dizin kilidinin kalkması için kısa bir süre bekledikten sonra sil.
                                _ = Task.Run(async () =>
                                {
                                    await Task.Delay(1500);
                                    // Runs as a fire-and-forget task. Errors, such as a DLL still
                                    // being locked, are swallowed and leave the folder for the
                                    // next stale cleanup.
                                    TryDeleteDirectoryQuietly(launchedNativesDir);
                                });
                            };
                        }
                        catch 
                        { 
                        }

                        // Raised after the exit handler is in place, so a listener always sees
                        // GameStarted for a PID before its GameExited.
                        GameStarted?.Invoke(pid, launchedUsername);
                        ProgressChanged?.Invoke(100, $"Oyun açıldı ({launchedUsername})! İyi oyunlar!");

                        if (config.CloseGameOnDisconnect)
                        {
                            // Started without awaiting; the monitor swallows its own errors and
                            // ends when the process exits or after it closes the game.
                            _ = Task.Run(() => MonitorServerDisconnectAsync(process, config.ServerPort));
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Runs for exceptions from any step; when the folder was never created,
                // instanceNativesDir is still null and the delete call does nothing.
                TryDeleteDirectoryQuietly(instanceNativesDir);
                LogMessage?.Invoke("Başlatma hatası: " + ex.Message);
                MessageBox.Show("Başlatma sırasında hata oluştu:\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Reached after a caught exception or when Process.Start returned null.
            return false;
        }

        /// <summary>
        /// Deletes every run-* subfolder of the natives root. Each deletion fails quietly on its
        /// own, so one locked folder does not stop the others, and the outer catch covers
        /// enumeration errors.
        /// </summary>
        private static void CleanupStaleNativeDirs(string nativesRootDir)
        {
            try
            {
                if (!Directory.Exists(nativesRootDir))
                {
                    return;
                }

                foreach (var dir in Directory.GetDirectories(nativesRootDir, "run-*"))
                {
                    TryDeleteDirectoryQuietly(dir);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, so .. segments are collapsed before comparing. For
        /// example, libraries\..\mods\x.jar becomes a path under mods and is rejected. The appended
        /// separator keeps a sibling such as "libraries2" from counting as inside "libraries". The
        /// comparison ignores case, as Windows paths do.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDir, string candidatePath)
        {
            string basePath = Path.GetFullPath(baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(candidatePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or blank input is ignored. The recursive delete removes everything, and any
        /// failure, such as a locked DLL or missing rights, leaves the folder in place without an
        /// error.
        /// </summary>
        private static void TryDeleteDirectoryQuietly(string? dirPath)
        {
            if (string.IsNullOrWhiteSpace(dirPath))
            {
                return;
            }

            try
            {
                if (Directory.Exists(dirPath))
                {
                    Directory.Delete(dirPath, true);
                }
            }
            catch
            {
            }
        }

        // =========================================================================
        // Ağ Bağlantı & Sunucu Çıkışı Takibi
        // =========================================================================
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            /// <summary>
            /// The field layout follows the IP Helper MIB_TCPROW_OWNER_PID row: six 32-bit values,
            /// with each port DWORD split into four bytes. State 5 means established.
            /// </summary>
            public uint state;
            public uint localAddr;
            public byte localPort1, localPort2, localPort3, localPort4;
            public uint remoteAddr;
            public byte remotePort1, remotePort2, remotePort3, remotePort4;
            public int owningPid;

            /// <summary>
            /// The API keeps the port in network byte order in the first two bytes. For example,
            /// port 25565 (0x63DD) is stored as 0x63, 0xDD, and (0x63 &lt;&lt; 8) + 0xDD gives
            /// 25565 again.
            /// </summary>
            public int RemotePort => (remotePort1 << 8) + remotePort2;
        }

        /// <summary>
        /// Called with bOrder false, since the rows are scanned in full anyway, and with the
        /// owner-PID table class so every row carries the owning process id.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

        /// <summary>
        /// AF_INET limits the table to IPv4, so a game connected over IPv6 would never be seen as
        /// connected.
        /// </summary>
        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_ALL = 5;
        /// <summary>
        /// Windows uses the state value 5 for established TCP connections.
        /// </summary>
        private const uint MIB_TCP_STATE_ESTAB = 5;

        /// <summary>
        /// Uses the usual two-call pattern: the first call with no buffer only reports the needed
        /// size. If the table grows before the second call, that call fails and this poll returns
        /// false. The monitor tolerates that because it needs two misses in a row.
        /// </summary>
        private static bool HasEstablishedTcpConnection(int pid, int targetPort)
        {
            int bufferSize = 0;
            _ = GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            if (bufferSize <= 0)
            {
                return false;
            }

            // Freed in the finally block on every path, including the early return and the match
            // return.
            IntPtr pTcpTable = Marshal.AllocHGlobal(bufferSize);
            try
            {
                if (GetExtendedTcpTable(pTcpTable, ref bufferSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) != 0)
                {
                    return false;
                }

                // The table starts with a 32-bit row count, and the rows follow at offset 4. Each
                // row is six 4-byte fields, so no padding sits between them.
                int rowCount = Marshal.ReadInt32(pTcpTable);
                IntPtr rowPtr = IntPtr.Add(pTcpTable, 4);
                int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

                // A row matches on owning PID, established state and remote port; the remote
                // address is not checked, so any established connection from the game to that port
                // counts.
                for (int i = 0; i < rowCount; i++)
                {
                    var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);
                    // Hedef porta giden ve ESTABLISHED durumundaki bağlantı mı?
                    if (row.owningPid == pid && row.state == MIB_TCP_STATE_ESTAB && row.RemotePort == targetPort)
                    {
                        return true;
                    }
                    rowPtr = IntPtr.Add(rowPtr, rowSize);
                }
            }
            catch
            {
            }
            finally
            {
                Marshal.FreeHGlobal(pTcpTable);
            }

            return false;
        }

        /// <summary>
        /// Polls every 250 ms in two phases. First it waits for four connected polls in a row
        /// (about one second) before arming. Once armed, two missed polls in a row (about half a
        /// second) close the game. If the game never connects, it only polls until exit. Any
        /// exception ends monitoring silently.
        /// </summary>
        private async Task MonitorServerDisconnectAsync(Process process, int serverPort)
        {
            // The PID is read once before the loop and reused for every table lookup.
            int pid = process.Id;
            int connectedTicks = 0;
            int disconnectedTicks = 0;
            bool hasConnectedToServer = false;

            try
            {
                while (!process.HasExited)
                {
                    await Task.Delay(250);
                    if (process.HasExited)
                    {
                        break;
                    }

                    bool isConnected = HasEstablishedTcpConnection(pid, serverPort);

                    if (!hasConnectedToServer)
                    {
                        // Henüz sunucuya bağlanmadı, giriş anını bekle
                        if (isConnected)
                        {
                            connectedTicks++;
                            // Example: connected at 250, 500, 750 and 1000 ms arms the monitor. A
                            // single miss before the fourth poll resets the count to zero.
                            if (connectedTicks >= 4)
                            {
                                hasConnectedToServer = true;
                            }
                        }
                        else
                        {
                            connectedTicks = 0;
                        }
                    }
                    else
                    {
                        // Sunucuya bağlandı, şimdi bağlantı kopuşunu dinle
                        if (!isConnected)
                        {
                            disconnectedTicks++;
                            // Example: after arming, misses at two consecutive polls trigger the
                            // close, while a miss followed by a hit resets the count.
                            if (disconnectedTicks >= 2)
                            {
                                LogMessage?.Invoke("Sunucu bağlantısı kesildi, Minecraft kapatılıyor...");
                                // The loop breaks right after this call, so the close is attempted
                                // only once.
                                TryCloseMinecraftGracefully(process);
                                break;
                            }
                        }
                        else
                        {
                            disconnectedTicks = 0;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a close request to the main window, then allows 3.5 seconds for the game to quit
        /// on its own. After that, Kill(true) ends the whole process tree. An exception anywhere
        /// also falls back to the kill.
        /// </summary>
        private static void TryCloseMinecraftGracefully(Process process)
        {
            try
            {
                if (process.HasExited)
                {
                    return;
                }

                // Önce temiz olarak ana pencereyi kapatmayı dene
                process.CloseMainWindow();

                // 3.5 saniye temiz kapanmasını bekle
                if (!process.WaitForExit(3500))
                {
                    // Checked again because the process may have finished between the timed wait
                    // and this point.
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                    }
                }
            }
            catch
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Collects candidates in a fixed order: JAVA_HOME's bin folder (javaw before java), then
        /// each subfolder's bin of the known install folders, then bare names found on PATH. It
        /// returns the first whose major version is at least 21. Each check starts a java -version
        /// process, so the scan can take several seconds.
        /// </summary>
        public static string ResolveJava21Path(string userJavaPath)
        {
            if (!string.IsNullOrEmpty(userJavaPath) && File.Exists(userJavaPath))
            {
                return userJavaPath;
            }

            // Genel sistemdeki Java dizinlerini tara
            var candidates = new List<string>();

            // 1. JAVA_HOME ortam değişkeni
            string? envJava = Environment.GetEnvironmentVariable("JAVA_HOME");
            // javaw.exe is listed before java.exe, so when both exist the windowless launcher is
            // tried first.
            if (!string.IsNullOrEmpty(envJava))
            {
                candidates.Add(Path.Combine(envJava, "bin", "javaw.exe"));
                candidates.Add(Path.Combine(envJava, "bin", "java.exe"));
            }

            // 2. Yaygın kurulum yolları (Adoptium, Corretto, BellSoft, Microsoft, Oracle vb.)
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Each folder is searched one level deep, as <folder>\<subfolder>\bin\javaw.exe and
            // java.exe, for example Java\jdk-21\bin.
            var javaSearchDirs = new[]
            {
                Path.Combine(localAppData, "Programs", "Eclipse Adoptium"),
                Path.Combine(programFiles, "Eclipse Adoptium"),
                Path.Combine(programFiles, "Java"),
                Path.Combine(programFiles, "Microsoft"),
                Path.Combine(programFiles, "BellSoft"),
                Path.Combine(programFiles, "Amazon Corretto"),
                Path.Combine(programFiles, "JetBrains"),
                Path.Combine(localAppData, "Programs", "Java"),
                "D:\\Aesir Launcher\\runtime",
                "C:\\Program Files\\JetBrains\\IntelliJ IDEA 2026.2.3\\jbr"
            };

            // Folders that do not exist are skipped, and folders that cannot be listed are skipped
            // by the empty catch.
            foreach (var dir in javaSearchDirs)
            {
                if (Directory.Exists(dir))
                {
                    try
                    {
                        var subDirs = Directory.GetDirectories(dir);
                        foreach (var sub in subDirs)
                        {
                            var jw = Path.Combine(sub, "bin", "javaw.exe");
                            var j = Path.Combine(sub, "bin", "java.exe");
                            if (File.Exists(jw)) candidates.Add(jw);
                            if (File.Exists(j)) candidates.Add(j);
                        }
                    }
                    catch { }
                }
            }

            // 3. PATH üzerindeki varsayılanlar
            candidates.Add("javaw.exe");
            // Bare names contain no backslash, so they skip the existence check below and are
            // found through PATH when the process starts. A missing one just gives version 0.
            candidates.Add("java.exe");

            foreach (var cand in candidates)
            {
                // Explicit paths that vanished since they were collected are skipped without
                // starting a process.
                if (cand.Contains("\\") && !File.Exists(cand))
                {
                    continue;
                }

                int version = GetJavaMajorVersion(cand);
                // The first qualifying candidate wins, so a newer Java found later in the list is
                // never preferred over it.
                if (version >= 21)
                {
                    return cand;
                }
            }

            // Null dönmek yerine boş string dönerek fallback'e yöneltiyoruz
            return string.Empty;
        }

        /// <summary>
        /// Runs the executable with -version and reads stderr, where Java prints its version
        /// banner. Any failure, including a missing executable, returns 0, which callers treat as
        /// too old.
        /// </summary>
        private static int GetJavaMajorVersion(string javaExecutable)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = javaExecutable,
                    Arguments = "-version",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(psi);
                if (proc != null)
                {
                    // stderr is read to the end before waiting, so a full pipe cannot stall the
                    // child; the wait result itself is not checked.
                    string output = proc.StandardError.ReadToEnd();
                    proc.WaitForExit(1500);

                    // For a banner of openjdk version "21.0.5", the text after version and the
                    // quote gives 21. An older banner with "1.8.0" yields 1, which stays below 21.
                    var match = Regex.Match(output, @"(?:version\s+""?|build\s+)(\d+)");
                    if (match.Success && int.TryParse(match.Groups[1].Value, out int versionNum))
                    {
                        return versionNum;
                    }

                    // 1.21 veya 21.0.1 gibi kısa versiyon formatları
                    if (output.Contains("\"21") || output.Contains(" 21.")) return 21;
                    // These substring checks run only when the regex found no number, and the
                    // first match wins in the order 21, 22, 23, 25, 17.
                    if (output.Contains("\"22") || output.Contains(" 22.")) return 22;
                    if (output.Contains("\"23") || output.Contains(" 23.")) return 23;
                    if (output.Contains("\"25") || output.Contains(" 25.")) return 25;
                    if (output.Contains("\"17") || output.Contains(" 17.")) return 17;
                }
            }
            catch { }
            // Zero also covers a banner with no recognisable version.
            return 0;
        }

        /// <summary>
        /// Fetches the version manifest, finds the 1.21.4 entry, and saves its version JSON. It
        /// then downloads the client jar from downloads.client.url. The JSON is written before the
        /// jar, so a failed jar download leaves a new JSON beside an old or missing jar.
        /// Non-success status codes and a missing entry return false; exceptions are logged and
        /// also return false.
        /// </summary>
        private async Task<bool> DownloadVersionAsync(string jsonPath, string jarPath)
        {
            try
            {
                var manifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";
                var response = await HttpClient.GetAsync(manifestUrl);
                if (!response.IsSuccessStatusCode) return false;

                var manifestJson = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(manifestJson);
                var root = doc.RootElement;
                var versions = root.GetProperty("versions");

                string? targetVersionUrl = null;
                foreach (var ver in versions.EnumerateArray())
                {
                    if (ver.GetProperty("id").GetString() == "1.21.4")
                    {
                        targetVersionUrl = ver.GetProperty("url").GetString();
                        break;
                    }
                }

                // The loop stops at the first entry whose id is 1.21.4; without one, nothing is
                // written.
                if (string.IsNullOrEmpty(targetVersionUrl)) return false;

                var vResponse = await HttpClient.GetAsync(targetVersionUrl);
                if (!vResponse.IsSuccessStatusCode) return false;

                var vJson = await vResponse.Content.ReadAsStringAsync();
                await File.WriteAllTextAsync(jsonPath, vJson);

                using var vDoc = JsonDocument.Parse(vJson);
                var clientDownload = vDoc.RootElement.GetProperty("downloads").GetProperty("client").GetProperty("url").GetString();

                ProgressChanged?.Invoke(25, "Minecraft 1.21.4 client.jar indiriliyor (~30 MB)...");
                // The whole jar is buffered in memory before being written, and it must arrive
                // within the client's 30-second timeout.
                var jarBytes = await HttpClient.GetByteArrayAsync(clientDownload);
                await File.WriteAllBytesAsync(jarPath, jarBytes);

                return true;
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"Download hatası: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Maven koordinatı (örn: cpw.mods:bootstraplauncher:2.0.2) -> Standart dosya yolu (örn: cpw/mods/bootstraplauncher/2.0.2/bootstraplauncher-2.0.2.jar)
        /// </summary>
        public static string MavenCoordinateToPath(string coordinate)
        {
            // Coordinates are group:name:version[:classifier], and the version may end in @ext.
            // Example: net.fabricmc:fabric-loader:0.16.10 becomes
            // net/fabricmc/fabric-loader/0.16.10/fabric-loader-0.16.10.jar, and a:b:1.0:natives
            // becomes a/b/1.0/b-1.0-natives.jar. With fewer than three parts, the colons are just
            // turned into slashes and no extension is added.
            var parts = coordinate.Split(':');
            if (parts.Length < 3) return coordinate.Replace(':', '/');

            string group = parts[0].Replace('.', '/');
            string name = parts[1];
            string version = parts[2];
            string ext = "jar";

            // Only the version part is checked for @, so "1.0@zip" gives version 1.0 with a .zip
            // extension.
            if (version.Contains("@"))
            {
                var versionParts = version.Split('@');
                version = versionParts[0];
                ext = versionParts[1];
            }

            string classifier = parts.Length > 3 ? "-" + parts[3] : "";
            return $"{group}/{name}/{version}/{name}-{version}{classifier}.{ext}";
        }

        /// <summary>
        /// For each Windows-allowed library with a downloads.artifact entry, the local path goes
        /// into the result before any download. Non-empty existing files are kept, and copies from
        /// the standard .minecraft libraries folder are used next. Everything else is downloaded,
        /// 16 at a time. Failures are counted and logged, and a partial list is returned on
        /// exceptions.
        /// </summary>
        private async Task<List<string>> EnsureLibrariesAsync(string clientJsonPath, string librariesDir)
        {
            var resultJars = new List<string>();
            var dotMinecraftLibs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "libraries");

            // A missing JSON returns an empty list, leaving the client jar alone on the classpath.
            if (!File.Exists(clientJsonPath)) return resultJars;
            try
            {
                string jsonText = await File.ReadAllTextAsync(clientJsonPath);
                using var doc = JsonDocument.Parse(jsonText);
                if (!doc.RootElement.TryGetProperty("libraries", out var librariesArray)) return resultJars;

                var libsToDownload = new List<(string Url, string LocalPath)>();

                foreach (var lib in librariesArray.EnumerateArray())
                {
                    if (!IsLibraryAllowedOnWindows(lib)) continue;
                    // Entries without an artifact download are skipped entirely and never reach
                    // the classpath.
                    if (!lib.TryGetProperty("downloads", out var dl) || !dl.TryGetProperty("artifact", out var art)) continue;

                    string path = art.GetProperty("path").GetString() ?? "";
                    string url = art.GetProperty("url").GetString() ?? "";
                    if (string.IsNullOrEmpty(path)) continue;

                    string localFullPath = Path.Combine(librariesDir, path.Replace('/', '\\'));
                    // A path from the JSON that resolves outside the libraries folder is dropped
                    // and never written.
                    if (!IsPathInsideDirectory(librariesDir, localFullPath)) continue;
                    // Added before the existence check, so jars downloaded below are on the
                    // classpath too.
                    resultJars.Add(localFullPath);

                    if (File.Exists(localFullPath) && new FileInfo(localFullPath).Length > 0) continue;

                    string standardPath = Path.Combine(dotMinecraftLibs, path.Replace('/', '\\'));
                    if (File.Exists(standardPath) && new FileInfo(standardPath).Length > 0)
                    {
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(localFullPath)!);
                            File.Copy(standardPath, localFullPath, true);
                            // Only a successful copy skips the download; a failed copy falls
                            // through and queues the URL.
                            continue;
                        }
                        catch { }
                    }

                    if (!string.IsNullOrEmpty(url))
                    {
                        libsToDownload.Add((url, localFullPath));
                    }
                }

                if (libsToDownload.Count > 0)
                {
                    int total = libsToDownload.Count;
                    int completed = 0;
                    int failed = 0;

                    // At most 16 library downloads run at once, each task waiting here for a slot.
                    using var sem = new SemaphoreSlim(16);
                    var downloadTasks = new List<Task>();

                    foreach (var item in libsToDownload)
                    {
                        downloadTasks.Add(Task.Run(async () =>
                        {
                            await sem.WaitAsync();
                            try
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath)!);
                                var bytes = await HttpClient.GetByteArrayAsync(item.Url);
                                await File.WriteAllBytesAsync(item.LocalPath, bytes);

                                // Interlocked is needed because the tasks finish in parallel. With
                                // 40 libraries, the 20th completion reports 30 + (int)(15 × 20 /
                                // 40) = 30 + 7 = 37 percent.
                                int c = Interlocked.Increment(ref completed);
                                int percent = 30 + (int)(15.0 * c / total);
                                ProgressChanged?.Invoke(percent, $"Kütüphaneler indiriliyor: {c}/{total}...");
                            }
                            catch
                            {
                                // The file is written only after the whole body arrives, so a
                                // failed GET leaves no file and the next launch retries it.
                                Interlocked.Increment(ref failed);
                            }
                            finally
                            {
                                sem.Release();
                            }
                        }));
                    }
                    await Task.WhenAll(downloadTasks);
                    if (failed > 0)
                    {
                        LogMessage?.Invoke($"{failed} adet kütüphane indirilemedi.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("Kütüphane kontrol hatası: " + ex.Message);
            }

            return resultJars;
        }

        /// <summary>
        /// Reads the assetIndex id and URL from the version JSON. The index is fetched to
        /// indexes\&lt;id&gt;.json when it is missing or empty. Each object is stored under
        /// objects\&lt;first two hash chars&gt;\&lt;hash&gt;, copied from .minecraft when possible
        /// and otherwise downloaded, 24 at a time. The id is returned even when every later step
        /// fails.
        /// </summary>
        private async Task<string> EnsureAssetsAndObjectsAsync(string clientJsonPath, string assetsDir)
        {
            // This default id is returned when the JSON is missing, has no assetIndex, or an
            // exception occurs before the id is read.
            string assetId = "19";
            try
            {
                if (!File.Exists(clientJsonPath)) return assetId;
                string jsonText = await File.ReadAllTextAsync(clientJsonPath);
                using var doc = JsonDocument.Parse(jsonText);
                if (!doc.RootElement.TryGetProperty("assetIndex", out var idxObj)) return assetId;

                assetId = idxObj.GetProperty("id").GetString() ?? "19";
                string idxUrl = idxObj.GetProperty("url").GetString() ?? "";
                var indexesDir = Path.Combine(assetsDir, "indexes");
                string objectsDir = Path.Combine(assetsDir, "objects");
                Directory.CreateDirectory(indexesDir);
                Directory.CreateDirectory(objectsDir);

                string indexFile = Path.Combine(indexesDir, $"{assetId}.json");
                // An id that would place the index file outside the indexes folder stops asset
                // work and returns the id.
                if (!IsPathInsideDirectory(indexesDir, indexFile)) return assetId;
                if (!File.Exists(indexFile) || new FileInfo(indexFile).Length == 0)
                {
                    if (!string.IsNullOrEmpty(idxUrl))
                    {
                        ProgressChanged?.Invoke(50, $"Kaynak indeksi ({assetId}.json) alınıyor...");
                        var bytes = await HttpClient.GetByteArrayAsync(idxUrl);
                        await File.WriteAllBytesAsync(indexFile, bytes);
                    }
                }

                // Still missing only when there was no index URL; a failed index download throws
                // and reaches the catch instead.
                if (!File.Exists(indexFile)) return assetId;
                string assetText = await File.ReadAllTextAsync(indexFile);
                using var assetDoc = JsonDocument.Parse(assetText);

                if (assetDoc.RootElement.TryGetProperty("objects", out var objectsElem))
                {
                    var assetsToDownload = new List<(string Url, string LocalPath)>();
                    string dotMinecraftAssets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft", "assets", "objects");

                    foreach (var property in objectsElem.EnumerateObject())
                    {
                        if (property.Value.TryGetProperty("hash", out var hashObj))
                        {
                            string hash = hashObj.GetString() ?? "";
                            // Hashes shorter than two characters are skipped, since the folder
                            // name takes the first two.
                            if (hash.Length < 2) continue;

                            string folder = hash.Substring(0, 2);
                            string localPath = Path.Combine(objectsDir, folder, hash);
                            // The hash comes from downloaded JSON, so the resulting path is
                            // checked to stay under the objects folder.
                            if (!IsPathInsideDirectory(objectsDir, localPath)) continue;

                            if (!File.Exists(localPath) || new FileInfo(localPath).Length == 0)
                            {
                                string standardPath = Path.Combine(dotMinecraftAssets, folder, hash);
                                if (File.Exists(standardPath) && new FileInfo(standardPath).Length > 0)
                                {
                                    try
                                    {
                                        Directory.CreateDirectory(Path.Combine(objectsDir, folder));
                                        File.Copy(standardPath, localPath, true);
                                        continue;
                                    }
                                    catch { }
                                }

                                string downloadUrl = $"https://resources.download.minecraft.net/{folder}/{hash}";
                                assetsToDownload.Add((downloadUrl, localPath));
                            }
                        }
                    }

                    if (assetsToDownload.Count > 0)
                    {
                        int total = assetsToDownload.Count;
                        int completed = 0;
                        int failed = 0;
                        LogMessage?.Invoke($"{total} adet oyun kaynağı indiriliyor...");

                        using var sem = new SemaphoreSlim(24); // Aynı anda en fazla 24 dosya paralel indir
                        var downloadTasks = new List<Task>();

                        foreach (var item in assetsToDownload)
                        {
                            downloadTasks.Add(Task.Run(async () =>
                            {
                                await sem.WaitAsync();
                                try
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath)!);
                                    var bytes = await HttpClient.GetByteArrayAsync(item.Url);
                                    await File.WriteAllBytesAsync(item.LocalPath, bytes);

                                    int c = Interlocked.Increment(ref completed);
                                    // Progress is reported only every 50 files and on the last
                                    // one. Example: with 120 files, reports come at 50, 100 and
                                    // 120. At 100 that is (int)(50 + 35 × 100 / 120) = 79 percent.
                                    if (c % 50 == 0 || c == total)
                                    {
                                        int percent = (int)(50 + (35.0 * c / total));
                                        ProgressChanged?.Invoke(percent, $"Kaynaklar yükleniyor: {c}/{total} (%{percent})...");
                                    }
                                }
                                catch
                                {
                                    // Failures are counted, not retried, and reported once after
                                    // every task has finished.
                                    Interlocked.Increment(ref failed);
                                }
                                finally
                                {
                                    sem.Release();
                                }
                            }));
                        }
                        await Task.WhenAll(downloadTasks);
                        if (failed > 0)
                        {
                            LogMessage?.Invoke($"{failed} adet oyun kaynağı indirilemedi.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("Asset indirme hatası: " + ex.Message);
            }
            return assetId;
        }

        /// <summary>
        /// No rules means allowed. Otherwise the result starts disallowed and rules apply in order,
        /// the last matching one winning. A rule without os applies everywhere; a rule naming
        /// windows applies here; rules for other systems, or with an os but no name, change
        /// nothing. Example: allow, then disallow for osx, gives true. A single allow for linux
        /// gives false.
        /// </summary>
        private static bool IsLibraryAllowedOnWindows(JsonElement lib)
        {
            if (!lib.TryGetProperty("rules", out var rules)) return true;
            bool allowed = false;
            foreach (var rule in rules.EnumerateArray())
            {
                string action = rule.GetProperty("action").GetString() ?? "";
                if (rule.TryGetProperty("os", out var os))
                {
                    string name = os.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    if (name.Equals("windows", StringComparison.OrdinalIgnoreCase))
                    {
                        allowed = action.Equals("allow", StringComparison.OrdinalIgnoreCase);
                    }
                }
                else
                {
                    allowed = action.Equals("allow", StringComparison.OrdinalIgnoreCase);
                }
            }
            return allowed;
        }

        /// <summary>
        /// Jars are joined with ';', the Windows classpath separator. Missing files and
        /// case-insensitive duplicates are skipped, keeping the first. The client jar is appended
        /// last without an existence check. Example: [A, a, B (missing)] plus client gives
        /// "A;client".
        /// </summary>
        private static string BuildClassPath(List<string> libraryJars, string clientJar)
        {
            var sb = new StringBuilder();
            var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var jar in libraryJars)
            {
                if (File.Exists(jar) && dedup.Add(jar))
                {
                    sb.Append(jar).Append(";");
                }
            }
            sb.Append(clientJar);
            return sb.ToString();
        }

        /// <summary>
        /// Caches the loader profile JSON under versions\fabric-loader-&lt;version&gt;-1.21.4,
        /// fetching it when it is missing or under 100 bytes. With no JSON text, it returns failure
        /// and the vanilla main class. Main class and JVM flags come from the profile, with
        /// fallbacks. Libraries are resolved from Maven coordinates and downloaded 8 at a time.
        /// Success is returned even when some downloads fail; those are only logged.
        /// </summary>
        private async Task<(bool success, string mainClass, string jvmFlags, List<string> fabricJars)> EnsureFabricLoaderAsync(string gameDir, string librariesDir, string loaderVersion = "0.16.10")
        {
            var fabricJars = new List<string>();
            // Used when the profile has no mainClass or no usable jvm arguments.
            string fallbackMain = "net.fabricmc.loader.impl.launch.knot.KnotClient";
            string fallbackFlags = "-DFabricMcEmu=net.minecraft.client.main.Main";

            try
            {
                // fabric-loader-VERSION-1.21.4 profilini sürüm klasörüne kur
                var targetVersionDir = Path.Combine(gameDir, "versions", $"fabric-loader-{loaderVersion}-1.21.4");
                Directory.CreateDirectory(targetVersionDir);
                var fabricJsonFile = Path.Combine(targetVersionDir, $"fabric-loader-{loaderVersion}-1.21.4.json");

                var profileUrl = $"https://meta.fabricmc.net/v2/versions/loader/1.21.4/{loaderVersion}/profile/json";
                string jsonText = "";

                if (!File.Exists(fabricJsonFile) || new FileInfo(fabricJsonFile).Length < 100)
                {
                    ProgressChanged?.Invoke(72, $"Fabric Loader {loaderVersion} profili alınıyor...");
                    var response = await HttpClient.GetAsync(profileUrl);
                    // A non-success status leaves jsonText empty, which leads to the failure
                    // result below.
                    if (response.IsSuccessStatusCode)
                    {
                        jsonText = await response.Content.ReadAsStringAsync();
                        await File.WriteAllTextAsync(fabricJsonFile, jsonText);
                    }
                }
                else
                {
                    jsonText = await File.ReadAllTextAsync(fabricJsonFile);
                }

                if (string.IsNullOrWhiteSpace(jsonText))
                {
                    return (false, "net.minecraft.client.main.Main", "", fabricJars);
                }

                using var profileDoc = JsonDocument.Parse(jsonText);
                var root = profileDoc.RootElement;

                string mainClass = root.TryGetProperty("mainClass", out var mc) ? mc.GetString() ?? fallbackMain : fallbackMain;
                string jvmFlags = fallbackFlags;

                if (root.TryGetProperty("arguments", out var args) && args.TryGetProperty("jvm", out var jvm) && jvm.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<string>();
                    foreach (var arg in jvm.EnumerateArray())
                    {
                        string a = arg.GetString() ?? "";
                        if (!string.IsNullOrWhiteSpace(a))
                        {
                            // Each argument is trimmed and "= " is collapsed to "=", so "-Dkey=
                            // value" becomes "-Dkey=value". The arguments are then joined with
                            // spaces into the command line without quoting.
                            list.Add(a.Trim().Replace("= ", "="));
                        }
                    }
                    if (list.Count > 0)
                    {
                        jvmFlags = string.Join(" ", list);
                    }
                }

                if (root.TryGetProperty("libraries", out var libs) && libs.ValueKind == JsonValueKind.Array)
                {
                    var libsToDownload = new List<(string Url, string LocalPath)>();

                    foreach (var lib in libs.EnumerateArray())
                    {
                        string name = lib.GetProperty("name").GetString() ?? "";
                        // Libraries without their own repository use the Fabric Maven repository.
                        // A trailing slash is ensured so the Maven path can be appended directly.
                        string repoUrl = lib.TryGetProperty("url", out var u) ? u.GetString() ?? "https://maven.fabricmc.net/" : "https://maven.fabricmc.net/";
                        if (!repoUrl.EndsWith("/")) repoUrl += "/";

                        if (string.IsNullOrEmpty(name)) continue;

                        string mavenPath = MavenCoordinateToPath(name);
                        string localFullPath = Path.Combine(librariesDir, mavenPath.Replace('/', '\\'));
                        // Coordinates that would map outside the libraries folder are dropped
                        // before any download or classpath entry.
                        if (!IsPathInsideDirectory(librariesDir, localFullPath)) continue;
                        // Added whether or not the download below succeeds; BuildClassPath later
                        // drops files that do not exist.
                        fabricJars.Add(localFullPath);

                        if (!File.Exists(localFullPath) || new FileInfo(localFullPath).Length == 0)
                        {
                            string downloadUrl = repoUrl + mavenPath;
                            libsToDownload.Add((downloadUrl, localFullPath));
                        }
                    }

                    if (libsToDownload.Count > 0)
                    {
                        int total = libsToDownload.Count;
                        int completed = 0;

                        using var sem = new SemaphoreSlim(8);
                        var downloadTasks = new List<Task>();

                        foreach (var item in libsToDownload)
                        {
                            downloadTasks.Add(Task.Run(async () =>
                            {
                                await sem.WaitAsync();
                                try
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath)!);
                                    var bytes = await HttpClient.GetByteArrayAsync(item.Url);
                                    await File.WriteAllBytesAsync(item.LocalPath, bytes);

                                    int c = Interlocked.Increment(ref completed);
                                    // Fabric library progress runs from 75 to 85 percent in
                                    // proportion to completed files.
                                    int percent = 75 + (int)(10.0 * c / total);
                                    ProgressChanged?.Invoke(percent, $"Fabric kütüphaneleri: {c}/{total}...");
                                }
                                catch (Exception ex)
                                {
                                    // A failed download is only logged; it does not change the
                                    // success flag returned to LaunchAsync.
                                    LogMessage?.Invoke($"Fabric lib indirilemedi: {item.Url} - {ex.Message}");
                                }
                                finally
                                {
                                    sem.Release();
                                }
                            }));
                        }
                        await Task.WhenAll(downloadTasks);
                    }
                }

                return (true, mainClass, jvmFlags, fabricJars);
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"Fabric hazırlık hatası: {ex.Message}");
                return (false, "net.minecraft.client.main.Main", "", fabricJars);
            }
        }

        /// <summary>
        /// Any jar whose name contains fabric-api counts as installed, whatever its version.
        /// Otherwise ModrinthService is asked for the fabric-api file for 1.21.4, the returned name
        /// is checked to stay inside the mods folder, and the file is downloaded. Errors are logged
        /// and never stop the launch.
        /// </summary>
        private async Task EnsureFabricApiAsync(string modsDir)
        {
            try
            {
                if (!Directory.Exists(modsDir))
                {
                    Directory.CreateDirectory(modsDir);
                }

                // İndirilmiş olan Fabric API var mı kontrol et
                var existingJars = Directory.GetFiles(modsDir, "*fabric-api*.jar");
                if (existingJars.Length > 0)
                {
                    return; // Zaten var
                }

                ProgressChanged?.Invoke(80, "Fabric API (Temel mod kütüphanesi) indiriliyor...");

                var modrinth = new ModrinthService();
                var (downloadUrl, fileName) = await modrinth.GetDownloadInfoAsync("fabric-api", "1.21.4");

                if (!string.IsNullOrEmpty(downloadUrl) && !string.IsNullOrEmpty(fileName))
                {
                    var targetFile = Path.Combine(modsDir, fileName);
                    // The file name comes from a remote service, so a name that leaves the mods
                    // folder is refused.
                    if (!IsPathInsideDirectory(modsDir, targetFile))
                    {
                        LogMessage?.Invoke($"Fabric API dosya adı geçersiz: {fileName}");
                        return;
                    }
                    var bytes = await HttpClient.GetByteArrayAsync(downloadUrl);
                    await File.WriteAllBytesAsync(targetFile, bytes);
                    LogMessage?.Invoke($"Fabric API başarıyla kuruldu: {fileName}");
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"Fabric API indirme hatası: {ex.Message}");
            }
        }

        private void EnsurePelsatroHud(string modsDir)
        {
            // All work, including the disabled-file check and the old-version cleanup, is done by
            // EnsureEmbeddedMod.
            EnsureEmbeddedMod(
                modsDir: modsDir,
                resourceName: "QuanoRia.Resources.pelsatro-hud-1.21.4.jar",
                targetFileName: "pelsatro-hud-1.21.4.jar",
                oldPattern: "pelsatro-hud-*.jar",
                displayName: "Pelsatro HUD");
        }

        /// <summary>
        /// A disabled chat jar skips the whole install, including the message jar. Otherwise every
        /// active pelsatro-chat-*.jar is deleted before the embedded message mod is installed.
        /// EnsureEmbeddedMod still runs if this first block throws.
        /// </summary>
        private void EnsurePelsatroMessage(string modsDir)
        {
            try
            {
                if (!Directory.Exists(modsDir))
                {
                    Directory.CreateDirectory(modsDir);
                }

                // This return also skips the EnsureEmbeddedMod call, not just the chat-jar
                // cleanup.
                if (Directory.GetFiles(modsDir, "pelsatro-chat-*.jar.disabled").Length > 0)
                {
                    LogMessage?.Invoke("PelsatroMessage devre dışı bırakıldığı için kurulum atlandı.");
                    return;
                }

                foreach (var oldMod in Directory.GetFiles(modsDir, "pelsatro-chat-*.jar"))
                {
                    try
                    {
                        File.Delete(oldMod);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            EnsureEmbeddedMod(
                modsDir: modsDir,
                resourceName: "QuanoRia.Resources.pelsatro-message-1.21.4.jar",
                targetFileName: "pelsatro-message-1.21.4.jar",
                oldPattern: "pelsatro-message-*.jar",
                displayName: "PelsatroMessage");
        }

        /// <summary>
        /// Skips the install when a disabled copy matching the pattern exists. The embedded
        /// resource is loaded into memory. Files matching the pattern other than the target name
        /// are deleted, and the target is written only when its bytes differ. Errors are logged and
        /// never stop the launch.
        /// </summary>
        private void EnsureEmbeddedMod(string modsDir, string resourceName, string targetFileName, string oldPattern, string displayName)
        {
            try
            {
                if (!Directory.Exists(modsDir))
                {
                    Directory.CreateDirectory(modsDir);
                }

                // The pattern gets ".disabled" appended, so a file renamed from the mod's jar to
                // jar.disabled counts as a user opt-out.
                if (Directory.GetFiles(modsDir, oldPattern + ".disabled").Length > 0)
                {
                    LogMessage?.Invoke($"{displayName} devre dışı bırakıldığı için kurulum atlandı.");
                    return;
                }

                var assembly = Assembly.GetExecutingAssembly();
                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream is null)
                {
                    LogMessage?.Invoke($"Gömülü {displayName} kaynağı bulunamadı.");
                    return;
                }

                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                var bytes = memory.ToArray();

                // A resource under 4096 bytes is treated as unusable, and the method returns
                // silently without touching the mods folder.
                if (bytes.Length < 4096)
                {
                    return;
                }

                var targetFile = Path.Combine(modsDir, targetFileName);
                var oldMods = Directory.GetFiles(modsDir, oldPattern);

                // Eski sürümleri temizle
                foreach (var oldMod in oldMods)
                {
                    // Only the target file name survives, so older-numbered jars matching the
                    // pattern are removed before the current one is checked.
                    if (!Path.GetFileName(oldMod).Equals(targetFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            File.Delete(oldMod);
                        }
                        catch
                        {
                        }
                    }
                }

                bool needsUpdate = true;
                if (File.Exists(targetFile))
                {
                    var existingBytes = File.ReadAllBytes(targetFile);
                    var existingHash = SHA256.HashData(existingBytes);
                    var resourceHash = SHA256.HashData(bytes);

                    // The existing file is kept only when both its length and its SHA-256 hash
                    // equal the embedded resource.
                    if (existingBytes.Length == bytes.Length && existingHash.AsSpan().SequenceEqual(resourceHash))
                    {
                        needsUpdate = false;
                    }
                }

                if (needsUpdate)
                {
                    ProgressChanged?.Invoke(82, $"{displayName} modu kuruluyor...");
                    // Overwrites the target with the embedded bytes, replacing a changed or
                    // corrupted copy.
                    File.WriteAllBytes(targetFile, bytes);
                    LogMessage?.Invoke($"{displayName} başarıyla kuruldu/güncellendi: {targetFileName}");
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"{displayName} kurulum hatası: {ex.Message}");
            }
        }

    }
}
