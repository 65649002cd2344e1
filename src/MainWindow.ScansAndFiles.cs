/*
 * Scans installed add-on aircraft and navigation data, checks each install against the current
 * cycle and revision from the matching manifest, and fills the overview lists, status texts and
 * the update flags that UpdateNavDataBadges reads. The TFDi and FSS scans fill the list for the
 * selected tab's path, then rescan both stored 2020 and 2024 paths for the overview. The FSL scan
 * reads a single cycle.json instead. Static helpers resolve work folders, map backup names to
 * folders, install or delete navdata.vfs copies, copy or clear directories, and read installed
 * cycles from folder names or an SQLite header. DownloadFileAsync streams a URL to disk and posts
 * throttled progress to the UI dispatcher.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Both lists are cleared first, so a scan that throws leaves them empty rather than stale,
        /// because the catch below only logs.
        /// </summary>
        private void ScanTfdiAircrafts(string communityPath)
        {
            if (TfdiAircraftListView != null) TfdiAircraftListView.ItemsSource = null;
            if (TfdiOverviewList != null) TfdiOverviewList.ItemsSource = null;

            try
            {
                // latestVersion comes from the manifest's current cycle: it picks that release,
                // finds the revision whose rev matches current.rev, and takes its file.version. If
                // any step is missing it stays "", and the scanners receive that empty value.
                string latestVersion = "";
                if (tfdiManifest?.current != null && tfdiManifest.releases != null)
                {
                    var cycle = tfdiManifest.current.cycle;
                    var rev = tfdiManifest.current.rev;
                    if (tfdiManifest.releases.TryGetValue(cycle, out var release) && release.revisions != null)
                    {
                        var currentRevision = release.revisions.FirstOrDefault(x => x.rev == rev);
                        if (currentRevision?.file != null)
                        {
                            latestVersion = currentRevision.file.version ?? "";
                        }
                    }
                }

                // The prefix and version follow the 2024 tab. A null or unchecked tab falls back
                // to 2020.
                string filterPrefix = TabTfdi2024 != null && TabTfdi2024.IsChecked == true ? "[2024] " : "[2020] ";
                string msfsVer = TabTfdi2024 != null && TabTfdi2024.IsChecked == true ? "2024" : "2020";
                var models = ScanAircraftsForTfdi(communityPath, filterPrefix, msfsVer, latestVersion);

                if (TfdiAircraftListView != null)
                {
                    TfdiAircraftListView.ItemsSource = models;
                    if (models.Count > 0)
                    {
                        // Every found model starts selected, and the select-all box is kept in
                        // step with it. With no models the box is unchecked.
                        TfdiAircraftListView.SelectAll();
                        if (TfdiSelectAllCheck != null) TfdiSelectAllCheck.IsChecked = true;
                    }
                    else
                    {
                        if (TfdiSelectAllCheck != null) TfdiSelectAllCheck.IsChecked = false;
                    }
                }
                if (TfdiStatusText != null) TfdiStatusText.Text = $"共发现 {models.Count} 个 TFDi 机模";

                // 同时为概览页面扫描全量机型
                var allModels = new List<PmdgAircraftModel>();
                // The overview ignores communityPath and scans the stored tfdiPath2020 and
                // tfdiPath2024 separately. It therefore covers both installs whichever tab is
                // active.
                allModels.AddRange(ScanAircraftsForTfdi(tfdiPath2020, "[2020] ", "2020", latestVersion));
                allModels.AddRange(ScanAircraftsForTfdi(tfdiPath2024, "[2024] ", "2024", latestVersion));

                // If neither stored path yields a model but communityPath is set, the tab's own
                // results are reused, so the overview is not emptier than the list.
                if (allModels.Count == 0 && !string.IsNullOrWhiteSpace(communityPath))
                {
                    allModels.AddRange(models);
                }

                if (TfdiOverviewList != null) TfdiOverviewList.ItemsSource = allModels;

                // 检查可用更新
                isTfdiUpdateAvailable = allModels.Any(a => a.VersionInfo != null && a.VersionInfo.Contains("可更新"));
                // The flag set above is true when any overview model's VersionInfo contains "可更新".
                // Badges are refreshed after it so they read the new value.
                UpdateNavDataBadges();
            }
            catch (Exception ex)
            {
                // On failure the lists stay null and the update flag keeps whatever value it had
                // before.
                AddLog("扫描 TFDi 失败: " + ex.Message);
            }
        }

        
        /// <summary>
        /// Reads the installed cycle from dataPath\cycle.json rather than scanning aircraft. Every
        /// path through the method leaves exactly one item in the overview, sets
        /// isFslUpdateAvailable and refreshes the badges.
        /// </summary>
        private void ScanFslAircrafts(string dataPath)
        {
            if (FslOverviewList != null) FslOverviewList.ItemsSource = null;
            
            var overviewList = new List<FenixStatusItem>();

            // This uses the same manifest lookup as the TFDi scan: current cycle, then the
            // matching revision, then file.version. It yields "" when any part is absent.
            string latestVersion = "";
            if (fslManifest?.current != null && fslManifest.releases != null)
            {
                var cycle = fslManifest.current.cycle;
                var rev = fslManifest.current.rev;
                if (fslManifest.releases.TryGetValue(cycle, out var release) && release.revisions != null)
                {
                    var currentRevision = release.revisions.FirstOrDefault(x => x.rev == rev);
                    if (currentRevision?.file != null) latestVersion = currentRevision.file.version ?? "";
                }
            }

            // A blank or missing data folder ends early with a gray placeholder and no update
            // flagged.
            if (string.IsNullOrWhiteSpace(dataPath) || !Directory.Exists(dataPath))
            {
                if (FslCurrentVersionText != null)
                {
                    FslCurrentVersionText.Text = "当前安装版本: N/A (数据目录不存在)";
                    FslCurrentVersionText.Foreground = new SolidColorBrush(Colors.Gray);
                }
                overviewList.Add(new FenixStatusItem { StatusText = "未检测到安装数据", StatusColor = new SolidColorBrush(Colors.Gray) });
                if (FslOverviewList != null) FslOverviewList.ItemsSource = overviewList;
                if (FslStatusText != null) FslStatusText.Text = "未选择 FSL 数据目录";
                isFslUpdateAvailable = false;
                UpdateNavDataBadges();
                return;
            }

            // The folder can exist without the cycle file; that case ends early too, with its own
            // status text.
            string jsonPath = Path.Combine(dataPath, "cycle.json");
            if (!File.Exists(jsonPath))
            {
                if (FslCurrentVersionText != null)
                {
                    FslCurrentVersionText.Text = "当前安装版本: N/A";
                    FslCurrentVersionText.Foreground = new SolidColorBrush(Colors.Gray);
                }
                overviewList.Add(new FenixStatusItem { StatusText = "未检测到安装数据", StatusColor = new SolidColorBrush(Colors.Gray) });
                if (FslOverviewList != null) FslOverviewList.ItemsSource = overviewList;
                if (FslStatusText != null) FslStatusText.Text = "未检测到 FSL 导航数据";
                isFslUpdateAvailable = false;
                UpdateNavDataBadges();
                return;
            }

            try
            {
                var json = File.ReadAllText(jsonPath);
                var node = JsonNode.Parse(json) as JsonObject;
                if (node != null)
                {
                    // The installed version is the cycle text followed by the revision text. For
                    // example, cycle 2403 and revision 2 give "24032", which must equal the
                    // manifest's file.version exactly.
                    string version = (node["cycle"]?.ToString() ?? "") + (node["revision"]?.ToString() ?? "");
                    // An empty latestVersion never counts as latest, so a missing manifest cannot
                    // mark an install as current.
                    bool isLatest = !string.IsNullOrEmpty(latestVersion) && version == latestVersion;

                    if (isLatest)
                    {
                        if (FslCurrentVersionText != null)
                        {
                            FslCurrentVersionText.Text = $"当前安装版本: {version} (最新)";
                            FslCurrentVersionText.Foreground = new SolidColorBrush(Colors.Green);
                        }
                        overviewList.Add(new FenixStatusItem { StatusText = $"版本: {version} (最新)", StatusColor = new SolidColorBrush(Colors.Green) });
                        isFslUpdateAvailable = false;
                    }
                    else if (!string.IsNullOrEmpty(latestVersion))
                    {
                        // With a known manifest version, any mismatch is shown red as updatable,
                        // whether the install is older or newer, since only equality is tested.
                        if (FslCurrentVersionText != null)
                        {
                            FslCurrentVersionText.Text = $"当前安装版本: {version} (可更新)";
                            FslCurrentVersionText.Foreground = new SolidColorBrush(Colors.Red);
                        }
                        overviewList.Add(new FenixStatusItem { StatusText = $"版本: {version} (可更新)", StatusColor = new SolidColorBrush(Colors.Red) });
                        isFslUpdateAvailable = true;
                    }
                    else
                    {
                        // Without manifest data the version is shown in gray and no update is
                        // flagged.
                        if (FslCurrentVersionText != null)
                        {
                            FslCurrentVersionText.Text = $"当前安装版本: {version}";
                            FslCurrentVersionText.Foreground = new SolidColorBrush(Colors.Gray);
                        }
                        overviewList.Add(new FenixStatusItem { StatusText = $"版本: {version}", StatusColor = new SolidColorBrush(Colors.Gray) });
                        isFslUpdateAvailable = false;
                    }
                }
                else
                {
                    // This branch runs when the JSON parses but is not an object, such as an array
                    // or a bare value.
                    if (FslCurrentVersionText != null)
                    {
                        FslCurrentVersionText.Text = "当前安装版本: 未知 (数据文件格式错误)";
                        FslCurrentVersionText.Foreground = new SolidColorBrush(Colors.Gray);
                    }
                    overviewList.Add(new FenixStatusItem { StatusText = "版本未知", StatusColor = new SolidColorBrush(Colors.Gray) });
                    isFslUpdateAvailable = false;
                }
            }
            catch (Exception ex)
            {
                // I/O and parse errors land here. They are shown red and logged, but they do not
                // flag an update.
                if (FslCurrentVersionText != null)
                {
                    FslCurrentVersionText.Text = "当前安装版本: 读取失败";
                    FslCurrentVersionText.Foreground = new SolidColorBrush(Colors.Red);
                }
                overviewList.Add(new FenixStatusItem { StatusText = "读取失败", StatusColor = new SolidColorBrush(Colors.Red) });
                AddLog("读取 FSL cycle.json 失败: " + ex.Message);
                isFslUpdateAvailable = false;
            }

            if (FslOverviewList != null) FslOverviewList.ItemsSource = overviewList;
            UpdateNavDataBadges();
        }

        /// <summary>
        /// Builds the simulator's work folder for folderName in one of four layouts. The 2024
        /// builds nest it under WASM\MSFS2020. The 2020 builds use packages or Packages. Store
        /// layouts return "" when FindStorePackageRoot gives null. For example, a non-store 2020
        /// install with fss-aircraft-e19x resolves to
        /// AppData\Roaming\…\Packages\fss-aircraft-e19x\work.
        /// </summary>
        private static string ResolveFssWorkPath(bool is2024, bool isStore, string folderName)
        {
            if (is2024)
            {
                if (isStore)
                {
                    string pkgRoot = FindStorePackageRoot(isMsfs2024: true);
                    return pkgRoot != null ? Path.Combine(pkgRoot, "LocalState", "WASM", "MSFS2020", folderName, "work") : "";
                }
                else
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    return Path.Combine(appData, "Microsoft Flight Simulator 2024", "WASM", "MSFS2020", folderName, "work");
                }
            }
            else if (isStore)
            {
                string pkgRoot = FindStorePackageRoot(isMsfs2024: false);
                return pkgRoot != null ? Path.Combine(pkgRoot, "LocalState", "packages", folderName, "work") : "";
            }
            else
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Microsoft Flight Simulator", "Packages", folderName, "work");
            }
        }

        /// <summary>
        /// The key is the current cycle followed by the normalized rev. Unlike the TFDi and FSL
        /// lookups, it does not consult releases. It returns "" when the manifest or its current
        /// entry is missing.
        /// </summary>
        private string FssLatestVersionKey()
        {
            if (fssManifest?.current == null) return "";
            return fssManifest.current.cycle + NormalizeFssRev(fssManifest.current.rev);
        }

        /// <summary>
        /// Mirrors ScanTfdiAircrafts, but uses the FSS manifest key and the FSS stored paths.
        /// </summary>
        private void ScanFssAircrafts(string communityPath)
        {
            if (FssAircraftListView != null) FssAircraftListView.ItemsSource = null;
            if (FssOverviewList != null) FssOverviewList.ItemsSource = null;

            try
            {
                string latestVersion = FssLatestVersionKey();

                // The default is inverted compared with TFDi: only a checked 2020 tab selects
                // 2020, and anything else, including a null tab, means 2024.
                string filterPrefix = TabFss2020 != null && TabFss2020.IsChecked == true ? "[2020] " : "[2024] ";
                string msfsVer = TabFss2020 != null && TabFss2020.IsChecked == true ? "2020" : "2024";
                var models = ScanAircraftsForFss(communityPath, filterPrefix, msfsVer, latestVersion);

                if (FssAircraftListView != null)
                {
                    FssAircraftListView.ItemsSource = models;
                    if (models.Count > 0)
                    {
                        FssAircraftListView.SelectAll();
                        if (FssSelectAllCheck != null) FssSelectAllCheck.IsChecked = true;
                    }
                    else
                    {
                        if (FssSelectAllCheck != null) FssSelectAllCheck.IsChecked = false;
                    }
                }
                if (FssStatusText != null) FssStatusText.Text = $"共发现 {models.Count} 个 FSS 机模";

                // 同时为概览页面扫描全量机型
                var allModels = new List<PmdgAircraftModel>();
                // As with TFDi, the overview rescans both stored paths independently of the tab.
                allModels.AddRange(ScanAircraftsForFss(fssPath2020, "[2020] ", "2020", latestVersion));
                allModels.AddRange(ScanAircraftsForFss(fssPath2024, "[2024] ", "2024", latestVersion));

                if (allModels.Count == 0 && !string.IsNullOrWhiteSpace(communityPath))
                {
                    allModels.AddRange(models);
                }

                if (FssOverviewList != null) FssOverviewList.ItemsSource = allModels;

                // 检查可用更新
                isFssUpdateAvailable = allModels.Any(a => a.VersionInfo != null && a.VersionInfo.Contains("可更新"));
                UpdateNavDataBadges();
            }
            catch (Exception ex)
            {
                AddLog("扫描 FSS 失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Folder names without a mapping are returned unchanged.
        /// </summary>
        private static string FolderDisplayName(string folderName)
        {
            switch (folderName)
            {
                case "fss-aircraft-e19x": return "E19X";
                case "fss-aircraft-e17x": return "E17X";
                case "fss-aircraft-e19xfreighter": return "E19X Freighter";
                default: return folderName;
            }
        }

        /// <summary>
        /// Expects names shaped like fss_&lt;folder&gt;_&lt;x&gt;_&lt;y&gt;. The folder is
        /// everything between the first part and the last two, rejoined with '_' so underscores
        /// inside it survive. For example, "fss_fss-aircraft-e19x_a_b" gives "fss-aircraft-e19x".
        /// Names with fewer than four parts, the wrong first part, or a folder not listed in
        /// FssAircraftFolders give "".
        /// </summary>
        private static string FssFolderFromBackupName(string fileNameWithoutExtension)
        {
            var parts = fileNameWithoutExtension.Split('_');
            if (parts.Length < 4 || parts[0] != "fss") return "";
            string folder = string.Join("_", parts[1..^2]);
            return FssAircraftFolders.Contains(folder) ? folder : "";
        }

        /// <summary>
        /// Removes navdata.vfs from the cache folder and the file at NavDataPath. Either one is
        /// skipped when its path is empty or the file is absent. Delete errors propagate to the
        /// caller.
        /// </summary>
        private static void DeleteFssNavData(PmdgAircraftModel aircraft)
        {
            if (!string.IsNullOrEmpty(aircraft.CacheDataPath))
            {
                string cacheVfs = Path.Combine(aircraft.CacheDataPath, "navdata.vfs");
                if (File.Exists(cacheVfs)) File.Delete(cacheVfs);
            }
            if (!string.IsNullOrEmpty(aircraft.NavDataPath) && File.Exists(aircraft.NavDataPath))
            {
                File.Delete(aircraft.NavDataPath);
            }
        }

        /// <summary>
        /// Copies the same source file to both destinations, creating parent folders and
        /// overwriting. If the first copy succeeds and the second throws, the first copy stays in
        /// place.
        /// </summary>
        private static void InstallFssNavData(string sourceVfs, PmdgAircraftModel aircraft)
        {
            if (!string.IsNullOrEmpty(aircraft.CacheDataPath))
            {
                Directory.CreateDirectory(aircraft.CacheDataPath);
                string cacheVfs = Path.Combine(aircraft.CacheDataPath, "navdata.vfs");
                File.Copy(sourceVfs, cacheVfs, overwrite: true);
            }
            if (!string.IsNullOrEmpty(aircraft.NavDataPath))
            {
                string? parent = Path.GetDirectoryName(aircraft.NavDataPath);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                File.Copy(sourceVfs, aircraft.NavDataPath, overwrite: true);
            }
        }

        /// <summary>
        /// Works on a best-effort basis: each file or subfolder that fails to delete is skipped
        /// silently, so locked items can remain. The folder itself is kept.
        /// </summary>
        private static void ClearDirectoryContents(string path)
        {
            if (!Directory.Exists(path)) return;
            foreach (var f in Directory.GetFiles(path))
            {
                try { File.Delete(f); } catch { }
            }
            foreach (var d in Directory.GetDirectories(path))
            {
                try { Directory.Delete(d, true); } catch { }
            }
        }

        /// <summary>
        /// All subfolders are created before any file is copied, so every copy has its parent and
        /// empty folders are reproduced. Existing files in dest are overwritten, and extra ones are
        /// left alone.
        /// </summary>
        private static void CopyDirectoryContents(string source, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(dest, Path.GetRelativePath(source, dir)));
            }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(source, file);
                File.Copy(file, Path.Combine(dest, rel), overwrite: true);
            }
        }

        /// <summary>
        /// Returns the cycle_* subfolder name with the highest number. For example, cycle_2401 and
        /// cycle_2403 give "cycle_2403". Ties keep the earlier entry, names without digits score 0,
        /// and a missing or empty folder gives "".
        /// </summary>
        private static string GetInstalledAerosoftCycle(string fmsDataPath)
        {
            if (!Directory.Exists(fmsDataPath)) return "";
            var dirs = Directory.GetDirectories(fmsDataPath, "cycle_*");
            if (dirs.Length == 0) return "";
            string best = Path.GetFileName(dirs[0]);
            foreach (var d in dirs)
            {
                string name = Path.GetFileName(d);
                if (ExtractCycleNumber(name) > ExtractCycleNumber(best)) best = name;
            }
            return best;
        }

        /// <summary>
        /// Opens the first .s3db file in the newest cycle folder in read-only mode, and reads cycle
        /// and revision from the first header row, joined like the FSL version. Pooling is off so
        /// the file handle closes with the connection. Any failure, or a table with no rows, yields
        /// "".
        /// </summary>
        private static string GetInstalledAerosoftVersion(string fmsDataPath)
        {
            string cycleFolder = GetInstalledAerosoftCycle(fmsDataPath);
            if (string.IsNullOrEmpty(cycleFolder) || !Directory.Exists(fmsDataPath))
                return "";

            string[] s3dbFiles = Directory.GetFiles(Path.Combine(fmsDataPath, cycleFolder), "*.s3db");
            if (s3dbFiles.Length == 0) return "";

            try
            {
                var csb = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = s3dbFiles[0],
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                    Pooling = false
                };
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection(csb.ToString());
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT cycle, revision FROM tbl_hdr_header LIMIT 1";
                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    string cycle = reader["cycle"]?.ToString() ?? "";
                    string rev = reader["revision"]?.ToString() ?? "";
                    return cycle + rev;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Only the first run of digits counts. For example, "cycle_2403" gives 2403. A run too
        /// large for int fails TryParse and, like no digits, returns 0.
        /// </summary>
        private static int ExtractCycleNumber(string cycleFolderOrName)
        {
            var m = System.Text.RegularExpressions.Regex.Match(cycleFolderOrName, @"(\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : 0;
        }

        /// <summary>
        /// Streams url to destPath on a thread-pool loop and reports progress into pb and
        /// statusText through the dispatcher. Cancellation surfaces as OperationCanceledException.
        /// Any partial file is left on disk.
        /// </summary>
        private async Task DownloadFileAsync(string url, string destPath, ProgressBar pb, TextBlock statusText, string proxy, CancellationToken token, ManualResetEventSlim? pauseEvent = null)
        {
            url = NormalizeUrl(url);
            // The mirror setting is read once, so a single download never switches servers partway
            // through.
            bool mirror = _useMirror;
            string downloadUrl = mirror ? RewriteToMirrorUrl(url) : url;

            // Each call gets its own handler and client. Mirror downloads use default certificate
            // checks plus the token header, while direct downloads go through ValidatePinnedCert.
            var handler = new HttpClientHandler();
            if (mirror)
            {
                AddLog("[镜像] 下载使用备用服务器");
                handler.ServerCertificateCustomValidationCallback = null;
            }
            else
            {
                handler.ServerCertificateCustomValidationCallback = ValidatePinnedCert;
            }
            if (!string.IsNullOrWhiteSpace(proxy))
            {
                handler.Proxy = new System.Net.WebProxy(proxy);
                handler.UseProxy = true;
            }

            using var dlClient = new HttpClient(handler);
            if (mirror)
            {
                dlClient.DefaultRequestHeaders.Remove("X-Chart-Token");
                dlClient.DefaultRequestHeaders.Add("X-Chart-Token", MirrorToken);
            }

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            using var response = await dlClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            token.ThrowIfCancellationRequested();
            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length. Progress then falls back to
            // an indeterminate bar.
            var totalBytes = response.Content.Headers.ContentLength;
            using var contentStream = await response.Content.ReadAsStreamAsync();

            // FileMode.Create truncates any existing file at destPath. The stream is opened for
            // async writes with a buffer of the same size as the read buffer.
            using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            // The dispatcher is captured here because the copy loop runs on a thread-pool thread,
            // which cannot touch the controls directly.
            var dispatcher = DispatcherQueue;

            await Task.Run(async () =>
            {
                var buffer = new byte[8192];
                long totalRead = 0;
                int bytesRead;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long lastReport = 0;

                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    // While paused, Wait blocks the pool thread. Cancelling the token ends the
                    // wait by throwing.
                    pauseEvent?.Wait(token);
                    token.ThrowIfCancellationRequested();
                    await fileStream.WriteAsync(buffer, 0, bytesRead);
                    totalRead += bytesRead;

                    long now = sw.ElapsedMilliseconds;
                    // Progress is posted at most once per 200 ms, so the last chunks may finish
                    // without a final update. localTotalRead gives the closure a fixed snapshot.
                    // For example, 5,000,000 of 10,000,000 bytes sets the bar to 50.
                    if (now - lastReport > 200)
                    {
                        lastReport = now;
                        var localTotalRead = totalRead;
                        dispatcher.TryEnqueue(() =>
                        {
                            if (totalBytes > 0)
                            {
                                pb.IsIndeterminate = false;
                                pb.Value = (double)localTotalRead / totalBytes.Value * 100.0;
                                statusText.Text = $"↓ {FormatBytes(localTotalRead)}/{FormatBytes(totalBytes.Value)}";
                            }
                            else
                            {
                                pb.IsIndeterminate = true;
                                statusText.Text = $"↓ {FormatBytes(localTotalRead)}";
                            }
                        });
                    }
                }
            }, token);
        }

        /// <summary>
        /// Turns both "%20" and the double-encoded "%2520" into literal spaces, and returns null or
        /// empty input unchanged.
        /// </summary>
        private static string NormalizeUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            return url.Replace("%20", " ").Replace("%2520", " ");
        }
    }
}
