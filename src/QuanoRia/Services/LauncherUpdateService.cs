/*
 * Checks a JSON version manifest for a newer launcher build and, when asked, downloads and
 * installs it. CheckForUpdateAsync asks the primary source and then the fallback through the
 * short-timeout client, and turns the first usable reply into an UpdateCheckResult.
 * DownloadAndApplyUpdateAsync takes that result and streams the file through the long-timeout
 * client to a staged path, then compares its SHA-256 when one is given. It then either launches
 * the staged copy or writes a batch script that waits for this process to exit, moves the staged
 * file over the executable and restarts it. Both clients are static and shared by every call.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuanoRia.Services
{
    /// <summary>
    /// PelsatroMC Launcher'ın kendi güncellemelerini denetleyen ve indiren servis.
    /// Birincil olarak hızlı VPS node JSON sunucusunu, yedek olarak web sunucusunu sorgular.
    /// </summary>
    public static class LauncherUpdateService
    {
        /// <summary>
        /// Metadata replies are small, so a 6-second limit makes an unreachable primary source fail
        /// fast and hand over to the fallback.
        /// </summary>
        private static readonly HttpClient MetadataHttp = CreateClient(TimeSpan.FromSeconds(6));
        /// <summary>
        /// Fetching the whole executable gets a ten-minute limit instead.
        /// </summary>
        private static readonly HttpClient DownloadHttp = CreateClient(TimeSpan.FromMinutes(10));

        /// <summary>
        /// Every request from either client carries the running version in its User-Agent, built
        /// once when the static clients are created.
        /// </summary>
        private static HttpClient CreateClient(TimeSpan timeout)
        {
            var client = new HttpClient { Timeout = timeout };
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"PelsatroMC-Launcher/{GetCurrentVersionString()}");
            return client;
        }

        public static string GetCurrentVersionString()
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version;
            return ver is null ? "1.0.3" : $"{ver.Major}.{ver.Minor}.{ver.Build}";
        }

        public const string PrimaryManifestUrl = "https://203.0.113.10:8787/api/version";
        public const string FallbackManifestUrl = "https://updates.example/minecraft/api/launcher_update.php";

        /// <summary>Yeni güncelleme kontrolü: VPS -> web yedek sunucusu zinciri.</summary>
        public static async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
        {
            var currentVer = GetCurrentVersionString();

            // PELSATROMC_UPDATE_URL, when set, takes the primary server's place.
            var primaryUrl = Environment.GetEnvironmentVariable("PELSATROMC_UPDATE_URL") ?? PrimaryManifestUrl;
            // A null result means this source failed in some way (network, status code or JSON),
            // so the next source is tried. A non-null result is returned even when it reports no
            // update.
            var result = await FetchManifestAsync(primaryUrl, "VPS Güncelleme Sunucusu (203.0.113.10:8787)", currentVer, ct);
            if (result is not null) return result;

            result = await FetchManifestAsync(FallbackManifestUrl, "Web Yedek Sunucusu", currentVer, ct);
            if (result is not null) return result;

            // When both sources fail, the latest version is set equal to the current one, so any
            // caller comparing the two sees nothing newer.
            return new UpdateCheckResult
            {
                CheckSucceeded = false,
                UpdateAvailable = false,
                CurrentVersion = currentVer,
                LatestVersion = currentVer,
                ErrorMessage = "Güncelleme sunucusuna ulaşılamadı."
            };
        }

        /// <summary>
        /// Every exception, cancellation included, is caught and turned into null, so callers only
        /// ever see a finished result or null.
        /// </summary>
        private static async Task<UpdateCheckResult?> FetchManifestAsync(string url, string sourceName, string currentVer, CancellationToken ct)
        {
            try
            {
                using var response = await MetadataHttp.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode) return null;
                var json = await response.Content.ReadAsStringAsync(ct);

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Missing or blank fields fall back. latest_version defaults to the current
                // version, which means no update, and min_version defaults to the latest version.
                var latestStr = GetString(root, "latest_version", currentVer);
                var minStr = GetString(root, "min_version", latestStr);
                var forceUpdate = root.TryGetProperty("force_update", out var fu) && fu.ValueKind == JsonValueKind.True;

                // Worked example: current 1.0.3, latest 1.1.0, min 1.0.0 and force_update false
                // give cmp < 0 and cmpMin > 0, so the update is available but optional. With min
                // 1.0.5 instead, cmpMin < 0 makes it mandatory whatever force_update says.
                var cmp = CompareSemVer(currentVer, latestStr);
                var cmpMin = CompareSemVer(currentVer, minStr);
                var hasUpdate = cmp < 0 || cmpMin < 0;
                // force_update makes an update mandatory only when the current build is older than
                // latest; when current is at or above latest, only a higher min_version can force
                // one.
                var isMandatory = (cmp < 0 && forceUpdate) || cmpMin < 0;

                var result = new UpdateCheckResult
                {
                    CheckSucceeded = true,
                    UpdateAvailable = hasUpdate,
                    IsMandatory = isMandatory,
                    CurrentVersion = currentVer,
                    LatestVersion = latestStr,
                    MinVersion = minStr,
                    ReleaseDate = GetString(root, "release_date", string.Empty),
                    DownloadUrl = GetString(root, "download_url", string.Empty),
                    FallbackDownloadUrl = GetString(root, "fallback_download_url", string.Empty),
                    SetupUrl = GetString(root, "setup_url", string.Empty),
                    LauncherPageUrl = GetString(root, "launcher_page_url", "https://updates.example/minecraft/launcher.php"),
                    ExpectedSha256 = GetString(root, "sha256", string.Empty),
                    FileSize = root.TryGetProperty("file_size", out var fsEl) && fsEl.TryGetInt64(out var fs) ? fs : 0,
                    SourceName = sourceName
                };

                // Null and blank entries are skipped, and each kept line is trimmed before it is
                // added.
                if (root.TryGetProperty("changelog", out var clArr) && clArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in clArr.EnumerateArray())
                    {
                        var line = item.GetString();
                        if (!string.IsNullOrWhiteSpace(line)) result.Changelog.Add(line.Trim());
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Yeni sürümü indirir; SHA-256 doğrular ve çift fallback ile patch uygular.
        /// </summary>
        public static async Task<(bool Success, string Message)> DownloadAndApplyUpdateAsync(
            UpdateCheckResult update,
            IProgress<UpdateDownloadProgress>? progress = null,
            CancellationToken ct = default)
        {
            // If the process path is unknown or missing on disk, a fixed executable name under the
            // app base directory is assumed.
            var currentExe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
            {
                currentExe = Path.Combine(AppContext.BaseDirectory, "QuanoRia.exe");
            }

            // Under dotnet.exe the process path names the host rather than the launcher, so
            // self-replacement stops here.
            if (Path.GetFileName(currentExe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
                return (false, "Geliştirme (dotnet) ortamında kendi kendini değiştirme devre dışıdır.");

            var currentDir = Path.GetDirectoryName(currentExe) ?? AppContext.BaseDirectory;
            // A writable install folder means the file is staged beside the executable and swapped
            // in by a script. Otherwise it is staged in the temp folder under a versioned name and
            // run from there, and the installed file stays unchanged.
            var canDirectPatch = CanWriteToDirectory(currentDir);

            var stagedPath = canDirectPatch
                ? Path.Combine(currentDir, "QuanoRia.exe.new")
                : Path.Combine(Path.GetTempPath(), $"QuanoRia_v{update.LatestVersion}.exe");

            // A staged file left by an earlier attempt is removed. A failure here is ignored,
            // because FileMode.Create truncates the file later anyway.
            try { if (File.Exists(stagedPath)) File.Delete(stagedPath); } catch { }

            // The primary URL comes first and the fallback second; an identical fallback is not
            // added, so the same address is never tried twice.
            var downloadUrls = new List<string>();
            if (!string.IsNullOrWhiteSpace(update.DownloadUrl)) downloadUrls.Add(update.DownloadUrl);
            if (!string.IsNullOrWhiteSpace(update.FallbackDownloadUrl) && !downloadUrls.Contains(update.FallbackDownloadUrl))
                downloadUrls.Add(update.FallbackDownloadUrl);

            if (downloadUrls.Count == 0) return (false, "Güncelleme indirme bağlantısı bulunamadı.");

            bool downloaded = false;
            string lastError = "İndirme başarısız oldu.";

            // URLs are tried in order, and the first that delivers at least 1 MiB ends the loop.
            // Any other failure records its message, deletes the partial file and moves on, while
            // cancellation ends the whole method.
            foreach (var url in downloadUrls)
            {
                try
                {
                    progress?.Report(new UpdateDownloadProgress { Percent = 2, StatusText = $"Bağlanılıyor: {new Uri(url).Host}..." });
                    using var downloadRequest = new HttpRequestMessage(HttpMethod.Get, url);
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in 80 KB chunks rather than buffered in memory first.
                    using var resp = await DownloadHttp.SendAsync(downloadRequest, HttpCompletionOption.ResponseHeadersRead, ct);
                    resp.EnsureSuccessStatusCode();

                    // The total prefers Content-Length, then the manifest's file size. When both
                    // are missing the total is 0, and progress shows a fixed 50%.
                    var total = resp.Content.Headers.ContentLength ?? update.FileSize;
                    await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                    await using var fs = new FileStream(stagedPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                    var buffer = new byte[81920];
                    long received = 0;
                    var sw = Stopwatch.StartNew();
                    long lastReport = 0;

                    while (true)
                    {
                        var read = await stream.ReadAsync(buffer, 0, buffer.Length, ct);
                        if (read <= 0) break;

                        await fs.WriteAsync(buffer, 0, read, ct);
                        received += read;

                        var elapsedMs = sw.ElapsedMilliseconds;
                        // Reports are throttled to roughly one per 120 ms, plus one when the
                        // received count reaches the total, so the final figure is shown.
                        if (elapsedMs - lastReport >= 120 || (total > 0 && received >= total))
                        {
                            lastReport = elapsedMs;
                            var mb = received / 1024.0 / 1024.0;
                            var speed = elapsedMs > 0 ? mb / (elapsedMs / 1000.0) : 0;
                            // The download fills 3–95%, leaving 97 for hashing and 100 for
                            // applying. For example, 30 MiB received of 60 MiB gives 30·95/60 =
                            // 47%.
                            var percent = total > 0 ? Math.Min(95, Math.Max(3, (int)(received * 95 / total))) : 50;
                            var size = total > 0 ? $"{mb:F1} / {total/1024.0/1024.0:F1} MB" : $"{mb:F1} MB";

                            progress?.Report(new UpdateDownloadProgress
                            {
                                Percent = percent,
                                StatusText = $"İndiriliyor: {size} ({speed:F1} MB/sn)"
                            });
                        }
                    }
                    await fs.FlushAsync(ct);
                    // A body under 1 MiB counts as a failed download; throwing here sends it
                    // through the catch, which deletes the file and tries the next URL.
                    if (received < 1024 * 1024) throw new InvalidDataException("İndirilen dosya beklenenden küçük.");
                    downloaded = true;
                    break;
                }
                catch (OperationCanceledException)
                {
                    TryDelete(stagedPath);
                    return (false, "Güncelleme iptal edildi.");
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    TryDelete(stagedPath);
                }
            }

            if (!downloaded) return (false, $"İndirme başarısız: {lastError}");

            progress?.Report(new UpdateDownloadProgress { Percent = 97, StatusText = "SHA-256 bütünlük doğrulaması yapılıyor..." });
            // The manifest hash is trimmed and compared without regard to case, against the
            // lowercase hex digest of the staged file.
            if (!string.IsNullOrWhiteSpace(update.ExpectedSha256))
            {
                var actual = await ComputeSha256Async(stagedPath, ct);
                if (!actual.Equals(update.ExpectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(stagedPath);
                    return (false, "Güvenlik doğrulaması başarısız (SHA-256 eşleşmedi). Lütfen tekrar deneyin.");
                }
            }

            // In the temp-staging case the new copy is started through the shell with --updated
            // and success is reported; the installed executable is not replaced.
            if (!canDirectPatch)
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = stagedPath, Arguments = "--updated", UseShellExecute = true });
                    return (true, "Yeni sürüm başlatıldı.");
                }
                catch (Exception ex)
                {
                    return (false, $"Yeni sürüm başlatılamadı: {ex.Message}");
                }
            }

            progress?.Report(new UpdateDownloadProgress { Percent = 100, StatusText = "Güncelleme uygulanıyor, Launcher yeniden başlatılacak..." });

            try
            {
                // The process id is both the value the script waits on and part of the script's
                // file name, so processes with different ids write different scripts.
                var pid = Environment.ProcessId;
                var tempCmd = Path.Combine(Path.GetTempPath(), $"pelsatro_updater_{pid}.cmd");
                // Quotes are stripped because the paths sit inside set "NAME=value" lines and
                // quoted move and start arguments, where a stray quote would break the syntax.
                var targetEscaped = currentExe.Replace("\"", "");
                var stagedEscaped = stagedPath.Replace("\"", "");

                var sb = new StringBuilder();
                sb.AppendLine("@echo off");
                // Code page 65001 makes cmd read the script as UTF-8, matching how it is written,
                // so non-ASCII paths survive.
                sb.AppendLine("chcp 65001 >nul");
                sb.AppendLine("setlocal");
                sb.AppendLine($"set \"PID={pid}\"");
                sb.AppendLine($"set \"TARGET={targetEscaped}\"");
                sb.AppendLine($"set \"STAGED={stagedEscaped}\"");
                // Polls tasklist once a second for this process id, up to 40 times, and then goes
                // on whether or not the process has gone.
                sb.AppendLine("set /a WAIT_COUNT=0");
                sb.AppendLine(":wait_exit");
                sb.AppendLine("tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul");
                sb.AppendLine("if %ERRORLEVEL%==0 (");
                sb.AppendLine("  set /a WAIT_COUNT+=1");
                sb.AppendLine("  if %WAIT_COUNT% LSS 40 (");
                sb.AppendLine("    timeout /t 1 /nobreak >nul");
                sb.AppendLine("    goto wait_exit");
                sb.AppendLine("  )");
                sb.AppendLine(")");
                // The move is retried up to 12 times, one second apart, while the target may still
                // be locked after exit.
                sb.AppendLine("set /a RETRY=0");
                sb.AppendLine(":try_move");
                sb.AppendLine("move /Y \"%STAGED%\" \"%TARGET%\" >nul 2>&1");
                sb.AppendLine("if %ERRORLEVEL% NEQ 0 (");
                sb.AppendLine("  set /a RETRY+=1");
                sb.AppendLine("  if %RETRY% LSS 12 (");
                sb.AppendLine("    timeout /t 1 /nobreak >nul");
                sb.AppendLine("    goto try_move");
                sb.AppendLine("  )");
                sb.AppendLine(")");
                // Starts whatever sits at the target path, which is the new build or the old one
                // if no move succeeded. The last line deletes the script itself through %~f0.
                sb.AppendLine("if exist \"%TARGET%\" (");
                sb.AppendLine("  start \"\" \"%TARGET%\" --updated");
                sb.AppendLine(")");
                sb.AppendLine("del /f /q \"%~f0\" >nul 2>&1");

                // The script is written without a BOM, because cmd would read a leading BOM as
                // part of the first command.
                await File.WriteAllTextAsync(tempCmd, sb.ToString(), new UTF8Encoding(false), ct);

                // The hidden script can only replace the executable after this process exits;
                // returning true leaves that exit to the caller.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{tempCmd}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                return (true, "Güncelleme başlatıldı.");
            }
            catch (Exception ex)
            {
                TryDelete(stagedPath);
                return (false, $"Güncelleme uygulanamadı: {ex.Message}");
            }
        }

        /// <summary>
        /// Writability is probed by creating and deleting a uniquely named file. Any exception,
        /// such as access denied or a missing folder, counts as not writable.
        /// </summary>
        private static bool CanWriteToDirectory(string dir)
        {
            try
            {
                var testFile = Path.Combine(dir, $".pm_write_test_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(testFile, "ok");
                File.Delete(testFile);
                return true;
            }
            catch { return false; }
        }

        private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
        {
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
            var hash = await SHA256.HashDataAsync(stream, ct);
            // Produces 64 lowercase hex characters.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Only non-blank JSON strings count, and they are returned trimmed; numbers, nulls, blanks
        /// and absent keys all yield the fallback.
        /// </summary>
        private static string GetString(JsonElement root, string prop, string fallback)
        {
            if (root.TryGetProperty(prop, out var el) && el.ValueKind == JsonValueKind.String)
            {
                var s = el.GetString();
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return fallback;
        }

        /// <summary>
        /// Negative means a is older, zero equal and positive newer, after both go through
        /// ParseVersionSafe. For example, "v1.2.0-beta" against "1.2" compares 1.2.0 with 1.2.0 and
        /// gives 0.
        /// </summary>
        public static int CompareSemVer(string a, string b)
        {
            var va = ParseVersionSafe(a);
            var vb = ParseVersionSafe(b);
            return va.CompareTo(vb);
        }

        private static Version ParseVersionSafe(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return new Version(0, 0, 0);
            var clean = input.Trim().TrimStart('v', 'V');
            var dashIdx = clean.IndexOf('-');
            if (dashIdx > 0) clean = clean.Substring(0, dashIdx);
            if (Version.TryParse(clean, out var result))
                return new Version(Math.Max(0, result.Major), Math.Max(0, result.Minor), Math.Max(0, result.Build));
            return new Version(0, 0, 0);
        }
    }
}
