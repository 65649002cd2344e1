/*
 * Builds the version status, cycle and revision pickers, download-cache names and manifest fetches
 * behind the main window's navigation-data pages. UpdateFenixV3CurrentVersion reads the version
 * headers of the active and installed databases, compares the active one against iniManifest and
 * fills the status texts and overview list. PopulateCycleCombo and PopulateFssCycleCombo fill a
 * cycle picker, and each cycle SelectionChanged handler rebuilds the matching revision picker from
 * the same manifest field. FetchAllManifestsAsync downloads manifests off the UI thread and hands
 * results back through DispatcherQueue, where the shared manifest fields are assigned before the
 * combos that read them are rebuilt.
 */
using App1;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.Storage.AccessCache;

namespace RalvoRio;

public sealed partial class MainWindow : Window
{
    // ──────────────── Fenix V3 当前版本显示 ────────────────
    private void UpdateFenixV3CurrentVersion(string path)
    {
        // The flag is cleared before anything is read, so an early return or a failed read never
        // leaves an earlier "update available" result in place; the overview list is unbound here
        // and rebound only after it is rebuilt.
        isFenixV3UpdateAvailable = false;
        var overviewStatusItems = new List<FenixStatusItem>();
        if (FenixV3OverviewList != null) FenixV3OverviewList.ItemsSource = null;

        if (FenixV3CurrentVersionText != null)
        {
            // The installed-version line is shown only while the import mode option is checked; it
            // is still updated below even when collapsed.
            FenixV3CurrentVersionText.Visibility = FenixV3ModeImport?.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        var currentIniFullVersion = "";
        // The comparison target is set only when the manifest's current cycle exists in releases
        // and has a revision matching current.rev that carries a file; otherwise it stays empty
        // and no update check is made.
        if (iniManifest?.current != null && iniManifest.releases != null)
        {
            var cycleKey = iniManifest.current.cycle;
            var rev = iniManifest.current.rev;
            if (iniManifest.releases.TryGetValue(cycleKey, out var release) &&
                release?.revisions != null && release.revisions.Any(x => x.rev == rev && x.file != null))
            {
                // This string is compared to "<cycle> r<rev>" by plain equality, so it is built
                // in that form, with the revision as the install stamps it (FormatFenixRevision).
                currentIniFullVersion = cycleKey + " r" + FormatFenixRevision(rev.ToString());
            }
        }

        string activeVersionText = "已激活版本: N/A";
        Windows.UI.Color activeColor = Microsoft.UI.Colors.Gray;
        var dfdDir = GetFenixDfdDir();
        var activeDbPath = Path.Combine(dfdDir, "navdata-active.db3");

        try
        {
            // A missing active database is not an error: the label keeps "N/A" in gray and the
            // flag stays false.
            if (File.Exists(activeDbPath))
            {
                var (installedIniVersion, installedRev) = ReadS3dbHeader(activeDbPath);
                if (!string.IsNullOrWhiteSpace(installedIniVersion))
                {
                    var installedFullVersion = installedIniVersion + " r" + installedRev;
                    activeVersionText = "已激活版本: " + installedFullVersion;
                    activeColor = Microsoft.UI.Colors.DarkCyan;

                    // With installed "X rN" and a manifest target that differs in any character,
                    // the label gains the updatable suffix in red and the flag is set; an exact
                    // match gets the latest suffix in green. Without a manifest target the label
                    // stays dark cyan with no suffix.
                    if (!string.IsNullOrEmpty(currentIniFullVersion))
                    {
                        var hasUpdate = installedFullVersion != currentIniFullVersion;
                        isFenixV3UpdateAvailable = hasUpdate;
                        activeVersionText += hasUpdate ? " (可更新)" : " (最新)";
                        activeColor = hasUpdate ? Microsoft.UI.Colors.Red : Microsoft.UI.Colors.Green;
                    }
                }
                else
                {
                    activeVersionText = "已激活版本: 无有效版本信息";
                }
            }
        }
        catch (Exception exActive)
        {
            activeVersionText = "已激活版本: 读取失败";
            activeColor = Microsoft.UI.Colors.Red;
            AddLog("读取 Fenix V3 已激活数据库失败: " + exActive.Message);
        }

        if (FenixV3ActiveVersionText != null)
        {
            FenixV3ActiveVersionText.Text = activeVersionText;
            FenixV3ActiveVersionText.Foreground = new SolidColorBrush(activeColor);
        }

        // The overview list only ever receives this single entry, the active-version status,
        // whichever branch ran above.
        overviewStatusItems.Add(new FenixStatusItem
        {
            StatusText = activeVersionText,
            StatusColor = new SolidColorBrush(activeColor)
        });

        // With no install directory, the installed-version text cannot be computed, but the list
        // binding and badge refresh still run before returning, as at the end of the method.
        if (string.IsNullOrWhiteSpace(path))
        {
            if (FenixV3CurrentVersionText != null)
            {
                FenixV3CurrentVersionText.Text = "当前安装版本: 未选择安装目录";
                FenixV3CurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
            }
            if (FenixV3OverviewList != null) FenixV3OverviewList.ItemsSource = overviewStatusItems;
            UpdateNavDataBadges();
            return;
        }

        // The installed database is looked up under the normalized root's default data directory;
        // its version is only displayed, never compared with the manifest.
        var root = NormalizeFenixV3Root(path);
        var fenixDir = FenixV3DefaultDataDir(root);
        var ndPath = Path.Combine(fenixDir, "nd.db3");

        try
        {
            string iniVersion = "";
            string revision = "";
            if (File.Exists(ndPath))
            {
                var header = ReadS3dbHeader(ndPath);
                iniVersion = header.Item1;
                revision = header.Item2;
            }

            // An absent nd.db3 and a header with an empty version are both shown as "N/A".
            if (string.IsNullOrEmpty(iniVersion))
            {
                if (FenixV3CurrentVersionText != null)
                {
                    FenixV3CurrentVersionText.Text = "当前安装版本: N/A";
                    FenixV3CurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                }
            }
            else
            {
                var currentInstalledFull = iniVersion + " r" + revision;
                if (FenixV3CurrentVersionText != null)
                {
                    FenixV3CurrentVersionText.Text = "当前安装版本: " + currentInstalledFull;
                    FenixV3CurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                }
            }
        }
        catch (Exception ex)
        {
            if (FenixV3CurrentVersionText != null)
            {
                FenixV3CurrentVersionText.Text = "当前安装版本: 读取失败";
                FenixV3CurrentVersionText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
            }
            AddLog("读取 Fenix V3 数据库失败: " + ex.Message);
        }

        if (FenixV3OverviewList != null) FenixV3OverviewList.ItemsSource = overviewStatusItems;
        UpdateNavDataBadges();
    }

    // ──────────────── PMDG 下载缓存 ────────────────
    private static string GetPmdgCacheDir() => Path.Combine(WritableDir, "pmdg_session_cache");
    /// <summary>
    /// The SHA-256 of the UTF-8 URL is turned into 64 uppercase hex characters and the first 32 are
    /// kept, so the same URL always maps to the same 36-character file name ending in ".zip".
    /// </summary>
    private static string GetPmdgCacheKey(string url) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 32) + ".zip";
    /// <summary>
    /// Deletes the whole session cache folder; any failure, such as a file still in use, is
    /// swallowed so cleanup never throws.
    /// </summary>
    private static void CleanupPmdgCache()
    {
        try
        {
            if (Directory.Exists(GetPmdgCacheDir())) Directory.Delete(GetPmdgCacheDir(), true);
        }
        catch { }
    }

    // ──────────────── INI 下载缓存 ────────────────
    private static string GetIniCacheDir() => Path.Combine(WritableDir, "ini_session_cache");
    /// <summary>
    /// Same naming scheme as the PMDG cache key, but the file lives in the separate INI session
    /// cache folder.
    /// </summary>
    private static string GetIniCacheKey(string url) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 32) + ".zip";
    private static void CleanupIniCache()
    {
        try
        {
            if (Directory.Exists(GetIniCacheDir())) Directory.Delete(GetIniCacheDir(), true);
        }
        catch { }
    }

    /// <summary>将安装目录中的 Fenix 导航数据同步至 CommonApplicationData 目录（覆盖旧文件）</summary>
    private void SyncFenixNavCache(string installPath)
    {
        // Errors from the file operations below are not caught here and reach the caller.
        if (string.IsNullOrWhiteSpace(installPath)) return;
        var commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var targetDir = Path.Combine(commonAppDataDir, "Fenix", "Navdata");
        Directory.CreateDirectory(targetDir);

        var targetNdDb = Path.Combine(targetDir, "nd.db3");
        var targetImported = Path.Combine(targetDir, "imported.db3");

        // 清理旧文件
        if (File.Exists(targetNdDb)) File.Delete(targetNdDb);
        // Both target names are removed first because File.Move below throws when imported.db3
        // already exists; if the source has no nd.db3, no imported.db3 remains after this sync.
        if (File.Exists(targetImported)) File.Delete(targetImported);

        // 复制元数据文件
        foreach (var name in new[] { "cycle.json", "cycle_info.txt", "nd.db3" })
        {
            var src = Path.Combine(installPath, name);
            var dst = Path.Combine(targetDir, name);
            // Missing source files are skipped; existing copies of the two metadata files are
            // overwritten.
            if (File.Exists(src)) File.Copy(src, dst, true);
        }

        // imported.db3 即为当前发布源的 nd.db3
        if (File.Exists(targetNdDb))
        {
            File.Move(targetNdDb, targetImported);
        }

        // 删除目录中其他非 imported 的 db3 文件（如旧的 navdata-*.db3）
        foreach (var dbFile in Directory.GetFiles(targetDir, "*.db3"))
        {
            // After the rename, every other .db3 in the folder is removed, compared
            // case-insensitively, so imported.db3 is the only database left.
            if (!string.Equals(Path.GetFileName(dbFile), "imported.db3", StringComparison.OrdinalIgnoreCase))
                File.Delete(dbFile);
        }

        AddLog("已同步 Fenix 数据至缓存: " + targetDir);
    }

    /// <summary>
    /// Both paths let network and HTTP errors propagate; a null alternateClient falls back to the
    /// shared httpClient.
    /// </summary>
    private async System.Threading.Tasks.Task<string> FetchWithFallbackAsync(string url, HttpClient alternateClient = null)
    {
        var cacheBuster = DateTime.Now.Ticks.ToString();
        // The tick count makes each request URL unique so cached responses are bypassed; a URL
        // that already contains "?t=" is sent unchanged.
        var originalUrlWithCb = url.Contains("?t=") ? url : url + "?t=" + cacheBuster;

        if (_useMirror)
        {
            // The mirror URL is built from the query-free rewrite, so a fresh "?t=" is appended
            // even when the original already had one.
            var mirrorUrl = RewriteToMirrorUrl(url);
            AddLog("[镜像] 使用备用服务器");
            return await _mirrorClient.GetStringAsync(mirrorUrl + "?t=" + cacheBuster);
        }

        return await (alternateClient ?? httpClient).GetStringAsync(originalUrlWithCb);
    }

    private static string RewriteToMirrorUrl(string url)
    {
        // The query is dropped first, so for "<prefix>/a.json?t=5" the result is MirrorBaseUrl +
        // "/a.json"; URLs outside the known prefix come back without their query but otherwise
        // unchanged.
        var cleanUrl = url.Contains('?') ? url[..url.IndexOf('?')] : url;
        if (cleanUrl.StartsWith("https://dl.navdata.example/navdata_sep"))
        {
            return MirrorBaseUrl + cleanUrl["https://dl.navdata.example/navdata_sep".Length..];
        }
        return cleanUrl;
    }

    private async System.Threading.Tasks.Task FetchAllManifestsAsync()
    {
        // latest.json, notes, banner and every other product's manifest and cycle pickers
        await LoadLatestManifestAsync();
        try
        {
            // Main thread for UI updates
            this.DispatcherQueue.TryEnqueue(() =>
            {
                UpdateFssStatusUi(fssManifest, "正在获取 FlyScreenshot 清单...");
            });

            // The download and parse run on the calling context; only the UI updates are queued to
            // the dispatcher.
            var fssJson = await FetchWithFallbackAsync(FssManifestUrl);
            // A JSON "null" body deserializes to null and is replaced by an empty manifest, so
            // later code reads empty collections instead of failing.
            var fssParsed = JsonSerializer.Deserialize<FssManifest>(fssJson, JsonLowerCaseOptions) ?? new();

            this.DispatcherQueue.TryEnqueue(() =>
            {
                // The shared field is assigned on the UI thread, immediately before the status
                // text and cycle combo that read it are rebuilt.
                fssManifest = fssParsed;
                UpdateFssStatusUi(fssManifest);
                PopulateFssCycleCombo(fssManifest?.current?.cycle);
            });
        }
        catch (Exception ex)
        {
            this.DispatcherQueue.TryEnqueue(() =>
            {
                // The exception is captured by the queued lambda and logged on the UI thread; the
                // status UI is reset with no manifest.
                AddLog("FlyScreenshot 清单获取失败: " + ex.Message);
                UpdateFssStatusUi(null, "FlyScreenshot 获取失败，请重试");
            });
        }
    }

    // ──────────────── Banner 图片事件 ────────────────
    private void BannerImage_ImageOpened(object sender, RoutedEventArgs e)
    {
        // The ring is hidden on success and failure alike; only failure reveals the retry button.
        if (BannerLoadingRing != null) BannerLoadingRing.Visibility = Visibility.Collapsed;
    }

    private void BannerImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        if (BannerLoadingRing != null) BannerLoadingRing.Visibility = Visibility.Collapsed;
        if (BannerRetryBtn != null) BannerRetryBtn.Visibility = Visibility.Visible;
        AddLog("图片资源获取失败");
    }

    private async void BannerImage_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // A link stored in the image's Tag takes priority over _targetUrl; an empty result does
        // nothing.
        var clickedUrl = (sender as Image)?.Tag?.ToString() ?? _targetUrl;
        if (!string.IsNullOrEmpty(clickedUrl))
        {
            // An unparsable string makes the Uri constructor throw, which is caught and logged
            // like a launch failure.
            try { await Windows.System.Launcher.LaunchUriAsync(new Uri(clickedUrl)); }
            catch (Exception ex) { AddLog($"无法打开浏览器: {ex.Message}"); }
        }
    }

    private void RetryAppInfo_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is discarded; the click only starts the fetch.
        _ = FetchAppInfoAsync();
    }

    private void RetryManifests_Click(object sender, RoutedEventArgs e)
    {
        _ = FetchAllManifestsAsync();
    }

    // ─── 共享清单填充/版本号辅助方法 ───────────────────
    private void PopulateCycleCombo(ProductManifest? manifest, ComboBox cycleCombo)
    {
        // The items are cleared before the manifest check, so a missing manifest leaves an empty
        // picker rather than stale cycles.
        if (cycleCombo == null) return;
        cycleCombo.Items.Clear();
        if (manifest?.releases == null) return;

        // Cycle keys are sorted in descending string order, and each item's Tag keeps the bare key
        // for lookups in releases.
        var cycles = manifest.releases.Keys.OrderByDescending(k => k).ToList();
        ComboBoxItem latestItem = null;
        foreach (var c in cycles)
        {
            var content = new TextBlock();
            content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = c });
            var isLatest = manifest.current?.cycle != null && c == manifest.current.cycle;
            if (isLatest)
            {
                content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = " (最新)",
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen),
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold
                });
            }
            var item = new ComboBoxItem { Content = content, Tag = c };
            cycleCombo.Items.Add(item);
            if (isLatest) latestItem = item;
        }
        // The manifest's current cycle is preselected; without one, the first item in sorted order
        // is chosen. Changing the selection raises SelectionChanged, where the handlers below
        // rebuild the revision list.
        if (latestItem != null) cycleCombo.SelectedItem = latestItem;
        else if (cycleCombo.Items.Count > 0) cycleCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Each handler pairs one manifest field with its cycle and revision combos; the V3 and INI
    /// pickers both read iniManifest.
    /// </summary>
    private void FenixCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(fenixManifest, FenixCycleCombo, FenixRevCombo);
    }

    private void FenixV3CycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(iniManifest, FenixV3CycleCombo, FenixV3RevCombo);
    }

    private void PMDGCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(pmdgManifest, PMDGCycleCombo, PMDGRevCombo);
    }

    private void IniCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(iniManifest, IniCycleCombo, IniRevCombo);
    }

    private void AerosoftCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(aerosoftManifest, AerosoftCycleCombo, AerosoftRevCombo);
    }

    private void AerosoftCrjCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(ascrjManifest, AerosoftCrjCycleCombo, AerosoftCrjRevCombo);
    }

    private void FYCYCCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(fycycManifest, FYCYCCycleCombo, FYCYCRevCombo);
    }

    private void CSSCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(cssManifest, CSSCycleCombo, CSSRevCombo);
    }

    private void IflyCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(iflyManifest, IflyCycleCombo, IflyRevCombo);
    }

    private void TfdiCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(tfdiManifest, TfdiCycleCombo, TfdiRevCombo);
    }

    private void FslCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(fslManifest, FslCycleCombo, FslRevCombo);
    }

    private void UpdateRevCombo(ProductManifest? manifest, ComboBox cycleCombo, ComboBox revCombo)
    {
        if (revCombo == null) return;
        revCombo.Items.Clear();
        // Clearing first means a deselected cycle or absent manifest leaves the revision picker
        // empty.
        if (cycleCombo.SelectedItem == null || manifest?.releases == null) return;

        var selCycle = (cycleCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (selCycle == null) return;

        if (manifest.releases.TryGetValue(selCycle, out var rel))
        {
            if (rel?.revisions != null)
            {
                // Revisions are listed highest first; each item's Tag holds the revision's file
                // entry, not its number.
                var revs = rel.revisions.OrderByDescending(r => r.rev).ToList();
                var selectedIndex = 0;
                for (int i = 0; i < revs.Count; i++)
                {
                    var rev = revs[i];
                    // Revisions with no file entry are skipped entirely.
                    if (rev.file != null)
                    {
                        var content = new TextBlock();
                        // Size is shown in MB by dividing by 1024 twice; 52,428,800 bytes shows as
                        // "50 MB".
                        content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"Rev {rev.rev} ({rev.file.version}) - {rev.file.size / 1024 / 1024} MB" });
                        if (manifest.current != null &&
                            selCycle == manifest.current.cycle &&
                            rev.rev == manifest.current.rev)
                        {
                            content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                            {
                                Text = " (最新)",
                                Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen),
                                FontWeight = Microsoft.UI.Text.FontWeights.Bold
                            });
                            // Revisions without a file are not listed, so the index is the item's
                            // place in the combo, not in revs.
                            selectedIndex = revCombo.Items.Count;
                        }

                        var item = new ComboBoxItem { Content = content, Tag = rev.file };
                        revCombo.Items.Add(item);
                    }
                }
                // Without a matching current revision, index 0 selects the highest revision that
                // has a file.
                if (revCombo.Items.Count > 0) revCombo.SelectedIndex = selectedIndex;
            }
        }
    }

    // ─── FlyScreenshot 管理器 ───────────────────────────
    private static string NormalizeFssRev(string rev)
    {
        // Blank input gives an empty string; non-numeric text is returned trimmed but otherwise
        // unchanged.
        if (string.IsNullOrWhiteSpace(rev)) return "";
        rev = rev.Trim();
        if (!int.TryParse(rev, out var n)) return rev;
        // Numbers are zero-padded to three digits so string comparisons order them numerically:
        // "7" becomes "007" and sorts below "012".
        return n.ToString("000");
    }

    private static string ResolveFssUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "";
        url = url.Trim();
        // Absolute URLs are returned in their normalized form; relative ones are resolved against
        // FssManifestUrl, so "files/a.zip" lands beside the manifest file.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute)) return absolute.ToString();
        return new Uri(new Uri(FssManifestUrl), url).ToString();
    }


    private void FssCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PopulateFssRevCombo();
    }

    private void PopulateFssCycleCombo(string selectedCycle)
    {
        if (FssCycleCombo == null) return;
        FssCycleCombo.Items.Clear();
        if (fssManifest?.cycles == null) return;

        ComboBoxItem latestItem = null;
        // Unlike PopulateCycleCombo, this reads the shared fssManifest field directly and marks
        // the latest cycle by comparison with current.cycle.
        foreach (var key in fssManifest.cycles.Keys.OrderByDescending(k => k))
        {
            var content = new TextBlock();
            content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = key });
            if (fssManifest.current?.cycle == key)
            {
                content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = " (最新)",
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen),
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold
                });
            }
            var item = new ComboBoxItem { Content = content, Tag = key };
            FssCycleCombo.Items.Add(item);
            if (fssManifest.current?.cycle == key) latestItem = item;
        }
        if (latestItem != null) FssCycleCombo.SelectedItem = latestItem;
        else if (FssCycleCombo.Items.Count > 0) FssCycleCombo.SelectedIndex = 0;
        // The revision list is rebuilt directly, so it matches the final selection whether or not
        // SelectionChanged fired.
        PopulateFssRevCombo();
    }

    private void PopulateFssRevCombo()
    {
        if (FssRevCombo == null) return;
        FssRevCombo.Items.Clear();
        var cycleItem = FssCycleCombo?.SelectedItem as ComboBoxItem;
        if (cycleItem == null) return;

        if (fssManifest?.cycles == null) return;

        var selCycle = cycleItem.Tag?.ToString();
        // A cycle missing from the manifest or without revisions leaves the revision picker empty.
        if (selCycle == null || !fssManifest.cycles.TryGetValue(selCycle, out var cycleData) || cycleData?.revisions == null) return;
        var isCurrentCycle = selCycle == fssManifest.current?.cycle;

        ComboBoxItem latestItem = null;
        // Ordering uses the padded form from NormalizeFssRev, so "12" sorts before "9" as "012"
        // before "009".
        foreach (var rev in cycleData.revisions.OrderByDescending(r => NormalizeFssRev(r.rev)))
        {
            // Revisions without a download URL are not offered.
            if (string.IsNullOrEmpty(rev.url)) continue;
            var revNumber = NormalizeFssRev(rev.rev);
            // The latest mark applies only inside the current cycle, comparing padded numbers so
            // "3" and "003" match.
            var isLatest = isCurrentCycle && revNumber == NormalizeFssRev(fssManifest.current?.rev);
            var content = new TextBlock();
            // Size uses floating-point division with one decimal: 5,767,168 bytes shows as "5.5
            // MB".
            content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"Rev {revNumber} - {rev.size / 1024.0 / 1024.0:F1} MB" });
            if (isLatest)
            {
                content.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = " (最新)",
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.LimeGreen),
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold
                });
            }
            // The whole revision entry is stored in Tag so the install step can read its URL and
            // other fields.
            var item = new ComboBoxItem { Content = content, Tag = rev };
            FssRevCombo.Items.Add(item);
            if (isLatest) latestItem = item;
        }
        if (latestItem != null) FssRevCombo.SelectedItem = latestItem;
        else if (FssRevCombo.Items.Count > 0) FssRevCombo.SelectedIndex = 0;
        // Called directly with null arguments, which the handler ignores, so the install button
        // state follows the rebuilt list.
        FssRevCombo_SelectionChanged(FssRevCombo, null);
    }

    private void FssRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FssInstallButton != null)
        {
            // Install is enabled only when a revision is selected and at least one aircraft is
            // selected; a missing list view counts as zero selected.
            FssInstallButton.IsEnabled = FssRevCombo?.SelectedItem != null &&
                                         (FssAircraftListView?.SelectedItems.Count ?? 0) > 0;
        }
    }
}
