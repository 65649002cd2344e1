/*
 * Manages the loading overlays of three web views and scans community folders for known aircraft
 * packages to report their installed navigation data versions. Each web view's NavigationStarting
 * handler shows its overlay and, after ten seconds, switches it to a timeout message with a retry
 * button. The matching NavigationCompleted handler bumps a per-view counter (webNavCounter,
 * chartNavCounter, metarNavCounter), which cancels that pending timeout. Startup loads are queued
 * onto the dispatcher after short delays, and a lost web session resets the login flags, the
 * stored registry values, the panels and the cookies. The four Scan methods follow one pattern.
 * Each finds fixed folder names under a path and works out the simulator's cache folder from the
 * 2020/2024 choice and a store flag. It then reads a cycle and revision from SQLite, JSON or a
 * helper, and builds a row coloured by whether that version equals latestVersion.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using WinRT.Interop;


namespace RalvoRio
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
/// <summary>
/// Shows the map view's overlay and, ten seconds later, turns it into a timeout message unless
/// webNavCounter has moved in the meantime. Because the handler is async void, it returns to the
/// caller at the delay, so several starts can be waiting at once.
/// </summary>
private async void MyWebView_NavigationStarting(global::Microsoft.UI.Xaml.Controls.WebView2 s, global::Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            // Each control is null-checked on its own, so a missing one is skipped while the
            // others still update.
            if (WebLoadingOverlay != null) WebLoadingOverlay.Visibility = Visibility.Visible;
            if (WebProgressRing != null) WebProgressRing.Visibility = Visibility.Visible;
            if (WebLoadingText != null) WebLoadingText.Text = "正在加载eMAP...";
            if (WebRetryBtn != null) WebRetryBtn.Visibility = Visibility.Collapsed;

            // The pre-increment ties this wait to one counter value. Example: the counter is 4 and
            // this start takes 5. If NavigationCompleted bumps it to 6 after three seconds, or a
            // newer start takes 6, the check below sees 5 != 6 and leaves the overlay alone.
            int currentId = ++webNavCounter;
            await Task.Delay(10000);

            // The timeout text appears only when this start is still the latest counter event and
            // the overlay is still showing. The ring is hidden and the retry button shown.
            if (currentId == webNavCounter && WebLoadingOverlay != null && WebLoadingOverlay.Visibility == Visibility.Visible)
            {
                if (WebProgressRing != null) WebProgressRing.Visibility = Visibility.Collapsed;
                if (WebLoadingText != null) WebLoadingText.Text = "加载超时，请检查网络或重新加载";
                if (WebRetryBtn != null) WebRetryBtn.Visibility = Visibility.Visible;
            }
        }
private void MyWebView_NavigationCompleted(global::Microsoft.UI.Xaml.Controls.WebView2 s, global::Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Bumping the counter voids the ten-second check of the navigation that just finished,
            // so a slow but finished load does not flip to the timeout text later.
            webNavCounter++;
            if (WebLoadingOverlay != null) WebLoadingOverlay.Visibility = Visibility.Collapsed;
        }
/// <summary>
/// Same timeout scheme as the map view, but on chartNavCounter and the chart controls. A navigation
/// in one view therefore never cancels or triggers the timeout of another.
/// </summary>
private async void ChartWebView_NavigationStarting(global::Microsoft.UI.Xaml.Controls.WebView2 s, global::Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            if (ChartLoadingOverlay != null) ChartLoadingOverlay.Visibility = Visibility.Visible;
            if (ChartProgressRing != null) ChartProgressRing.Visibility = Visibility.Visible;
            if (ChartLoadingText != null) ChartLoadingText.Text = "正在加载航图...";
            if (ChartRetryBtn != null) ChartRetryBtn.Visibility = Visibility.Collapsed;

            int currentId = ++chartNavCounter;
            await Task.Delay(10000);

            // The timeout is shown only if no chart start or completion has bumped chartNavCounter
            // since this start took its value.
            if (currentId == chartNavCounter && ChartLoadingOverlay != null && ChartLoadingOverlay.Visibility == Visibility.Visible)
            {
                if (ChartProgressRing != null) ChartProgressRing.Visibility = Visibility.Collapsed;
                if (ChartLoadingText != null) ChartLoadingText.Text = "加载超时，请检查网络或重新加载";
                if (ChartRetryBtn != null) ChartRetryBtn.Visibility = Visibility.Visible;
            }
        }
/// <summary>
/// Voids the pending chart timeout check and hides the chart overlay.
/// </summary>
private void ChartWebView_NavigationCompleted(global::Microsoft.UI.Xaml.Controls.WebView2 s, global::Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            chartNavCounter++;
            if (ChartLoadingOverlay != null) ChartLoadingOverlay.Visibility = Visibility.Collapsed;
        }
/// <summary>
/// A third copy of the scheme, for the report-query view, keyed on metarNavCounter.
/// </summary>
private async void MetarWebView_NavigationStarting(global::Microsoft.UI.Xaml.Controls.WebView2 s, global::Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            if (MetarLoadingOverlay != null) MetarLoadingOverlay.Visibility = Visibility.Visible;
            if (MetarProgressRing != null) MetarProgressRing.Visibility = Visibility.Visible;
            if (MetarLoadingText != null) MetarLoadingText.Text = "正在加载报文查询...";
            if (MetarRetryBtn != null) MetarRetryBtn.Visibility = Visibility.Collapsed;

            int currentId = ++metarNavCounter;
            await Task.Delay(10000);

            // As above: a later start or completion of this view changes metarNavCounter and
            // suppresses this timeout.
            if (currentId == metarNavCounter && MetarLoadingOverlay != null && MetarLoadingOverlay.Visibility == Visibility.Visible)
            {
                if (MetarProgressRing != null) MetarProgressRing.Visibility = Visibility.Collapsed;
                if (MetarLoadingText != null) MetarLoadingText.Text = "加载超时，请检查网络或重新加载";
                if (MetarRetryBtn != null) MetarRetryBtn.Visibility = Visibility.Visible;
            }
        }
private void MetarWebView_NavigationCompleted(global::Microsoft.UI.Xaml.Controls.WebView2 s, global::Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            // Voids the pending report-query timeout check and hides its overlay.
            metarNavCounter++;
            if (MetarLoadingOverlay != null) MetarLoadingOverlay.Visibility = Visibility.Collapsed;
        }
/// <summary>
/// Waits 1.5 s, then queues the Metar load on the window's DispatcherQueue, so LoadWebPageIfNeeded
/// runs on the UI thread. The bool from TryEnqueue is ignored, so a refused enqueue loads nothing
/// and raises nothing.
/// </summary>
private async Task DelayedLoadMetarPage()
        {
            await Task.Delay(1500);
            this.DispatcherQueue.TryEnqueue(() =>
            {
                LoadWebPageIfNeeded("Metar");
            });
        }
/// <summary>
/// Returns the window to a logged-out state after the web session is lost. It resets the flags, the
/// stored session values, the visible panels, and the cookies and pages of the map and chart views.
/// </summary>
private void HandleSessionExpirationUI()
        {
            // The login and page-loaded flags are cleared before any UI work.
            isWebLoggedIn = false;
            isMapLoaded = false;
            isChartLoaded = false;

            // CreateSubKey opens the key or creates it if absent. DeleteValue with false as its
            // second argument does not throw when a value is already missing, so repeat calls and
            // fresh profiles pass through.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Dalreno Ocean\\Navdata_Updater"))
            {
                key.DeleteValue("SavedSession", false);
                key.DeleteValue("SavedWebExpire", false);
            }

            if (WebAccountInfoPanel != null) WebAccountInfoPanel.Visibility = Visibility.Collapsed;
            if (WebAccountLoginPanel != null) WebAccountLoginPanel.Visibility = Visibility.Visible;
            // The error text is set on the login panel that was just made visible, so the user
            // sees why they were logged out.
            if (UcWebLoginErrorText != null) UcWebLoginErrorText.Text = "登录已过期或在其他设备登录，请重新登录";

            // Refills the login form from stored credentials after the session values above are
            // gone.
            LoadSavedCredentials();

            // The tag is null when nothing is selected or the item is not a NavigationViewItem; in
            // that case the grids stay as they are. Only the Web and Chart pages swap to the
            // native login grid.
            string tag = (NavView.SelectedItem as NavigationViewItem)?.Tag?.ToString();
            if (tag == "Web" || tag == "Chart")
            {
                if (WebGrid != null) WebGrid.Visibility = Visibility.Collapsed;
                if (ChartGrid != null) ChartGrid.Visibility = Visibility.Collapsed;
                if (NativeLoginGrid != null) NativeLoginGrid.Visibility = Visibility.Visible;
            }

            // The null-conditional chain skips a view whose CoreWebView2 has not been created yet.
            // The Metar view's cookies are not touched.
            MyWebView?.CoreWebView2?.CookieManager?.DeleteAllCookies();
            ChartWebView?.CoreWebView2?.CookieManager?.DeleteAllCookies();
            // Navigating both views to about:blank replaces the logged-in pages.
            if (MyWebView != null) MyWebView.Source = new Uri("about:blank");
            if (ChartWebView != null) ChartWebView.Source = new Uri("about:blank");
        }
/// <summary>
/// Only writes a log line; no UI state is changed here.
/// </summary>
private void OnTimeoutHardFailed()
        {
            AddLog("自动登录失败: WebView2 初始化超时");
        }
/// <summary>
/// Waits 0.5 s, then queues the Web and Chart loads in a single dispatcher item, with Web first.
/// </summary>
private async Task DelayedLoadMainWebViews()
        {
    await Task.Delay(500);

    this.DispatcherQueue.TryEnqueue(() =>
    {
                LoadWebPageIfNeeded("Web");
                LoadWebPageIfNeeded("Chart");
    });
        }
/// <summary>
/// Starts both delayed loaders together. The returned task completes once both have queued their
/// work, not when the pages finish loading. The main views are queued about one second before Metar
/// (0.5 s against 1.5 s).
/// </summary>
private Task RunAfterWebViewReadyAsync() => Task.WhenAll(DelayedLoadMainWebViews(), DelayedLoadMetarPage());
/// <summary>
/// Builds one row per installed PMDG aircraft folder found under the path. Returns an empty list
/// when the path is blank or missing. latestVersion is only read here.
/// </summary>
private List<PmdgAircraftModel> ScanPmdgCommunity(string path, string prefix, string version, string latestVersion)
        {
            // Rows are added in the candidate order below, so the list order is fixed and does not
            // depend on directory enumeration.
            List<PmdgAircraftModel> foundAircrafts = new List<PmdgAircraftModel>();

            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return foundAircrafts;

            // Any version string other than exactly "2024" takes the 2020 layouts.
            bool is2024 = version == "2024";
            // The store flag is chosen per simulator version, and the store package root is looked
            // up once for the whole scan.
            bool useStore = is2024 ? isPmdg2024Store : isPmdg2020Store;
            string storePackagePath = FindStorePackageRoot(is2024);

            // Only these seven folder names are considered; any other package in the folder is
            // ignored.
            string[] allCandidatePaths = {
        Path.Combine(path, "pmdg-aircraft-736"), Path.Combine(path, "pmdg-aircraft-737"),
        Path.Combine(path, "pmdg-aircraft-738"), Path.Combine(path, "pmdg-aircraft-739"),
        Path.Combine(path, "pmdg-aircraft-77w"), Path.Combine(path, "pmdg-aircraft-77l"),
        Path.Combine(path, "pmdg-aircraft-77f")
    };

            var validPaths = allCandidatePaths.Where(Directory.Exists).ToArray();

            foreach (var acPath in validPaths)
            {
                string folderName = Path.GetFileName(acPath);
                string navDataPath = Path.Combine(acPath, "Config", "NavData");

                // The cache path stays empty when a store install is flagged but no store package
                // root was found; the row is still built.
                string cachePathForAircraft = "";
                // Example for a non-store 2024 install and folder pmdg-aircraft-738: roaming
                // AppData\Microsoft Flight Simulator
                // 2024\WASM\MSFS2024\pmdg-aircraft-738\work\NavigationData.
                if (is2024)
                {
                    if (useStore && storePackagePath != null)
                        cachePathForAircraft = Path.Combine(storePackagePath, "LocalState", "WASM", "MSFS2024", folderName, "work", "NavigationData");
                    else if (!useStore)
                        cachePathForAircraft = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2024", folderName, "work", "NavigationData");
                }
                else
                {
                    if (useStore && storePackagePath != null)
                        cachePathForAircraft = Path.Combine(storePackagePath, "LocalState", "packages", folderName, "work", "NavigationData");
                    else if (!useStore)
                        cachePathForAircraft = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "NavigationData");
                }

                // DisplayName example: prefix "2020 " with folder "pmdg-aircraft-77w" gives "PMDG
                // 77w" after Replace, then "PMDG 77W" after ToUpper, and "2020 PMDG 77W" in all.
                // The prefix itself is not uppercased.
                var aircraftModel = new PmdgAircraftModel
                {
                    FolderName = folderName,
                    DisplayName = prefix + folderName.Replace("pmdg-aircraft-", "PMDG ").ToUpper(),
                    NavDataPath = navDataPath,
                    CacheDataPath = cachePathForAircraft
                };

                // The version comes from the database inside the package's Config\NavData folder,
                // not from the cache path.
                string dbPath = Path.Combine(navDataPath, "e_dfd_PMDG.s3db");
                if (File.Exists(dbPath))
                {
                    // The database is opened read-only with pooling off, so no pooled handle stays
                    // open on the aircraft's file once the using block ends. Any database error
                    // turns into a "读取异常" row, so one broken aircraft does not stop the scan.
                    try
                    {
                        using (Microsoft.Data.Sqlite.SqliteConnection conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False;"))
                        {
                            conn.Open();
                            Microsoft.Data.Sqlite.SqliteCommand cmd = conn.CreateCommand();
                            // Only the first header row is read. An empty table leaves VersionInfo
                            // and VersionColor at whatever the model holds by default.
                            cmd.CommandText = "SELECT current_airac, revision FROM tbl_header LIMIT 1";
                            using (Microsoft.Data.Sqlite.SqliteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    string cycleVal = reader["current_airac"]?.ToString() ?? "";
                                    string revVal = reader["revision"]?.ToString() ?? "";
                                    // Cycle and revision are joined as text with no separator. For
                                    // example, "2403" and "2" give "24032", which is compared with
                                    // latestVersion by exact string equality, so any formatting
                                    // difference counts as updatable.
                                    string currentVersion = cycleVal + revVal;

                                    // With no latest version to compare against, the raw version
                                    // is shown in gray with no suffix.
                                    if (!string.IsNullOrEmpty(latestVersion))
                                    {
                                        if (currentVersion != latestVersion)
                                        {
                                            aircraftModel.VersionInfo = currentVersion + " (可更新)";
                                            aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                                        }
                                        else
                                        {
                                            aircraftModel.VersionInfo = currentVersion + " (最新)";
                                            aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Green);
                                        }
                                    }
                                    else
                                    {
                                        aircraftModel.VersionInfo = currentVersion;
                                        aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The log line names the folder, so the failing aircraft can be told apart
                        // from the others.
                        AddLog($"读取 PMDG 数据库失败 ({folderName}): {ex.Message}");
                        aircraftModel.VersionInfo = "读取异常";
                        aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                    }
                }
                else
                {
                    // A missing database file gives a gray "无数据" row rather than dropping the
                    // aircraft.
                    aircraftModel.VersionInfo = "无数据";
                    aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                }

                foundAircrafts.Add(aircraftModel);
            }

            return foundAircrafts;
        }
private List<PmdgAircraftModel> ScanIniCommunity(string path, string prefix, string version, string latestVersion)
        {
            // Same flow as ScanPmdgCommunity, with two differences. The package data folder is
            // work\NavigationData, and the version is read from a database in the cache path, not
            // in the package.
            List<PmdgAircraftModel> foundAircrafts = new();

            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return foundAircrafts;

            bool is2024 = version == "2024";
            // The store flags here are the ini ones, set apart from the other scanners' flags.
            bool useStore = is2024 ? isIni2024Store : isIni2020Store;
            string storePackagePath = FindStorePackageRoot(is2024);

            // 三款 iniBuilds 机型: A340, A350, A220
            string[] iniFolders = {
        "inibuilds-aircraft-a340",
        "inibuilds-aircraft-a350",
        "inibuilds-aircraft-a220"
    };

            // Each folder name is joined to the path and kept only if it exists, so order follows
            // the array.
            var validPaths = iniFolders.Select(f => Path.Combine(path, f)).Where(Directory.Exists).ToArray();

            foreach (var acPath in validPaths)
            {
                string folderName = Path.GetFileName(acPath);
                string navDataPath = Path.Combine(acPath, "work", "NavigationData");

                string cachePathForAircraft = "";
                if (is2024)
                {
                    if (useStore && storePackagePath != null)
                        cachePathForAircraft = Path.Combine(storePackagePath, "LocalState", "WASM", "MSFS2024", folderName, "work", "NavigationData");
                    else if (!useStore)
                        cachePathForAircraft = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2024", folderName, "work", "NavigationData");
                }
                else
                {
                    if (useStore && storePackagePath != null)
                        cachePathForAircraft = Path.Combine(storePackagePath, "LocalState", "packages", folderName, "work", "NavigationData");
                    else if (!useStore)
                        cachePathForAircraft = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "NavigationData");
                }

                // Example: "inibuilds-aircraft-a350" becomes "A350", and the display name becomes
                // prefix + "ini A350".
                var shortName = folderName.Replace("inibuilds-aircraft-", "").ToUpper();
                var aircraftModel = new PmdgAircraftModel
                {
                    FolderName = folderName,
                    DisplayName = prefix + "ini " + shortName,
                    NavDataPath = navDataPath,
                    CacheDataPath = cachePathForAircraft
                };

                // One log line is written per aircraft either way, stating whether a cache path
                // was found.
                if (string.IsNullOrEmpty(cachePathForAircraft))
                {
                    AddLog($"  {shortName}: 缓存路径不可用，版本检测与安装缓存写入将被跳过");
                }
                else
                {
                    AddLog($"  {shortName}: 版本检测/安装缓存 = {cachePathForAircraft}");
                }

                // iniBuilds NavData 用 SQLite (db.s3db) 存版本信息: cycle + revision
                string dbPath = Path.Combine(cachePathForAircraft, "db.s3db");
                // If db.s3db is absent but the cache folder exists, a lone *.s3db file is used
                // instead. With zero or two or more matches, dbPath is unchanged and the row falls
                // to "无数据".
                if (!File.Exists(dbPath) && Directory.Exists(cachePathForAircraft))
                {
                    var dbFiles = Directory.GetFiles(cachePathForAircraft, "*.s3db");
                    if (dbFiles.Length == 1) dbPath = dbFiles[0];
                }
                // An empty cache path or no matching file leads to the gray "无数据" row.
                if (File.Exists(dbPath))
                {
                    try
                    {
                        // Opened with the same read-only, no-pooling settings as the first
                        // scanner; any exception becomes a "读取异常" row.
                        using (Microsoft.Data.Sqlite.SqliteConnection conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False;"))
                        {
                            conn.Open();
                            Microsoft.Data.Sqlite.SqliteCommand cmd = conn.CreateCommand();
                            // The header table and cycle column names differ from the first
                            // scanner's query.
                            cmd.CommandText = "SELECT cycle, revision FROM tbl_hdr_header LIMIT 1";
                            using (Microsoft.Data.Sqlite.SqliteDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    string cycleVal = reader["cycle"]?.ToString() ?? "";
                                    string revVal = (reader["revision"]?.ToString()) ?? "";
                                    // Same joining and exact comparison as the first scanner, e.g.
                                    // "2403" + "1" gives "24031".
                                    string currentVersion = cycleVal + revVal;

                                    if (!string.IsNullOrEmpty(latestVersion))
                                    {
                                        if (currentVersion != latestVersion)
                                        {
                                            aircraftModel.VersionInfo = currentVersion + " (可更新)";
                                            aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                                        }
                                        else
                                        {
                                            aircraftModel.VersionInfo = currentVersion + " (最新)";
                                            aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Green);
                                        }
                                    }
                                    else
                                    {
                                        aircraftModel.VersionInfo = currentVersion;
                                        aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AddLog($"读取 iniBuilds 数据库失败 ({folderName}): {ex.Message}");
                        aircraftModel.VersionInfo = "读取异常";
                        aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                    }
                }
                else
                {
                    aircraftModel.VersionInfo = "无数据";
                    aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                }

                foundAircrafts.Add(aircraftModel);
            }

            return foundAircrafts;
        }
private List<PmdgAircraftModel> ScanBlueBirdCommunity(string path, string prefix, string version, string latestVersion)
        {
            // This method returns at most one row, for the single 757-200 folder.
            List<PmdgAircraftModel> foundAircrafts = new List<PmdgAircraftModel>();
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return foundAircrafts;

            // Here is2024 only chooses which cache root to resolve; no store flag is read in this
            // method.
            bool is2024 = version == "2024";
            string acPath = System.IO.Path.Combine(path, "bluebirdsim-aircraft-757-200");
            if (!Directory.Exists(acPath))
                return foundAircrafts;

            string navDataPath = System.IO.Path.Combine(acPath, "Data", "NavigationData");

            // An empty result is logged, and the row is still returned with an empty
            // CacheDataPath.
            string cachePathForAircraft = ResolveBlueBirdCachePath(is2024, "bluebirdsim-aircraft-757-200");
            if (string.IsNullOrEmpty(cachePathForAircraft))
                AddLog($"BlueBird: 未找到 MSFS {(is2024 ? "2024" : "2020")} 的缓存根，本次不写入缓存目录");

            var aircraftModel = new PmdgAircraftModel
            {
                FolderName = "bluebirdsim-aircraft-757-200",
                DisplayName = prefix + "BlueBird 757",
                NavDataPath = navDataPath,
                CacheDataPath = cachePathForAircraft
            };

            // 优先读缓存里的 cycle.json（游戏真正使用的那份）读不到再回落到包里的只读副本
            string navCycleFile = System.IO.Path.Combine(navDataPath, "cycle.json");
            // The cache copy wins when both exist; the package copy is used only when the cache
            // file is missing.
            string cacheCycleFile = System.IO.Path.Combine(cachePathForAircraft, "cycle.json");
            // An empty cycleFile means neither file exists and leads to the "无数据" row.
            string cycleFile = File.Exists(cacheCycleFile) ? cacheCycleFile : (File.Exists(navCycleFile) ? navCycleFile : "");
            if (!string.IsNullOrEmpty(cycleFile))
            {
                try
                {
                    string jsonText = File.ReadAllText(cycleFile);
                    // Malformed JSON throws into the catch and gives "读取异常". Valid JSON whose root
                    // is not an object yields null and leaves the version fields unset.
                    var json = JsonNode.Parse(jsonText) as JsonObject;
                    if (json != null)
                    {
                        // ToString on a JSON value yields its text, so a string "2403" and a
                        // number 2403 both give 2403; a missing key gives "".
                        string cycleVal = json["cycle"]?.ToString() ?? "";
                        string revVal = json["revision"]?.ToString() ?? "";
                        // Joined and compared exactly like the database readers above.
                        string currentVersion = cycleVal + revVal;

                        if (!string.IsNullOrEmpty(latestVersion))
                        {
                            if (currentVersion != latestVersion)
                            {
                                aircraftModel.VersionInfo = currentVersion + " (可更新)";
                                aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                            }
                            else
                            {
                                aircraftModel.VersionInfo = currentVersion + " (最新)";
                                aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Green);
                            }
                        }
                        else
                        {
                            aircraftModel.VersionInfo = currentVersion;
                            aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                        }
                    }
                }
                catch (Exception ex)
                {
                    AddLog($"读取 BlueBird cycle.json 失败: {ex.Message}");
                    aircraftModel.VersionInfo = "读取异常";
                    aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                }
            }
            else
            {
                aircraftModel.VersionInfo = "无数据";
                aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
            }

            foundAircrafts.Add(aircraftModel);
            return foundAircrafts;
        }
/// <summary>
/// latestVersion is taken by ref, yet this method only reads it, so the caller's value comes back
/// unchanged.
/// </summary>
private List<PmdgAircraftModel> ScanAerosoftModels(string path, string prefix, string version, ref string latestVersion)
        {
            List<PmdgAircraftModel> foundAircrafts = new List<PmdgAircraftModel>();

            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return foundAircrafts;

            bool is2024 = version == "2024";
            // The store flags here are the Aerosoft ones; the store root is resolved once for the
            // scan.
            bool useStore = is2024 ? isAerosoft2024Store : isAerosoft2020Store;
            string storePackagePath = FindStorePackageRoot(is2024);

            // 目前 Aerosoft 只有 A346 Pro
            string[] aerosoftFolders = { "aerosoft-aircraft-a346-pro" };

            // Only one folder name is listed, so the result holds at most one row.
            var validPaths = aerosoftFolders.Select(f => Path.Combine(path, f)).Where(Directory.Exists).ToArray();

            foreach (var acPath in validPaths)
            {
                string folderName = Path.GetFileName(acPath);
                // This layout keeps its data in work\FMSData, both in the package and in the cache
                // paths below.
                string navDataPath = Path.Combine(acPath, "work", "FMSData");

                string cachePathForAircraft = "";
                if (is2024)
                {
                    if (useStore && storePackagePath != null)
                        cachePathForAircraft = Path.Combine(storePackagePath, "LocalState", "WASM", "MSFS2024", folderName, "work", "FMSData");
                    else if (!useStore)
                        cachePathForAircraft = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2024", folderName, "work", "FMSData");
                }
                else
                {
                    if (useStore && storePackagePath != null)
                        cachePathForAircraft = Path.Combine(storePackagePath, "LocalState", "packages", folderName, "work", "FMSData");
                    else if (!useStore)
                        cachePathForAircraft = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "FMSData");
                }

                // The whole folder name is replaced by a fixed display text, and then the prefix
                // is prepended.
                var shortName = folderName.Replace("aerosoft-aircraft-a346-pro", "Aerosoft A346 Pro");
                var aircraftModel = new PmdgAircraftModel
                {
                    FolderName = folderName,
                    DisplayName = prefix + shortName,
                    NavDataPath = navDataPath,
                    CacheDataPath = cachePathForAircraft
                };

                // The version is looked up in the cache folder first and in the package folder
                // only if that lookup gives nothing.
                string currentVersion = GetInstalledAerosoftVersion(cachePathForAircraft);
                if (string.IsNullOrEmpty(currentVersion))
                    currentVersion = GetInstalledAerosoftVersion(navDataPath);

                // A found version is compared with latestVersion exactly as in the other scanners.
                if (!string.IsNullOrEmpty(currentVersion))
                {
                    if (!string.IsNullOrEmpty(latestVersion))
                    {
                        if (currentVersion != latestVersion)
                        {
                            aircraftModel.VersionInfo = currentVersion + " (可更新)";
                            aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                        }
                        else
                        {
                            aircraftModel.VersionInfo = currentVersion + " (最新)";
                            aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Green);
                        }
                    }
                    else
                    {
                        aircraftModel.VersionInfo = currentVersion;
                        aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                    }
                }
                else
                {
                    // With no version anywhere, cycle text is shown in gray, again trying the
                    // cache before the package. It is never compared, so such rows never show the
                    // updatable or latest suffix.
                    string cycleInfo = GetInstalledAerosoftCycle(cachePathForAircraft);
                    if (string.IsNullOrEmpty(cycleInfo))
                        cycleInfo = GetInstalledAerosoftCycle(navDataPath);
                    if (!string.IsNullOrEmpty(cycleInfo))
                    {
                        aircraftModel.VersionInfo = cycleInfo;
                        aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                    }
                    else
                    {
                        // With neither a version nor cycle text, the row shows "无数据" in gray.
                        aircraftModel.VersionInfo = "无数据";
                        aircraftModel.VersionColor = new SolidColorBrush(Microsoft.UI.Colors.Gray);
                    }
                }

                // The row is added whatever was found, so an installed folder always appears in
                // the result.
                foundAircrafts.Add(aircraftModel);
            }

            return foundAircrafts;
        }
}
}
