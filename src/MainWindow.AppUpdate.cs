/*
 * Runs the app's startup: a splash screen shows the version, an update check fetches a release
 * manifest, compares packed build numbers and may download an installer in a progress dialog,
 * launch it and exit; the login screen, certificates, auto-login, WebViews and manifest fetches
 * follow afterwards. The download dialog and LaunchInstallerAndExit coordinate through
 * IsAppUpdatePreparing, cancellation goes through _appUpdateCts, and downloads land in a temp
 * cache folder that is emptied at each start. The PMDG list handlers keep a three-state select-all
 * box in step with the selection, and isUpdatingSelection stops the two from re-triggering each
 * other. The Fenix helpers read the installed cycle from SQLite and compare it with fenixManifest,
 * normalise and search for the install root, read and write navdata headers and cycle.json, and
 * clear cache folders.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Data.Sqlite;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics.CodeAnalysis;
using SQLitePCL;
using Windows.Storage;
using FileAttributes = System.IO.FileAttributes;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Checking the select-all box selects every aircraft row. The isUpdatingSelection flag is
        /// raised around the call, so the SelectionChanged events it triggers return at once
        /// instead of writing back to the checkbox.
        /// </summary>
        private void PMDGSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            if (isUpdatingSelection || PMDGAircraftListView == null) return;
            isUpdatingSelection = true;
            PMDGAircraftListView.SelectAll();
            isUpdatingSelection = false;
        }

        /// <summary>
        /// Mirrors the checked handler: SelectedItems is cleared under the same flag, so
        /// SelectionChanged does not re-enter and flip the checkbox mid-change.
        /// </summary>
        private void PMDGSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            if (isUpdatingSelection || PMDGAircraftListView == null) return;
            isUpdatingSelection = true;
            PMDGAircraftListView.SelectedItems.Clear();
            isUpdatingSelection = false;
        }

        /// <summary>
        /// Derives the three-state checkbox from the selection counts and relabels the install
        /// button. Setting IsChecked raises Checked or Unchecked, so the flag is held while it is
        /// set; those handlers see the flag and do nothing.
        /// </summary>
        private void PMDGAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isUpdatingSelection || PMDGSelectAllCheck == null || PMDGAircraftListView.Items == null) return;
            
            isUpdatingSelection = true;
            int totalCount = PMDGAircraftListView.Items.Count;
            int selectedCount = PMDGAircraftListView.SelectedItems.Count;

            // With 5 rows, 5 selected gives checked, 0 gives unchecked and 2 gives the
            // indeterminate null state. An empty list has both counts at 0 and reads as unchecked,
            // because this first test needs at least one row.
            if (totalCount > 0 && selectedCount == totalCount)
            {
                PMDGSelectAllCheck.IsChecked = true;
            }
            else if (selectedCount == 0)
            {
                PMDGSelectAllCheck.IsChecked = false;
            }
            else
            {
                PMDGSelectAllCheck.IsChecked = null; // Indeterminate
            }
            isUpdatingSelection = false;

            // The label is set after the flag drops and shows the selectedCount read before the
            // checkbox was touched.
            if (PMDGInstallButton != null)
            {
                PMDGInstallButton.Content = $"更新选中的 {selectedCount} 个机模";
            }
        }

        /// <summary>
        /// Shows the shared InfoBar with the given text. Stopping and then restarting toastTimer
        /// makes its interval count from this call, so a toast that replaces an earlier one gets
        /// the full time rather than whatever the previous one had left.
        /// </summary>
        private void ShowToast(string title, string message, InfoBarSeverity severity = InfoBarSeverity.Warning)
        {
            AppToast.Title = title;
            AppToast.Message = message;
            AppToast.Severity = severity;
            AppToast.IsOpen = true;
            toastTimer.Stop();
            toastTimer.Start();
        }

        /// <summary>
        /// Reuses the toast with an empty title, so only the message text and the severity carry
        /// information.
        /// </summary>
        private void ShowInfoBar(string message, InfoBarSeverity severity) => ShowToast("", message, severity);

        // === 应用启动时即刻进行版本检查（早于登录，避免遗漏更新）===
        private async void RootGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters here: the splash is shown and the login grid hidden before the update
            // check, so credentials, certificates and login only come into play once the check has
            // finished or thrown.
            NavView.IsPaneOpen = false;

            // 保持登录界面隐藏，启动画面接管
            AppLoginGrid.Visibility = Visibility.Collapsed;

            // 显示启动加载画面（进度环 + 状态文字）
            if (StartupLoadingGrid != null)
            {
                StartupLoadingGrid.Visibility = Visibility.Visible;
                if (StartupProgressRing != null) StartupProgressRing.Visibility = Visibility.Visible;
                if (StartupSuccessIcon != null) StartupSuccessIcon.Visibility = Visibility.Collapsed;
                if (StartupWarningIcon != null) StartupWarningIcon.Visibility = Visibility.Collapsed;
                if (StartupStatusText != null) StartupStatusText.Text = "正在检查版本更新，请稍候...";
            }

            // 读取本地版本号（用于后续更新检测比较）
            try
            {
                // The display string uses only Major.Minor.Build; for example, an assembly version
                // of 2026.8.16.0 shows as v2026.8.16 and the Revision part is dropped.
                var version = Assembly.GetEntryAssembly()?.GetName().Version;
                if (version != null)
                {
                    string verStr = $"v{version.Major}.{version.Minor}.{version.Build}";
                    if (AppVersionText != null) AppVersionText.Text = $"当前版本: {verStr}";
                    if (LoginVersionText != null) LoginVersionText.Text = $"版本: {verStr}";
                    if (StartupVersionText != null) StartupVersionText.Text = $"当前版本: {verStr}";
                }
            }
            catch (System.Exception ex) { AddLog("读取版本号失败: " + ex.Message); }

            // === 启动时版本自检：不依赖登录状态，直接检查更新 ===

            // 1. 记录当前版本、PID、exe 路径和启动时间
            WriteUpdateLog($"=== 启动版本检测开始，当前版本 {Assembly.GetEntryAssembly()?.GetName().Version}，进程 PID {Environment.ProcessId} ===");
            WriteUpdateLog($"exe 路径: {Environment.ProcessPath}，启动时间 {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            // 2. 清理更新缓存目录
            CleanupAppUpdateCache();

            // 3. 发起版本检测
            try
            {
                // The check can show the download dialog and, after a successful download, launch
                // the installer and exit before the login screen is ever reached.
                var updateCheckResult = await CheckForUpdatesEarlyAsync();
                WriteUpdateLog($"版本检测返回: {updateCheckResult}");

                // Each outcome hides the ring and shows one status icon; Error and any other value
                // share the warning icon and the "cannot get version" text. The 800 ms pause
                // happens only on this path, so an exception goes straight to the login screen.
                if (StartupProgressRing != null) StartupProgressRing.Visibility = Visibility.Collapsed;
                if (updateCheckResult == UpdateCheckResult.Latest)
                {
                    if (StartupSuccessIcon != null) StartupSuccessIcon.Visibility = Visibility.Visible;
                    if (StartupStatusText != null) StartupStatusText.Text = "已是最新版本";
                }
                else if (updateCheckResult == UpdateCheckResult.UpdateAvailable)
                {
                    if (StartupWarningIcon != null) StartupWarningIcon.Visibility = Visibility.Visible;
                    if (StartupStatusText != null) StartupStatusText.Text = "有新版可用";
                }
                else
                {
                    if (StartupWarningIcon != null) StartupWarningIcon.Visibility = Visibility.Visible;
                    if (StartupStatusText != null) StartupStatusText.Text = "无法获取版本信息";
                }

                // 停顿片刻让用户看清检测状态再进入登录界面
                await Task.Delay(800);
            }
            catch (System.Exception ex)
            {
                AddLog("版本检测异常: " + ex.Message);
                WriteUpdateLog($"版本检测异常: {ex}");
            }
            
            WriteUpdateLog($"版本检测流程结束，准备显示登录界面");
            
            // 启动画面结束，显示正常登录界面
            if (StartupLoadingGrid != null) StartupLoadingGrid.Visibility = Visibility.Collapsed;
            AppLoginGrid.Visibility = Visibility.Visible;
            
            // Credentials load before the certificate fetch and the auto-login test, so the
            // username, password and auto-login box are filled when they are read. Remote
            // certificates are fetched only when no pinned certificate is loaded, and this happens
            // before any login request.
            LoadAppCredentials();
            if (PinnedCerts.Count == 0) { await TryFetchRemoteCertsAsync(); }
            
            // 恢复登录
            if (AppAutoLoginCheck.IsChecked == true && !string.IsNullOrEmpty(AppUsernameBox.Text) && !string.IsNullOrEmpty(AppPasswordBox.Password))
            {
                // Calls the click handler directly, passing null for both sender and args.
                DoAppLogin_Click(null, null);
            }

            // 初始化 WebView
            InitializeWebViews();
            
            // 探测网络状态和 Manifest
            await FetchAllManifestsAsync();
            // CheckNetworkStatusAsync and FetchAppInfoAsync are started without await, so the
            // handler ends while they run; only the manifest fetch is awaited before them.
            CheckNetworkStatusAsync();
            
            // 拉取应用版本信息
            FetchAppInfoAsync();
        }

        // === 请求 update.json：两个独立请求接口分别支持 Inno Setup 与 ZIP 便携包 ===
        private async Task<UpdateCheckResult> CheckForUpdatesEarlyAsync()
        {
            // Returns Error when the entry assembly has no version, because there is then nothing
            // to compare. Otherwise it fetches update.json from the first candidate URL that
            // answers and compares builds; a newer build leads to the download offer. An
            // up-to-date build, or a manifest that can't be fetched or read, falls back to
            // CheckPortableUpdateAsync.
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            if (version == null) return UpdateCheckResult.Error;

            // Inno Setup 安装版：优先请求 update.json
            try
            {
                using var client = GetSecureHttpClient(10);
                client.DefaultRequestHeaders.Add("User-Agent", "Ron-Nav-Updater");
                string? manifestJson = null;
                var candidateUrls = new[] {
                    "https://updates.example/releases/latest/download/update.json",
                    "https://updates.example/api/releases/latest"
                };
                // Candidates are tried in order and the first successful body wins. An
                // HttpRequestException moves on to the next URL, while any other exception leaves
                // the loop and lands in the outer catch.
                foreach (var url in candidateUrls)
                {
                    WriteUpdateLog($"尝试候选 URL: {url}");
                    try
                    {
                        manifestJson = await client.GetStringAsync(url);
                        WriteUpdateLog($"候选 URL 成功: {url}");
                        break;
                    }
                    catch (HttpRequestException ex)
                    {
                        WriteUpdateLog($"候选 URL 失败: {url}，原因: {ex.Message}");
                        manifestJson = null;
                        continue;
                    }
                }

                WriteUpdateLog($"update.json 请求响应: {(manifestJson != null ? $"成功，长度 {manifestJson.Length}" : "失败（无网络或 404）")}");

                // An empty or missing body skips parsing and falls through to the portable check
                // after the try block.
                if (!string.IsNullOrEmpty(manifestJson))
                {
                    using var doc = JsonDocument.Parse(manifestJson);
                    var root = doc.RootElement;

                    string latestVersionStr = "";
                    int latestBuildInt = 0;
                    string installerUrl = "";
                    string updateUrl = "";

                    // 优先使用 tag_name
                    bool isDevDate = false;
                    // Two manifest shapes are accepted: a Releases-style object with tag_name, or
                    // a plain one with latest_version and latest_build. In the plain shape a
                    // missing property throws, and the outer catch handles that like a failed
                    // fetch.
                    if (root.TryGetProperty("tag_name", out var tagElement))
                    {
                        // Releases 格式的 manifest: { tag_name: "v2026.08.16", assets: [...] }
                        latestVersionStr = tagElement.GetString() ?? "";
                        // 从 tag_name 解析版本号
                        var rawVersion = latestVersionStr.TrimStart('v', 'V');
                        var dateParts = rawVersion.Split('.');
                        // Any tag with exactly three dot-separated parts takes the date branch;
                        // for example, v2026.8.16 becomes "2026"+"08"+"16", which is 20260816.
                        isDevDate = dateParts.Length == 3;
                            
                        if (isDevDate)
                        {
                            // 开发版日期 dev-YYYY.MM.DD，构造 YYYYMMDD 格式 build
                            if (!int.TryParse(dateParts[0] + dateParts[1].PadLeft(2, '0') + dateParts[2].PadLeft(2, '0'), out latestBuildInt))
                                latestBuildInt = 0;
                        }
                        else
                        {
                            // 正式版 major.minor.patch：解析 build 数字
                            int parsedBuild = 0;
                            // Only tags without exactly three parts reach here. "1.5" gives
                            // "1"+"05", which is 105; four or more parts use the first three. A
                            // single part or a non-numeric piece leaves latestBuildInt at 0, which
                            // never counts as newer.
                            if (dateParts.Length == 2 && int.TryParse(dateParts[0] + dateParts[1].PadLeft(2, '0'), out parsedBuild))
                                latestBuildInt = parsedBuild;
                            else if (dateParts.Length >= 3 && int.TryParse(dateParts[0] + dateParts[1].PadLeft(2, '0') + dateParts[2].PadLeft(2, '0'), out parsedBuild))
                                latestBuildInt = parsedBuild;
                            else
                                latestBuildInt = 0;
                        }
                    }
                    else
                    {
                        // 传统 update.json 格式
                        latestVersionStr = root.GetProperty("latest_version").GetString() ?? "";
                        latestBuildInt = root.GetProperty("latest_build").GetInt32();
                    }

                    int currentBuildInt = (version.Build > 0) ? version.Major * 10000 + version.Minor * 100 + version.Build : version.Major * 1000000 + version.Minor * 10000 + version.Revision;

                    WriteUpdateLog($"当前 build: {currentBuildInt} ({version.Major}.{version.Minor}.{version.Build})，最新 build: {latestBuildInt} ({latestVersionStr})");
                    // 正式版：build 整数比较，只有远端比本地高才弹窗
                    // 开发版：日期字符串比较（YYYYMMDD）
                    if (isDevDate)
                    {
                        WriteUpdateLog((latestBuildInt > currentBuildInt ? $"✓ 发现更新！远端构建构造为 {latestBuildInt} 数字，远高于本地 {currentBuildInt}" : $"✗ 未发现更新：远端构建构造为 {latestBuildInt} 数字，本地 {currentBuildInt}（开发版无法直接比远端编号）"));
                    }
                    else
                    {
                        WriteUpdateLog((latestBuildInt > currentBuildInt ? $"✓ 发现更新！远端 build {latestBuildInt} > 本地 build {currentBuildInt}" : $"✗ 未发现更新：远端 build {latestBuildInt} 不高于本地 build {currentBuildInt}"));
                    }

                    // Only a strictly greater remote build counts; an equal or lower one goes to
                    // the portable check instead.
                    if (latestBuildInt > currentBuildInt)
                    {
                        WriteUpdateLog($"准备弹出更新对话框...");
                        // 找安装包下载链接
                        if (root.TryGetProperty("installers", out var installersElement))
                        {
                            // Download link order: installers.x64.url comes first and is accepted
                            // only if it ends in .exe or .zip, in any case because of ToLower.
                            // Next comes the first asset whose name ends that way. update_url is
                            // the last resort and is taken with no extension test.
                            if (installersElement.TryGetProperty("x64", out var x64Element))
                            {
                                if (x64Element.TryGetProperty("url", out var urlElem))
                                {
                                    var urlVal = urlElem.GetString() ?? "";
                                    if (urlVal.ToLower().EndsWith(".exe") || urlVal.ToLower().EndsWith(".zip"))
                                    {
                                        installerUrl = urlVal;
                                        updateUrl = urlVal;
                                    }
                                }
                            }
                        }
                        
                        // Releases API 格式：从 assets 中查找
                        if (string.IsNullOrEmpty(installerUrl) && root.TryGetProperty("assets", out var assetsElem))
                        {
                            // Assets are scanned in array order and the first .exe or .zip name
                            // wins. An asset without name or browser_download_url throws into the
                            // outer catch.
                            foreach (var asset in assetsElem.EnumerateArray())
                            {
                                var assetName = asset.GetProperty("name").GetString() ?? "";
                                var assetUrl = asset.GetProperty("browser_download_url").GetString() ?? "";
                                if (assetName.ToLower().EndsWith(".exe") || assetName.ToLower().EndsWith(".zip"))
                                {
                                    installerUrl = assetUrl;
                                    updateUrl = assetUrl;
                                    WriteUpdateLog($"使用 GitHub API 格式解析到更新安装包: {assetName}");
                                    break;
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(updateUrl)) 
                        {
                            if (root.TryGetProperty("update_url", out var updateUrlElement)) 
                                updateUrl = updateUrlElement.GetString() ?? "";
                        }

                        // updateUrl, not installerUrl, is passed on; both hold the same link when
                        // an installer was found, and otherwise updateUrl may be the update_url
                        // value or empty.
                        var result = await ShowAppUpdateDownloadDialogAsync(updateUrl, latestVersionStr);
                        if (result) return UpdateCheckResult.UpdateAvailable;
                    }
                    else
                    {
                        // Inno Setup 安装版已是最新，继续检查 portable 包更新
                        var portableResult = await CheckPortableUpdateAsync();
                        // A portable update found while the installer manifest is current still
                        // reports UpdateAvailable.
                        if (portableResult) return UpdateCheckResult.UpdateAvailable;
                        return UpdateCheckResult.Latest;
                    }
                    // A newer build exists even when its download failed or was cancelled.
                    return UpdateCheckResult.UpdateAvailable;
                }
            }
            catch (System.Exception ex)
            {
                AddLog("[自动更新] 检查更新时出错: " + ex.Message);
                WriteUpdateLog($"updated.json 检查异常: {ex}");
            }

            // 兼容 ZIP 便携包版：update.json 不存在（空body或无网络），尝试 Portable 版本更新
            var portableUpdated = await CheckPortableUpdateAsync();
            // Reached after an empty manifest body or any exception above; a portable update found
            // here still reports UpdateAvailable.
            if (portableUpdated) return UpdateCheckResult.UpdateAvailable;
            // update.json could not be fetched or read and no portable update was found, so the
            // version is unknown.
            return UpdateCheckResult.Error;
        }

        /// <summary>
        /// Opens updateUrl with the system handler for its scheme, and a blank value only logs. The
        /// launch task is not awaited, so the success log means the request was issued, not that
        /// the page opened. A malformed address throws from the Uri constructor and is logged.
        /// </summary>
        private void TryOpenDownloadPage(string updateUrl)
        {
            if (string.IsNullOrWhiteSpace(updateUrl))
            {
                AddLog("[自动更新] 没有可用的下载页地址");
                return;
            }

            try
            {
                Windows.System.Launcher.LaunchUriAsync(new Uri(updateUrl));
                AddLog("[自动更新] 已打开下载页");
            }
            catch (System.Exception ex)
            {
                AddLog("打开更新链接失败: " + ex.Message);
            }
        }

        // === 应用更新下载引导窗口 ===
        private void ShowAppUpdateDialog(string version, string installerUrl) => _ = ShowAppUpdateDownloadDialogAsync(installerUrl, version);

        /// <summary>
        /// Shows a progress dialog while DownloadUpdatesZipAsync writes the file into the update
        /// cache folder, then either launches the installer or closes the dialog. Returns the
        /// download's own success flag, or false when anything in between throws.
        /// </summary>
        private async Task<bool> ShowAppUpdateDownloadDialogAsync(string installerUrl, string latestVersionStr)
        {
            var cacheDir = GetAppUpdateCacheDir();
            // The file goes into the cache folder that is emptied at each startup. The random file
            // name keeps two downloads of the same version apart, and the .exe extension is used
            // whatever the download URL ended with.
            string targetPath = Path.Combine(cacheDir, $"RalvoRio_Update_{latestVersionStr:yyyyMMdd}_{Path.GetRandomFileName()}.exe");
            long downloadedBytes = 0;
            string progressHtml = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>body{{margin:0;font-family:'Segoe UI',Arial,sans-serif;background:#111;color:#eee;font-size:13px;padding:16px;}}h3{{color:#00E5FF;margin:0 0 14px 0;font-size:14px;}}.pr{{width:100%;height:8px;background:rgba(255,255,255,0.12);border-radius:4px;overflow:hidden;margin-bottom:10px;}}.fi{{height:100%;width:0%;background:#00E5FF;transition:width .3s;}}.lb{{display:flex;justify-content:space-between;font-size:11px;color:#999;margin-bottom:12px;}}.tx{{padding:10px;background:rgba(15,15,15,0.92);border-radius:4px;border:1px solid rgba(0,229,255,0.2);font-size:12px;max-height:220px;overflow-y:auto;margin-bottom:6px;line-height:1.6;}}.tx p{{margin:4px 0;}}.cf{{color:#00E5FF;font-weight:bold;}}.di{{color:#FFD54F;}}.er{{color:#EF5350;}}.hl{{color:#99FFFF;font-weight:bold;}}</style></head><body><h3>🚀 正在下载应用更新安装包...</h3><div class=\"pr\"><div class=\"fi\" id=\"b\"></div></div><div class=\"lb\"><span id=\"dt\">0 MB / 0 MB</span><span id=\"pc\">0%</span></div><div class=\"tx\" id=\"l\"></div><p id=\"sm\" style=\"color:#00E5FF;font-size:12px;margin:8px 0 0;\">下载期间此窗口禁止关闭，请稍候...</p></body></html>";
            
            var progressDialog = new ContentDialog
            {
                Title = "🚀 下载应用更新",
                Content = new WebView2 { Width = 500, Height = 280, DefaultBackgroundColor = Microsoft.UI.Colors.Transparent },
                CloseButtonText = "取消下载 (下载完自动安装)",
                XamlRoot = Content.XamlRoot,
                Style = (Style)Application.Current.Resources["DefaultContentDialogStyle"]
            };

            // Turns byte counts into the bar width, the percent and the MB labels by running
            // script against the elements with ids b, pc and dt; the script's own try/catch
            // ignores missing elements. When the total is 0 or less it takes the downloaded value,
            // so the bar reads 100%. For example, 5,242,880 of 20,971,520 bytes gives 25% and "5.0
            // MB / 20.0 MB".
            void UpdateProgress(long downloaded, long total)
            {
                downloaded = Math.Max(0, downloaded);
                if (total <= 0) total = downloaded;
                var pct = total > 0 ? Math.Min(100, (int)(downloaded * 100 / total)) : 0;
                var downloadedMb = (downloaded / 1024.0 / 1024.0).ToString("F1");
                var totalMb = (total / 1024.0 / 1024.0).ToString("F1");
                (progressDialog.Content as WebView2)?.ExecuteScriptAsync($"try{{document.getElementById('b').style.width='{pct}%';document.getElementById('pc').innerText='{pct}%';document.getElementById('dt').innerText='{downloadedMb} MB / {totalMb} MB';}}catch(e){{}}");
            }

            // While IsAppUpdatePreparing is set the dialog is left open. Otherwise it is hidden
            // and ProgressDialog_Closed is detached, so that handler runs only once. Each step has
            // its own try, so a failing Hide still lets the unsubscribe run.
            void CloseWithStateSafety()
            {
                if (IsAppUpdatePreparing) return;
                try { progressDialog.Hide(); } catch { }
                try { progressDialog.Closed -= ProgressDialog_Closed; } catch { }
            }

            // Fires whenever the dialog closes, including through the cancel button, and defers to
            // CloseWithStateSafety, which also detaches it.
            void ProgressDialog_Closed(ContentDialog sender, ContentDialogClosedEventArgs args)
            {
                if (IsAppUpdatePreparing) return;
                CloseWithStateSafety();
            }
            progressDialog.Closed += ProgressDialog_Closed;
            // 「取消下载」按钮中止正在进行的下载（DownloadUpdatesZipAsync 监听 _appUpdateCts）
            progressDialog.CloseButtonClick += (s, a) => _appUpdateCts?.Cancel();

            try
            {
                // ShowAsync is discarded rather than awaited: awaiting it would hold this method
                // until the dialog closed, and the download below would not start until then.
                _ = progressDialog.ShowAsync();

                // Progress<T> posts each report to the context it was created on, which is the UI
                // thread here, so UpdateProgress and its WebView2 script calls run there.
                var progress = new Progress<(long Downloaded, long Total)>(p => 
                {
                    downloadedBytes = p.Downloaded;
                    UpdateProgress(p.Downloaded, p.Total);
                });

                var downloadTaskResult = await DownloadUpdatesZipAsync(installerUrl, targetPath, progress);

                // 下载成功或失败后处理窗口
                if (IsAppUpdatePreparing)
                {
                    // IsAppUpdatePreparing decides the next step. When it is set, a good download
                    // launches the installer and exits, and a failed one clears the flag, closes
                    // the dialog and shows an error toast. When it is clear, the dialog just
                    // closes whatever the result.
                    if (downloadTaskResult)
                    {
                        LaunchInstallerAndExit(targetPath);
                    }
                    else
                    {
                        // The flag reset, the close and the toast are queued as a single
                        // dispatcher item, so they run together on the UI thread.
                        DispatcherQueue.TryEnqueue(() => {
                            // The flag is left over from an earlier download; this one failed, so
                            // nothing is being prepared and the dialog may close.
                            IsAppUpdatePreparing = false;
                            CloseWithStateSafety();
                            ShowToast("更新失败", "下载未完成，无法安装升级包", InfoBarSeverity.Error);
                        });
                    }
                }
                else
                {
                    CloseWithStateSafety();
                }
                return downloadTaskResult;
            }
            catch (Exception ex)
            {
                // An exception from the download or the launch closes the dialog, subject to the
                // same flag check, and reports false.
                AddLog("[自动更新] 下载进程发生错误: " + ex.Message);
                CloseWithStateSafety();
                return false;
            }
        }

        /// <summary>
        /// Starts the downloaded installer through the shell and then quits the app.
        /// /CLOSEAPPLICATIONS and /LOG=path are Inno Setup switches: the first closes applications
        /// that hold files setup replaces, and the second writes a setup log, here
        /// ron_setup_install.log in the temp folder.
        /// </summary>
        private bool LaunchInstallerAndExit(string installerPath)
        {
            try
            {                // 启动 InnoSetup 安装程序：/CLOSEAPPLICATIONS /LOG 参数
                var logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ron_setup_install.log");
                var psi = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = $"/CLOSEAPPLICATIONS /LOG=\"{logFile}\"",
                    UseShellExecute = true
                };
                Process.Start(psi);
                // The flag is set only after Process.Start returns, so a failed start leaves it
                // unchanged. Once it is set, CloseWithStateSafety keeps the progress dialog open
                // until the exit.
                IsAppUpdatePreparing = true;
                AddLog("[自动更新] 已启动安装程序，即将退出当前版本");
                
                // Exit is queued rather than called inline, so it runs as a later dispatcher item
                // after this call has returned true.
                DispatcherQueue.TryEnqueue(() =>
                {
                    Microsoft.UI.Xaml.Application.Current.Exit();
                });
                return true;
            }
            catch (Exception ex)
            {
                AddLog("[自动更新] 启动安装程序失败: " + ex.Message);
                // The failure toast is queued on the dispatcher as well, and the method returns
                // false to its caller at once.
                DispatcherQueue.TryEnqueue(() =>
                {
                    ShowToast("更新失败", "无法启动安装程序: " + ex.Message, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                });
                return false;
            }
        }

        // === App cleanup：清理应用更新临时缓存目录 ===
        private static string GetAppUpdateCacheDir()
        {
            // Builds the temp-folder path once and caches it in the static _appUpdateCacheDir;
            // later calls return the cached string without touching the disk. CreateDirectory does
            // nothing when the folder already exists.
            if (!string.IsNullOrEmpty(_appUpdateCacheDir)) return _appUpdateCacheDir;
            _appUpdateCacheDir = Path.Combine(Path.GetTempPath(), "RalvoRio_Update");
            Directory.CreateDirectory(_appUpdateCacheDir);
            return _appUpdateCacheDir;
        }

        private static void CleanupAppUpdateCache()
        {
            try
            {
                // Deletes every file directly in the cache folder and leaves subfolders alone.
                // Each delete has its own try, so one locked file doesn't stop the rest, and a
                // failure to list the folder is ignored too.
                foreach (var file in Directory.GetFiles(GetAppUpdateCacheDir()))
                    try { File.Delete(file); } catch { }
            }
            catch { }
        }

        // === Fenix 版本信息读取 ===
        private void UpdateFenixCurrentVersion(string path)
        {
            // Reads the installed Fenix navdata cycle from nd.db3, then sets the version text, its
            // colour, the overview list and isFenixUpdateAvailable. The flag is cleared first, so
            // every early exit leaves it false; a blank path returns without touching the UI.
            isFenixUpdateAvailable = false;
            if (string.IsNullOrWhiteSpace(path)) return;

            var ndDbPath = Path.Combine(path, "nd.db3");
            var statusItems = new List<FenixStatusItem>();

            // A missing database fills the overview and returns before UpdateNavDataBadges is
            // called, unlike the other paths.
            if (!File.Exists(ndDbPath))
            {
                FenixCurrentVersionText.Text = "当前安装版本: 未找到";
                FenixCurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                statusItems.Add(new FenixStatusItem { StatusText = "未检测到安装数据", StatusColor = new SolidColorBrush(Microsoft.UI.Colors.Gray) });
                if (FenixOverviewList != null) FenixOverviewList.ItemsSource = statusItems;
                return;
            }

            try
            {
                SQLitePCL.Batteries_V2.Init();
                // Opened read-only with pooling off, so the database isn't modified and the file
                // handle is released when conn is disposed.
                using var conn = new SqliteConnection($"Data Source={ndDbPath};Mode=ReadOnly;Pooling=False;");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT val FROM config WHERE key = 'CycleName'";
                var result = cmd.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    string currentVersion = result.ToString() ?? "";
                    
                    // 根据清单比较计算远端版本
                    string? latestCycleVersion = "";
                    // The latest version comes from the manifest: the release keyed by
                    // current.cycle, the revision whose rev equals current.rev, and that
                    // revision's file.version. Any missing link leaves the value empty.
                    if (fenixManifest?.releases != null && fenixManifest.current != null)
                    {
                        string newCycle = fenixManifest.current.cycle;
                        int newRev = fenixManifest.current.rev;

                        if (fenixManifest.releases.TryGetValue(newCycle, out var release) && release.revisions != null)
                        {
                            var revision = release.revisions.FirstOrDefault(x => x.rev == newRev);
                            if (revision?.file != null)
                            {
                                latestCycleVersion = revision.file.version ?? "";
                            }
                        }
                    }

                    // An empty latest version means no comparison, so the raw version is shown in
                    // gray. Otherwise an exact, case-sensitive string match shows as latest in
                    // green. Any difference, older or newer, shows as updatable in red and sets
                    // the update flag.
                    if (!string.IsNullOrEmpty(latestCycleVersion))
                    {
                        if (currentVersion == latestCycleVersion)
                        {
                            FenixCurrentVersionText.Text = $"当前安装版本: {currentVersion} (最新)";
                            FenixCurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Green);
                            statusItems.Add(new FenixStatusItem { StatusText = $"版本: {currentVersion} (最新)", StatusColor = new SolidColorBrush(Microsoft.UI.Colors.Green) });
                        }
                        else
                        {
                            isFenixUpdateAvailable = true;
                            FenixCurrentVersionText.Text = $"当前安装版本: {currentVersion} (可更新)";
                            FenixCurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                            statusItems.Add(new FenixStatusItem { StatusText = $"版本: {currentVersion} (可更新)", StatusColor = new SolidColorBrush(Microsoft.UI.Colors.Red) });
                        }
                    }
                    else
                    {
                        FenixCurrentVersionText.Text = $"当前安装版本: {currentVersion}";
                        FenixCurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                        statusItems.Add(new FenixStatusItem { StatusText = $"版本: {currentVersion}", StatusColor = new SolidColorBrush(Microsoft.UI.Colors.Gray) });
                    }
                }
                else
                {
                    FenixCurrentVersionText.Text = "当前安装版本: 未知 (数据文件格式错误)";
                    FenixCurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                    statusItems.Add(new FenixStatusItem { StatusText = "版本未知", StatusColor = new SolidColorBrush(Microsoft.UI.Colors.Gray) });
                }
            }
            catch (Exception ex)
            {
                FenixCurrentVersionText.Text = "当前安装版本: 读取失败";
                FenixCurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                statusItems.Add(new FenixStatusItem { StatusText = "读取失败", StatusColor = new SolidColorBrush(Microsoft.UI.Colors.Red) });
                AddLog("读取 Fenix 数据库失败: " + ex.Message);
            }

            // Reached after both the read and the exception paths, so the list and the nav badges
            // reflect this read either way.
            if (FenixOverviewList != null) FenixOverviewList.ItemsSource = statusItems;
            UpdateNavDataBadges();
        }

        // 清理 ProgramData 下的 Fenix Navdata 缓存文件
        private void ClearFenixCache(string installPath)
        {
            // Deletes every file directly inside the Fenix Navdata folder under the common
            // application data folder. installPath is only tested for blank; the folder doesn't
            // depend on it. Logging is queued through DispatcherQueue. Because the loop sits
            // inside one try, the first delete that throws ends it and the remaining files stay.
            try
            {
                if (string.IsNullOrWhiteSpace(installPath)) return;
                string fenixCacheDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 
                    "Fenix",
                    "Navdata");

                if (Directory.Exists(fenixCacheDir))
                {
                    foreach (var file in Directory.GetFiles(fenixCacheDir))
                    {
                        File.Delete(file);
                        var fileName = Path.GetFileName(file);
                        DispatcherQueue.TryEnqueue(() => {
                            AddLog($"已清理 Fenix 缓存: {fileName}");
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                DispatcherQueue.TryEnqueue(() => {
                    AddLog("清理 Fenix 缓存失败: " + ex.Message);
                });
            }
        }
        /// <summary>
        /// This is the folder whose navdata files ClearFenixDfdCache removes; it sits beside the
        /// Navdata folder.
        /// </summary>
        private static string GetFenixDfdDir() => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Fenix",
            "NavdataDFD");

        // 兼容旧设置值和主程序本身的 Data 目录：统一折叠到 FenixSim A320 安装根目录
        private static string NormalizeFenixV3Root(string path)
        {
            // Maps a stored path to the FenixSim A320 root after trimming trailing separators, and
            // the suffix tests ignore case. D:\FenixSim A320\deps\systems\DefaultData\ becomes
            // D:\FenixSim A320, and D:\FenixSim A320\deps\DefaultData goes two parents up to the
            // same root. D:\FenixSim A320\deps becomes its parent, and any other path comes back
            // trimmed.
            string full = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string dataSuffix = Path.Combine("deps", "systems", "DefaultData");
            if (full.EndsWith(dataSuffix, StringComparison.OrdinalIgnoreCase))
                return full[..^dataSuffix.Length].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            string depsDataSuffix = Path.Combine("deps", "DefaultData");
            if (full.EndsWith(depsDataSuffix, StringComparison.OrdinalIgnoreCase))
                return Path.GetDirectoryName(Path.GetDirectoryName(full)) ?? full;

            if (string.Equals(Path.GetFileName(full), "deps", StringComparison.OrdinalIgnoreCase))
                return Path.GetDirectoryName(full) ?? full;

            return full;
        }

        /// <summary>
        /// This data folder's presence is what marks a directory as a Fenix root in
        /// SearchForFenixRootDir.
        /// </summary>
        private static string FenixV3DefaultDataDir(string root) =>
            Path.Combine(root, "deps", "systems", "DefaultData");

        /// <summary>
        /// Takes the first run of digits and puts a 5 in front of it, padded to at least two
        /// digits: "rev 3" becomes "503", "12" becomes "512" and "123" becomes "5123". Input with
        /// no digits comes back unchanged, a run too long for int comes back as those digits, and
        /// blank input gives "".
        /// </summary>
        private static string FormatFenixRevision(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var match = Regex.Match(raw, @"\d+");
            if (!match.Success) return raw;
            if (!int.TryParse(match.Value, out int rev)) return match.Value;
            return $"5{rev:D2}";
        }

        /// <summary>
        /// Writes the revision into every row of tbl_hdr_header, since there is no WHERE clause,
        /// through a bound parameter. The read-only attribute is cleared first so SQLite can open
        /// the file for writing. Zero affected rows throws, and both that and SQLite errors reach
        /// the caller.
        /// </summary>
        private static void SetS3dbRevision(string dbPath, string revision)
        {
            // 修改前先清理只读位
            var attrs = File.GetAttributes(dbPath);
            if ((attrs & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(dbPath, attrs & ~FileAttributes.ReadOnly);

            SQLitePCL.Batteries_V2.Init();
            using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE tbl_hdr_header SET revision = $rev";
            cmd.Parameters.AddWithValue("$rev", revision);
            int rows = cmd.ExecuteNonQuery();
            if (rows == 0)
                throw new Exception("tbl_hdr_header 中没有可更新的记录");
        }

        /// <summary>
        /// Returns the cycle and revision fields as strings. A missing file, a root that isn't an
        /// object, any read or parse error, or a missing field gives empty strings.
        /// </summary>
        private static (string cycle, string revision) ReadFenixCycleJson(string jsonPath)
        {
            try
            {
                if (!File.Exists(jsonPath)) return ("", "");
                var node = JsonNode.Parse(File.ReadAllText(jsonPath)) as JsonObject;
                if (node == null) return ("", "");
                return (node["cycle"]?.ToString() ?? "", node["revision"]?.ToString() ?? "");
            }
            catch { return ("", ""); }
        }

        /// <summary>
        /// Copies the package's cycle.json over destPath, then rewrites it with name set to Fenix
        /// and indented formatting. A null or missing source only logs. If parsing fails after the
        /// copy, the copied file stays as it came and the failure is logged.
        /// </summary>
        private void WriteFenixCycleJson(string destPath, string? sourceJson)
        {
            if (sourceJson == null || !File.Exists(sourceJson))
            {
                AddLog("安装包内N/A cycle.json，已跳过");
                return;
            }
            try
            {
                File.Copy(sourceJson, destPath, true);
                // 把 name 改为 "Fenix"
                var node = JsonNode.Parse(File.ReadAllText(destPath)) as JsonObject;
                if (node != null)
                {
                    node["name"] = "Fenix";
                    File.WriteAllText(destPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
                AddLog("已写入 cycle.json (name=Fenix)");
            }
            catch (Exception ex)
            {
                AddLog("修改 cycle.json 名称失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads cycle and revision from the first header row. No row gives empty strings, and a
        /// NULL column gives "" because DBNull's ToString is empty. Open and query errors are not
        /// caught here.
        /// </summary>
        private static (string cycle, string revision) ReadS3dbHeader(string dbPath)
        {
            SQLitePCL.Batteries_V2.Init();
            using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT cycle, revision FROM tbl_hdr_header LIMIT 1";
            using var rdr = cmd.ExecuteReader();
            if (rdr.Read())
                return (rdr["cycle"]?.ToString() ?? "", rdr["revision"]?.ToString() ?? "");
            return ("", "");
        }

        /// <summary>
        /// Deletes the DFD cache files: with activeOnly only the three navdata-active files,
        /// otherwise 3 names × 3 suffixes, which is 9 files. Missing files are skipped, and each
        /// delete logs its own success or error, so one failure doesn't stop the rest.
        /// </summary>
        private void ClearFenixDfdCache(bool activeOnly = false)
        {
            string cacheDir = GetFenixDfdDir();
            if (!Directory.Exists(cacheDir)) return;

            string[] names = activeOnly
                ? new[] { "navdata-active" }
                : new[] { "navdata-active", "navdata-default", "navdata-standby" };
            string[] suffixes = { ".db3", ".db3.source.sha256", ".manifest.json" };
            foreach (var name in names)
            {
                foreach (var suffix in suffixes)
                {
                    string path = Path.Combine(cacheDir, name + suffix);
                    if (!File.Exists(path)) continue;
                    try { File.Delete(path); AddLog($"已清理 DFD 缓存: {name}{suffix}"); }
                    catch (Exception ex) { AddLog($"清理 DFD 缓存失败 {name}{suffix}: {ex.Message}"); }
                }
            }
        }

        /// <summary>
        /// Scans ready fixed drives in the order DriveInfo lists them and returns the first Fenix
        /// root found, or null.
        /// </summary>
        private string? FindFenixV3Root()
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;

                string? found = SearchForFenixRootDir(drive.RootDirectory.FullName, 0);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Depth 0 is a drive root. A folder named FenixSim A320, in any case, that contains
        /// deps\systems\DefaultData is returned. Subfolders are entered only below depth 3, so
        /// D:\a\b\FenixSim A320 at depth 3 is found but D:\a\b\c\FenixSim A320 is not.
        /// </summary>
        private string? SearchForFenixRootDir(string parentDir, int depth)
        {
            if (depth > 3) return null;

            // 检查父目录本身是否已经是 FenixSim A320
            if (string.Equals(Path.GetFileName(parentDir), "FenixSim A320", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(FenixV3DefaultDataDir(parentDir)))
                return parentDir;

            if (depth < 3)
            {
                string[] directories;
                try { directories = Directory.GetDirectories(parentDir); }
                catch (Exception) { return null; }

                // System folders and reparse points such as junctions and symbolic links are
                // skipped, which keeps the walk from following a link back into itself. A folder
                // whose attributes can't be read is skipped, and a parent that can't be listed
                // ends its branch with null.
                foreach (var dir in directories)
                {
                    try
                    {
                        var attrs = File.GetAttributes(dir);
                        if ((attrs & FileAttributes.System) != 0) continue;
                        if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch (Exception) { continue; }

                    string? found = SearchForFenixRootDir(dir, depth + 1);
                    if (found != null) return found;
                }
            }

            return null;
        }
    }
}
