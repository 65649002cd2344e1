/*
 * Holds the MainWindow logic for dialogs, application updates, web-account login and
 * navigation-data package installs. Update downloads stream to disk through a certificate-pinning
 * HttpClient and are cancelled through the shared _appUpdateCts field. The portable update path
 * lets Velopack find, download and apply a release. A successful login is written to the registry
 * at once, then pushed into the interface and both web views through a queued dispatcher callback.
 * Package installs download, check size and SHA-256, optionally merge volumes, extract and copy,
 * in that order, with DownloadBlueBirdPackageFileAsync and VerifyPackageFileAsync as the inner
 * steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        // 应用更新的发布地址（update.json 与便携版更新包所在目录），与 CheckForUpdatesEarlyAsync 的首个候选 URL 同源
        private const string AppUpdateFeedUrl = "https://updates.example/releases/latest/download/";

        #region 通用对话框
        /// <summary>
        /// Returns true only for the primary button. DefaultButton is Close, so pressing Enter acts
        /// as cancel rather than confirming.
        /// </summary>
        private async Task<bool> ShowConfirmDialogAsync(string title, string content)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                PrimaryButtonText = "确定",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
            };
            // Esc 与关闭按钮都算取消，只有主按钮返回 true
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }

        private async Task ShowMessageAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "提示",
                Content = message,
                CloseButtonText = "确定",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
            };
            await dialog.ShowAsync();
        }
        #endregion

        #region 下载辅助
        /// <summary>可读的文件大小，如 "512 B"、"12.3 MB"。</summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            // Below 1024 the count is printed as a whole number with no decimal; for example, 512
            // gives "512 B".
            if (bytes < 1024) return $"{bytes} B";
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until the value is under 1024 or the unit is TB. Example: 12,900,000
            // bytes becomes 12,597.66 KB, then 12.30 MB, printed as "12.3 MB".
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return $"{value:F1} {units[unit]}";
        }

        /// <summary>
        /// 新建一个走证书固定校验的 HttpClient；每次调用都是新实例，由调用方释放。
        /// </summary>
        private static HttpClient GetSecureHttpClient(int timeoutSeconds)
        {
            // Every TLS connection made by the returned client passes its server certificate to
            // ValidatePinnedCert, whose result decides whether the connection proceeds.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = ValidatePinnedCert
            };
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }
        #endregion

        #region 应用更新
        /// <summary>
        /// 下载更新安装包到 targetPath 并汇报进度。下载弹窗的「取消下载」通过 _appUpdateCts 中止。
        /// 只有文件完整落盘才置 IsAppUpdatePreparing（随后由弹窗启动安装程序）；失败或取消时删除残留文件，标志保持 false。
        /// </summary>
        private async Task<bool> DownloadUpdatesZipAsync(string url, string targetPath, IProgress<(long Downloaded, long Total)> progress)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                AddLog("[自动更新] 没有可用的安装包下载地址");
                return false;
            }

            var cts = new CancellationTokenSource();
            // Publishing the source lets the download dialog cancel this run. It replaces whatever
            // source an earlier call left in the field.
            _appUpdateCts = cts;
            var token = cts.Token;
            WriteUpdateLog($"开始下载更新安装包: {url} -> {targetPath}");
            try
            {
                string dir = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // 1800 seconds gives a 30-minute timeout. The client and the handler it owns are
                // disposed when execution leaves the try block.
                using var client = GetSecureHttpClient(1800);
                client.DefaultRequestHeaders.Add("User-Agent", "Ron-Nav-Updater");
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk below instead of being buffered in memory first.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                // Total is -1 when the server sends no Content-Length. The progress receiver then
                // gets -1, and the completeness check after the loop is skipped.
                long total = response.Content.Headers.ContentLength ?? -1;

                // The read-write loop runs on the thread pool, so its awaits do not resume on the
                // UI thread. The same token cancels both the task and each read and write.
                long done = await Task.Run(async () =>
                {
                    using var input = await response.Content.ReadAsStreamAsync(token);
                    // FileMode.Create truncates any earlier file at targetPath. The stream uses
                    // asynchronous I/O with an 80 KB buffer matching the read buffer.
                    using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                    var buffer = new byte[81920];
                    long read = 0;
                    int n;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Starting at -1000 makes the first chunk report at once, since elapsed time
                    // minus -1000 is at least 1000 ms.
                    long lastReport = -1000;
                    while ((n = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, n), token);
                        read += n;
                        // 进度最多约每 200 ms 汇报一次，避免刷爆界面线程
                        if (sw.ElapsedMilliseconds - lastReport >= 200)
                        {
                            lastReport = sw.ElapsedMilliseconds;
                            progress?.Report((read, total));
                        }
                    }
                    return read;
                }, token);

                // A final report carries the exact byte count, which the 200 ms throttle may have
                // skipped for the last chunks.
                progress?.Report((done, total));
                // Example: with 50,000,000 bytes expected and 49,000,000 received, this throws
                // with "46.7 MB/47.7 MB". The general catch logs it, and the partial file is then
                // deleted.
                if (total > 0 && done != total)
                    throw new IOException($"下载不完整（{FormatBytes(done)}/{FormatBytes(total)}）");

                WriteUpdateLog($"更新安装包下载完成，大小 {done} 字节");
                IsAppUpdatePreparing = true;
                return true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation from this method's own token arrives here. An HttpClient
                // timeout also throws OperationCanceledException, but the token is not cancelled,
                // so it falls to the general catch.
                AddLog("[自动更新] 已取消下载更新");
                WriteUpdateLog("更新安装包下载已取消");
            }
            catch (Exception ex)
            {
                AddLog("[自动更新] 下载更新失败: " + ex.Message);
                WriteUpdateLog($"更新安装包下载失败: {ex}");
            }
            finally
            {
                // Clears the shared field only when it still holds this run's source, so a newer
                // download that replaced it keeps its own.
                if (ReferenceEquals(_appUpdateCts, cts)) _appUpdateCts = null;
                cts.Dispose();
            }

            // Reached only from the two catch blocks, since success returns inside try. Any error
            // while deleting the partial file is ignored.
            try { if (File.Exists(targetPath)) File.Delete(targetPath); } catch { }
            return false;
        }

        /// <summary>
        /// 便携（ZIP）版的更新：用 Velopack 在发布目录查找新版本，找到则下载、应用并重启。
        /// 返回 true 表示已找到并开始更新；非便携版、没有新版本或出错均返回 false。
        /// </summary>
        private async Task<bool> CheckPortableUpdateAsync()
        {
            try
            {
                var mgr = new UpdateManager(new SimpleWebSource(AppUpdateFeedUrl));
                // Both conditions must hold. An app not installed through Velopack, or installed
                // but not portable, skips the check and returns false.
                if (!mgr.IsInstalled || !mgr.IsPortable)
                {
                    WriteUpdateLog("非便携版，跳过 Portable 更新检查");
                    return false;
                }

                var info = await mgr.CheckForUpdatesAsync();
                if (info == null)
                {
                    WriteUpdateLog($"Portable 版已是最新（当前 {mgr.CurrentVersion}）");
                    return false;
                }

                var target = info.TargetFullRelease;
                AddLog($"[自动更新] 发现便携版新版本 {target.Version}，正在下载...");
                WriteUpdateLog($"Portable 发现更新: {mgr.CurrentVersion} -> {target.Version}");
                await mgr.DownloadUpdatesAsync(info);
                WriteUpdateLog("Portable 更新包下载完成，应用更新并重启");
                // ApplyUpdatesAndRestart is called only after DownloadUpdatesAsync has fetched the
                // package for the same target release.
                mgr.ApplyUpdatesAndRestart(target);
                return true;
            }
            catch (Exception ex)
            {
                // Every exception, network errors included, goes only to the update log, not to
                // AddLog, and is reported as false like the no-update case.
                WriteUpdateLog($"Portable 更新检查失败: {ex}");
                return false;
            }
        }
        #endregion

        #region 网页账号登录
        /// <summary>
        /// 网页账号登录成功后的唯一写入点：保存 LoadSavedCredentials / 恢复会话读取、注销时删除的注册表值，
        /// 再把界面切到已登录状态并重新加载 Web / Chart 页面。
        /// </summary>
        private void ApplyWebLoginSuccess(string username, string password, string expireText)
        {
            // The flag is set before the registry write, so the logged-in state holds even if
            // saving fails below.
            isWebLoggedIn = true;
            string expire = string.IsNullOrWhiteSpace(expireText) ? "永久 / 未知" : expireText;
            // Read once here. An empty string means no session was found; it skips both the
            // registry write of SavedSession and the cookie injection.
            string session = GetLoginSessionId();

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Dalreno Ocean\Navdata_Updater"))
                {
                    // 未放置「记住我」勾选框时按读取端的默认值（记住）处理
                    if (RememberMeCheck == null || RememberMeCheck.IsChecked == true)
                    {
                        key.SetValue("SavedUsername", username ?? "");
                        // Whatever ProtectPassword returns is stored, and a null result is stored
                        // as an empty string.
                        key.SetValue("SavedPassword", ProtectPassword(password) ?? "");
                        key.SetValue("RememberMe", 1);
                    }
                    else
                    {
                        key.DeleteValue("SavedUsername", false);
                        key.DeleteValue("SavedPassword", false);
                        key.SetValue("RememberMe", 0);
                    }
                    // 会话 Cookie 取不到时（如沿用已在线的会话）保留原先保存的会话
                    if (!string.IsNullOrEmpty(session)) key.SetValue("SavedSession", session);
                    key.SetValue("SavedWebExpire", expire);
                }
            }
            catch (Exception ex)
            {
                // A registry failure is only logged; the interface still switches to the logged-in
                // state below.
                AddLog("保存网页登录信息失败: " + ex.Message);
            }

            // 登录浮层在此刻读取：弹窗登录在本方法返回后立即关闭浮层，早于下面排队的步骤
            bool loginOverlayShown = NativeLoginGrid != null && NativeLoginGrid.Visibility == Visibility.Visible;
            // Everything in this callback runs later on the window's UI thread, after this method
            // has returned.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (UcWebUsernameBox != null) UcWebUsernameBox.Text = username ?? "";
                if (UcWebPasswordBox != null) UcWebPasswordBox.Password = password ?? "";
                if (LoginErrorText != null) LoginErrorText.Text = "";
                if (UcWebLoginErrorText != null) UcWebLoginErrorText.Text = "";

                if (WebUsernameText != null) WebUsernameText.Text = username ?? "";
                if (WebExpireText != null) WebExpireText.Text = expire;
                if (WebAccountInfoPanel != null) WebAccountInfoPanel.Visibility = Visibility.Visible;
                if (WebAccountLoginPanel != null) WebAccountLoginPanel.Visibility = Visibility.Collapsed;

                // 与启动恢复会话相同：把会话 Cookie 写进地图与航图两个 WebView
                if (!string.IsNullOrEmpty(session))
                {
                    try
                    {
                        // Each view gets the cookie only if its CoreWebView2 already exists. The
                        // cookie is scoped to the site's domain with path "/".
                        if (MyWebView?.CoreWebView2 != null)
                            MyWebView.CoreWebView2.CookieManager.AddOrUpdateCookie(MyWebView.CoreWebView2.CookieManager.CreateCookie("PHPSESSID", session, "navportal.example", "/"));
                        if (ChartWebView?.CoreWebView2 != null)
                            ChartWebView.CoreWebView2.CookieManager.AddOrUpdateCookie(ChartWebView.CoreWebView2.CookieManager.CreateCookie("PHPSESSID", session, "navportal.example", "/"));
                    }
                    catch (Exception ex) { AddLog("写入网页会话失败: " + ex.Message); }
                }

                // 登录前加载的是未登录页面，清掉已加载标记让两个页面按新会话重新加载
                isMapLoaded = false;
                isChartLoaded = false;
                // 撤下地图上的「需要登录网页账号」页面，让重新加载的地图露出来
                if (MapContainer != null) MapContainer.Content = null;
                // Uses the visibility captured before queuing. The page grid matching the selected
                // navigation tag is shown: "Web" shows WebGrid, "Chart" shows ChartGrid, and any
                // other tag shows neither.
                if (loginOverlayShown)
                {
                    NativeLoginGrid.Visibility = Visibility.Collapsed;
                    var selectedTag = (NavView.SelectedItem as NavigationViewItem)?.Tag?.ToString();
                    if (selectedTag == "Web" && WebGrid != null) WebGrid.Visibility = Visibility.Visible;
                    else if (selectedTag == "Chart" && ChartGrid != null) ChartGrid.Visibility = Visibility.Visible;
                }
                // These calls run after the loaded flags were cleared, so both pages load again
                // under the new session.
                LoadWebPageIfNeeded("Web");
                LoadWebPageIfNeeded("Chart");

                _ = RefreshBindStatusAsync();
                ShowToast("登录成功", $"已登录航图系统账号: {username}", InfoBarSeverity.Success);
            });
        }

        /// <summary>登录客户端 Cookie 容器里的 PHPSESSID（登录站点的优先），没有则返回空串。</summary>
        private static string GetLoginSessionId()
        {
            try
            {
                var cookies = loginHandler.CookieContainer;
                // Cookies sent to AuthDomain are checked first; an expired or empty one there is
                // passed over.
                var own = cookies.GetCookies(new Uri(AuthDomain))["PHPSESSID"];
                if (own != null && !own.Expired && !string.IsNullOrEmpty(own.Value)) return own.Value;
                // Falls back to the first live, non-empty PHPSESSID of any domain in the
                // container.
                var any = cookies.GetAllCookies().FirstOrDefault(c => c.Name == "PHPSESSID" && !c.Expired && !string.IsNullOrEmpty(c.Value));
                return any?.Value ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 从登录失败时返回的页面里取出简短的错误提示：依次找脚本 alert 的文字、class/id 带 error/alert/msg 等字样的元素、
        /// 页面正文；都没有时给出通用提示。
        /// </summary>
        private static Task<string> ParseLoginError(string html)
        {
            const string fallback = "登录失败，请检查用户名和密码";
            if (string.IsNullOrWhiteSpace(html)) return Task.FromResult(fallback);

            // The backreference \1 requires the closing quote to match the opening one. The lazy
            // .+? stops at the first such quote followed by ")". Example: alert('Wrong password')
            // yields "Wrong password".
            var alert = Regex.Match(html, @"alert\s*\(\s*(['""])(.+?)\1\s*\)", RegexOptions.Singleline);
            if (alert.Success)
            {
                string text = CleanHtmlText(alert.Groups[2].Value.Replace("\\n", " "));
                if (text.Length > 0) return Task.FromResult(Shorten(text));
            }

            // Takes the first element whose class or id contains one of the listed words. It
            // captures content up to the first closing tag of the same name, so with nested tags
            // of that name the capture ends at the inner one.
            var box = Regex.Match(html,
                @"<(\w+)[^>]*\b(?:class|id)\s*=\s*[""'][^""']*(?:error|alert|warn|msg|message|notice|tip)[^""']*[""'][^>]*>(.*?)</\1>",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (box.Success)
            {
                string text = CleanHtmlText(box.Groups[2].Value);
                if (text.Length > 0) return Task.FromResult(Shorten(text));
            }

            // Script, style and head blocks are blanked so their code and titles do not count as
            // page text.
            string body = Regex.Replace(html, @"<(script|style|head)\b[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string plain = CleanHtmlText(body);
            return Task.FromResult(plain.Length > 0 ? "登录失败: " + Shorten(plain) : fallback);

            static string CleanHtmlText(string fragment)
            {
                string noTags = Regex.Replace(fragment, @"<[^>]+>", " ");
                return Regex.Replace(WebUtility.HtmlDecode(noTags), @"\s+", " ").Trim();
            }

            // Example: a 130-character text becomes its first 120 characters followed by "…".
            // Texts of 120 characters or fewer stay as they are.
            static string Shorten(string text) => text.Length > 120 ? text.Substring(0, 120) + "…" : text;
        }
        #endregion

        #region BlueBird 单包/分卷安装
        /// <summary>
        /// 为一个 BlueBird 机模安装导航数据包：下载单个压缩包，或依次下载各分卷并按序合并；每个文件校验大小与 SHA-256；
        /// 解压后把 db.s3db 与 cycle.json 写入 destPath\aircraftName\Data\NavigationData 及该机模的模拟器缓存目录。
        /// 出错与取消只记录日志和状态，不抛给调用方。
        /// </summary>
        private async Task DownloadAndExtractSingleModAsync(string url, string fileName, string sha256, long size,
            string downloadFolder, string destPath, string aircraftName, bool isMultipart,
            List<(string FileName, long Size, string Sha256)> volumes)
        {
            CancellationToken token = _blueBirdCts?.Token ?? CancellationToken.None;
            string proxy = ProxyTextBox?.Text ?? "";
            string archivePath = Path.Combine(downloadFolder, string.IsNullOrEmpty(fileName) ? "navdata.zip" : fileName);
            // The extraction folder is a fixed path, so it is cleared before use and deleted in
            // finally.
            string extractDir = Path.Combine(WritableDir, "temp", "bluebird_extract");
            // Every path added here is deleted in finally, on success as well as failure. Copies
            // kept in the session cache are separate files and stay.
            var downloadedFiles = new List<string>();

            isOperationRunning = true;
            BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Gray);
            BlueBirdInstallProgress.Visibility = Visibility.Visible;
            BlueBirdInstallProgress.IsIndeterminate = false;
            BlueBirdInstallProgress.Value = 0.0;
            if (BlueBirdDownloadControls != null) BlueBirdDownloadControls.Visibility = Visibility.Visible;
            if (BlueBirdThreadProgressPanel != null) BlueBirdThreadProgressPanel.Visibility = Visibility.Visible;
            AddLog($"[BlueBird] 开始为 {aircraftName} 安装导航数据{(isMultipart ? $"（分卷包，共 {volumes?.Count ?? 0} 卷）" : "")}");

            try
            {
                // Multipart mode needs a non-empty volume list. Otherwise the single-file path is
                // taken even when isMultipart is true.
                if (isMultipart && volumes != null && volumes.Count > 0)
                {
                    // 首卷地址由调用方给出，其余分卷与首卷在同一发布目录下
                    string releaseDirUrl = url.Substring(0, url.LastIndexOf('/') + 1);
                    for (int i = 0; i < volumes.Count; i++)
                    {
                        var volume = volumes[i];
                        // The first volume uses url as given; the others append their escaped file
                        // name to url's folder. Example: url ending in /r/pack.001 and volume
                        // pack.002 give /r/pack.002.
                        string volumeUrl = i == 0 ? url : releaseDirUrl + Uri.EscapeDataString(volume.FileName);
                        string volumePath = Path.Combine(downloadFolder, volume.FileName);
                        downloadedFiles.Add(volumePath);
                        AddLog($"[BlueBird] 下载分卷 {i + 1}/{volumes.Count}: {volume.FileName}");
                        await DownloadBlueBirdPackageFileAsync(volumeUrl, volumePath, volume.Size, volume.Sha256, proxy, token);
                    }

                    BlueBirdStatusText.Text = "正在合并分卷...";
                    BlueBirdInstallProgress.IsIndeterminate = true;
                    downloadedFiles.Add(archivePath);
                    // Parts are joined in the order of the volumes list, which therefore must be
                    // the archive's byte order.
                    var parts = volumes.Select(v => Path.Combine(downloadFolder, v.FileName)).ToList();
                    // Cancellation is checked before each part; a part already being copied
                    // finishes first.
                    await Task.Run(() =>
                    {
                        using var output = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None);
                        foreach (var part in parts)
                        {
                            token.ThrowIfCancellationRequested();
                            using var input = File.OpenRead(part);
                            input.CopyTo(output);
                        }
                    }, token);
                    // The merged archive is checked against the whole package's size and hash;
                    // each volume was already checked on its own.
                    await VerifyPackageFileAsync(archivePath, size, sha256);
                }
                else
                {
                    downloadedFiles.Add(archivePath);
                    await DownloadBlueBirdPackageFileAsync(url, archivePath, size, sha256, proxy, token);
                }

                token.ThrowIfCancellationRequested();
                BlueBirdStatusText.Text = "下载完成，正在解析数据包...";
                BlueBirdInstallProgress.IsIndeterminate = true;
                if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                Directory.CreateDirectory(extractDir);
                await ExtractZipAsync(archivePath, extractDir, false);

                // The first cycle.json found anywhere in the extracted tree decides the data
                // folder, and db.s3db must sit beside it.
                string[] cycleFiles = Directory.GetFiles(extractDir, "cycle.json", SearchOption.AllDirectories);
                if (cycleFiles.Length == 0) throw new Exception("安装包内未找到有效的 BlueBird 导航数据文件");
                string dataDir = Path.GetDirectoryName(cycleFiles[0]) ?? "";
                string dbPath = Path.Combine(dataDir, "db.s3db");
                if (!File.Exists(dbPath)) throw new Exception("安装包内未找到 db.s3db");

                // cycle.json 的改写与 BlueBirdInstallBtn_Click 相同
                if (JsonNode.Parse(File.ReadAllText(cycleFiles[0])) is not JsonObject cycle)
                    throw new Exception("安装包内 cycle.json 格式无效");
                // Only these two fields are overwritten; every other field in cycle.json is kept.
                cycle["name"] = "Bluebird 757/767";
                cycle["format"] = "dfdv2";
                string cycleJson = cycle.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

                // A null name becomes empty here only to build the path and the message. The check
                // that follows rejects empty names and folders that do not exist.
                string aircraftDir = Path.Combine(destPath, aircraftName ?? "");
                if (string.IsNullOrEmpty(aircraftName) || !Directory.Exists(aircraftDir))
                    throw new DirectoryNotFoundException($"未找到机模目录: {aircraftDir}");

                var targetDirs = new List<string> { Path.Combine(aircraftDir, "Data", "NavigationData") };
                // The 2024 tab state is passed so the cache location is resolved for that
                // simulator. An empty result leaves only the aircraft's own folder as a target.
                string cacheDir = ResolveBlueBirdCachePath(TabBlueBird2024.IsChecked == true, aircraftName);
                if (!string.IsNullOrEmpty(cacheDir)) targetDirs.Add(cacheDir);
                else AddLog($"{aircraftName} 无法确定缓存目录，将只写入 Community");

                BlueBirdStatusText.Text = $"正在向 {aircraftName} 写入数据...";
                foreach (string targetDir in targetDirs)
                {
                    // Only files directly in the folder are removed. A file that cannot be deleted
                    // is logged and skipped, and the copy below overwrites same-named files
                    // anyway.
                    if (Directory.Exists(targetDir))
                    {
                        foreach (string oldFile in Directory.GetFiles(targetDir))
                        {
                            try
                            {
                                File.Delete(oldFile);
                                AddLog("已清理: " + Path.GetFileName(oldFile));
                            }
                            catch (Exception ex)
                            {
                                AddLog($"清理文件失败 (可能被占用): {Path.GetFileName(oldFile)} - {ex.Message}");
                            }
                        }
                    }
                    Directory.CreateDirectory(targetDir);
                    File.Copy(dbPath, Path.Combine(targetDir, "db.s3db"), true);
                    File.WriteAllText(Path.Combine(targetDir, "cycle.json"), cycleJson);
                    AddLog("已成功写入: " + targetDir);
                }

                BlueBirdInstallProgress.IsIndeterminate = false;
                BlueBirdInstallProgress.Value = 100.0;
                BlueBirdStatusText.Text = $"{aircraftName} 数据更新完成";
                BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Green);
                AddLog($"[BlueBird] {aircraftName} 安装完成");
                ShowToast("安装成功", $"{aircraftName} 导航数据已安装完成", InfoBarSeverity.Success);
            }
            catch (OperationCanceledException)
            {
                BlueBirdStatusText.Text = "下载已取消";
                BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                AddLog($"[取消] BlueBird {aircraftName} 下载已取消");
            }
            catch (Exception ex)
            {
                // Every other failure lands here, including a size or hash mismatch, a missing
                // cycle.json or db.s3db, and a missing aircraft folder.
                BlueBirdStatusText.Text = "安装发生错误，请查看日志";
                BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Red);
                AddLog($"[错误] BlueBird {aircraftName} 安装中止: {ex.Message}");
            }
            finally
            {
                foreach (var file in downloadedFiles)
                {
                    try { if (File.Exists(file)) File.Delete(file); } catch { }
                }
                try { if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true); } catch { }

                isOperationRunning = false;
                BlueBirdInstallProgress.Visibility = Visibility.Collapsed;
                if (BlueBirdDownloadControls != null) BlueBirdDownloadControls.Visibility = Visibility.Collapsed;
                if (BlueBirdThreadProgressPanel != null) BlueBirdThreadProgressPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 下载一个文件（会话缓存命中则直接复制），再校验大小与 SHA-256；校验失败时连同缓存一起丢弃。
        /// </summary>
        private async Task DownloadBlueBirdPackageFileAsync(string url, string path, long size, string sha256, string proxy, CancellationToken token)
        {
            // The cache file name is derived from the URL by GetIniCacheKey, so the same URL maps
            // to the same cached file.
            string cacheDir = GetIniCacheDir();
            string cachePath = Path.Combine(cacheDir, GetIniCacheKey(url));
            if (File.Exists(cachePath))
            {
                File.Copy(cachePath, path, true);
                AddLog("命中会话缓存，跳过下载");
            }
            else
            {
                BlueBirdStatusText.Text = "正在下载导航数据...";
                ProgressBar[] threadBars = GenerateThreadBars(BlueBirdThreadProgressPanel, downloadThreadCount);
                await DownloadFileParallelAsync(url, path, BlueBirdInstallProgress, BlueBirdStatusText, proxy, token, _blueBirdPauseEvent, downloadThreadCount, threadBars);
                // Caching is best effort: a failed copy into the cache is ignored and the download
                // still counts.
                try
                {
                    Directory.CreateDirectory(cacheDir);
                    File.Copy(path, cachePath, true);
                }
                catch { }
            }

            try
            {
                // Verification runs for both cached and fresh files, so a damaged cached copy is
                // caught here.
                await VerifyPackageFileAsync(path, size, sha256);
            }
            catch (InvalidDataException)
            {
                // Only a verification failure discards both copies, so the next attempt downloads
                // again. The original exception is rethrown unchanged.
                try { File.Delete(path); } catch { }
                try { File.Delete(cachePath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// 大小（size &gt; 0 时）与 SHA-256（给出时，忽略大小写与首尾空格）都须与清单一致，否则抛 InvalidDataException。
        /// </summary>
        private async Task VerifyPackageFileAsync(string path, long size, string sha256)
        {
            string name = Path.GetFileName(path);
            // A missing file makes this throw FileNotFoundException. That is not an
            // InvalidDataException, so it does not trigger the cache deletion in
            // DownloadBlueBirdPackageFileAsync.
            long actualSize = new FileInfo(path).Length;
            if (size > 0 && actualSize != size)
                throw new InvalidDataException($"{name} 大小校验失败（期望 {size} 字节，实际 {actualSize} 字节）");

            if (!string.IsNullOrWhiteSpace(sha256))
            {
                string actualHash = await Task.Run(() =>
                {
                    using var stream = File.OpenRead(path);
                    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                });
                // Example: a manifest value " ABCD " is trimmed and lowercased to "abcd" before
                // the ordinal comparison with the lowercase hex hash.
                if (!string.Equals(actualHash, sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                    throw new InvalidDataException($"{name} SHA256 校验失败（期望 {sha256}，实际 {actualHash}）");
            }
            AddLog($"{name} 校验通过");
        }
        #endregion
    }
}
