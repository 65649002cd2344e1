/*
 * Handles the Fenix, Fenix V3, PMDG and BlueBird pages of the main window: it finds install or
 * Community folders and fills each page's aircraft lists. Folders come from a folder picker, a
 * bounded recursive disk search, or the simulators' UserCfg.opt files. A typical path-change
 * handler sets the page's text box and backing field, refreshes the version or rescans, and most
 * handlers then call SavePathSettings. The Fenix V3 pause and cancel buttons act on the shared
 * _fenixV3PauseEvent and _fenixV3Cts. Each scan looks up the latest version from a manifest, fills
 * the active-simulator list and a two-simulator overview, then sets an update flag and calls
 * UpdateNavDataBadges.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using WinRT;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Search;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Path = System.IO.Path;
using FileAttributes = System.IO.FileAttributes;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Depth-first search that returns the first deps\DefaultData folder found inside a
        /// directory named "FenixSim A320" (case-insensitive), or null. Folders at depths 0 to 3
        /// have their names checked, but only depths 0 to 2 are descended into. For example, from a
        /// drive root at depth 0, a folder three levels down is still matched by name, but its
        /// children are never visited.
        /// </summary>
        private string SearchForFenixDir(string parentDir, int depth)
        {
            // Recursion never passes a depth above 3 because of the depth < 3 check below, so this
            // guard only matters for an outside call with a larger starting depth.
            if (depth > 3) return null;

            // A matching name is not enough: if DefaultData is absent, control falls through and
            // the children of this folder are searched as well.
            if (string.Equals(Path.GetFileName(parentDir), "FenixSim A320", StringComparison.OrdinalIgnoreCase))
            {
                string defaultDataDir = Path.Combine(parentDir, "deps", "DefaultData");
                if (Directory.Exists(defaultDataDir)) return defaultDataDir;
            }

            if (depth < 3)
            {
                string[] subDirs;
                // An unreadable directory, such as one with access denied, ends only this branch
                // with null, so the search continues in the sibling folders of its caller.
                try { subDirs = Directory.GetDirectories(parentDir); } catch { return null; }
                foreach (var subDir in subDirs)
                {
                    // 跳过系统文件夹和符号链接
                    try
                    {
                        // If the attributes cannot be read, the folder is skipped instead of
                        // failing the whole search.
                        var attrs = File.GetAttributes(subDir);
                        if ((attrs & FileAttributes.System) != 0) continue;
                        if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch { continue; }

                    // Siblings are visited in the order GetDirectories returns them, and the first
                    // hit returns at once without scanning the remaining folders.
                    string found = SearchForFenixDir(subDir, depth + 1);
                    if (found != null) return found;
                }
            }
            return null;
        }
        // ====== Fenix 清理 ======
        private async void FenixBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = await PickFolderAsync();
                // A null or empty result from the picker leaves the current path, the version text
                // and the saved settings untouched.
                if (!string.IsNullOrEmpty(path))
                {
                    FenixPath.Text = path;
                    AddLog($"手动选择 Fenix 路径: {path}");
                    UpdateFenixCurrentVersion(path);
                    SavePathSettings();
                }
            }
            catch (Exception ex) { AddLog($"Fenix异常: {ex.Message}"); }
        }

        private void FenixAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            // FindFenixPath returns null when nothing is found, which leads to the warning branch
            // below.
            string found = FindFenixPath();
            if (found != null)
            {
                FenixPath.Text = found;
                AddLog($"自动识别 Fenix 路径: {found}");
                UpdateFenixCurrentVersion(found);
                SavePathSettings();
                ShowToast("自动识别成功", "已找到 Fenix 安装路径", InfoBarSeverity.Success);
            }
            else
            {
                AddLog("自动识别 Fenix 路径失败：未在任何磁盘找到");
                ShowToast("未找到", "未检测到 Fenix，请手动浏览", InfoBarSeverity.Warning);
            }
        }


        // ====== Fenix V3 安装 ======
        private async void FenixV3Browse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = await PickFolderAsync();
                if (!string.IsNullOrEmpty(path))
                {
                    // The picked folder goes through NormalizeFenixV3Root before use, so the text
                    // box, the log, the version refresh and the saved settings all get that
                    // normalized root rather than the raw selection.
                    string root = NormalizeFenixV3Root(path);
                    FenixV3Path.Text = root;
                    AddLog($"手动选择 Fenix V3 安装目录: {root}");
                    UpdateFenixV3CurrentVersion(root);
                    SavePathSettings();
                }
            }
            catch (Exception ex) { AddLog($"Fenix V3 异常: {ex.Message}"); }
        }

        private void FenixV3AutoDetect_Click(object sender, RoutedEventArgs e)
        {
            string found = FindFenixV3Root();
            if (found != null)
            {
                FenixV3Path.Text = found;
                AddLog($"自动识别 Fenix V3 安装目录: {found}");
                UpdateFenixV3CurrentVersion(found);
                SavePathSettings();
                ShowToast("自动识别成功", "已找到 FenixSim A320 安装目录", InfoBarSeverity.Success);
            }
            else
            {
                AddLog("自动识别 Fenix V3 安装目录失败：未在任何磁盘找到");
                ShowToast("未找到", "未检测到 FenixSim A320，请手动浏览", InfoBarSeverity.Warning);
            }
        }

        private void FenixV3Mode_Checked(object sender, RoutedEventArgs e)
        {
            // The null checks cover this Checked handler running while the page is still loading,
            // before the named controls exist. The current-version text is shown only while Import
            // mode is selected.
            bool isImport = FenixV3ModeImport?.IsChecked == true;
            if (FenixV3CurrentVersionText != null)
                FenixV3CurrentVersionText.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FenixV3RevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Installing needs a chosen revision, so the button follows whether the combo has a
            // selection.
            if (FenixV3InstallButton != null)
                FenixV3InstallButton.IsEnabled = FenixV3RevCombo.SelectedItem != null;
        }

        private void FenixV3Pause_Click(object sender, RoutedEventArgs e)
        {
            // IsSet is treated as the running state. Resetting the event labels the button 恢复 and
            // setting it again labels it 暂停, so one button toggles between pause and resume.
            // Nothing happens while no pause event exists.
            if (_fenixV3PauseEvent == null) return;
            if (_fenixV3PauseEvent.IsSet)
            {
                _fenixV3PauseEvent.Reset();
                FenixV3PauseBtn.Content = "恢复";
                AddLog($"[暂停] Fenix V3 下载已暂停");
            }
            else
            {
                _fenixV3PauseEvent.Set();
                FenixV3PauseBtn.Content = "暂停";
                AddLog($"[恢复] Fenix V3 下载已恢复");
            }
        }

        private void FenixV3Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_fenixV3Cts == null) return;
            // This only requests cancellation. Both buttons are disabled so the request cannot be
            // repeated or paused, and the log says cancellation is still in progress.
            _fenixV3Cts.Cancel();
            FenixV3CancelBtn.IsEnabled = false;
            FenixV3PauseBtn.IsEnabled = false;
            AddLog($"[取消] Fenix V3 下载取消中...");
        }

        private async void FenixV3DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Shared busy flag: a click while another operation is running is ignored.
            if (isOperationRunning) return;
            // A null text becomes "" before normalization. A blank result or a folder that does
            // not exist stops with an error toast before any confirmation is shown.
            string root = NormalizeFenixV3Root(FenixV3Path?.Text ?? "");
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                ShowToast("无法删除", "请先提供有效的 FenixSim A320 安装目录", InfoBarSeverity.Error);
                return;
            }
            bool confirm = await ShowConfirmDialogAsync("警告", "确定删除 Fenix V3 的 DefaultData 导航数据、Import 待导入文件及 DFD 缓存吗？");
            if (!confirm) return;

            isOperationRunning = true;
            try
            {
                // The deletions run on the thread pool. Each log line is queued back through
                // DispatcherQueue.TryEnqueue because AddLog works with UI elements.
                await Task.Run(() =>
                {
                    string defaultData = FenixV3DefaultDataDir(root);
                    // nd.db3 is removed together with its SQLite shared-memory (-shm) and
                    // write-ahead-log (-wal) companion files, plus cycle.json.
                    string[] files = new[] { "nd.db3", "nd.db3-shm", "nd.db3-wal", "cycle.json" };
                    foreach (var fileName in files)
                    {
                        string filePath = Path.Combine(defaultData, fileName);
                        // Missing files are skipped. A File.Delete failure here is not caught
                        // locally, so it leaves Task.Run and reaches the outer catch. The
                        // remaining files and the Import folder are then left as they are, unlike
                        // the per-file catch used for Import files.
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            DispatcherQueue.TryEnqueue(() => AddLog($"已删除: {filePath}"));
                        }
                    }

                    string dfdDir = GetFenixDfdDir();
                    string importDir = Path.Combine(dfdDir, "Import");
                    if (Directory.Exists(importDir))
                    {
                        // Each Import file gets its own try, so one locked file is logged and the
                        // rest are still deleted.
                        foreach (string importFile in Directory.GetFiles(importDir))
                        {
                            try
                            {
                                File.Delete(importFile);
                                string capturedFile = Path.GetFileName(importFile);
                                DispatcherQueue.TryEnqueue(() => AddLog($"已删除待导入文件: {capturedFile}"));
                            }
                            catch (Exception ex)
                            {
                                DispatcherQueue.TryEnqueue(() => AddLog($"删除待导入文件失败: {ex.Message}"));
                            }
                        }
                    }
                });
                // Runs back on the UI thread, only after every background deletion has finished
                // without throwing.
                ClearFenixDfdCache(false);

                // Refreshes the displayed version now that the DefaultData files are gone.
                UpdateFenixV3CurrentVersion(root);
                ShowToast("删除成功", "Fenix V3 导航数据已清理完毕", InfoBarSeverity.Success);
            }
            catch (Exception ex)
            {
                AddLog($"[错误] 删除 Fenix V3 数据失败: {ex.Message}");
                ShowToast("删除失败", "文件可能被占用", InfoBarSeverity.Error);
            }
            finally
            {
                // Clears the busy flag on both success and failure, so later operations are not
                // blocked.
                isOperationRunning = false;
            }
        }

        // ====== PMDG 安装与备份 ======
        private void PMDGTab_Checked(object sender, RoutedEventArgs e)
        {
            // This Checked handler can run before PMDGCurrentPath is created. Each simulator keeps
            // its own path field, so switching tabs swaps the shown path and rescans.
            if (PMDGCurrentPath == null) return;
            bool is2020 = TabPMDG2020.IsChecked == true;
            string path = is2020 ? pmdgPath2020 : pmdgPath2024;
            PMDGCurrentPath.Text = path;
            ScanPmdgAircrafts(path);
            // While settings are being loaded, restoring the tab must not write settings back
            // partway through loading.
            if (!_isLoadingSettings) SavePathSettings();
        }

        private async void PMDGBrowse_Click(object sender, RoutedEventArgs e)
        {
            string path = await PickFolderAsync();
            if (!string.IsNullOrEmpty(path))
            {
                PMDGCurrentPath.Text = path;
                bool is2020 = TabPMDG2020.IsChecked == true;
                // The picked folder is stored only in the field of the tab that is currently
                // active.
                if (is2020) pmdgPath2020 = path;
                else pmdgPath2024 = path;
                ScanPmdgAircrafts(path);
                SavePathSettings();
            }
        }

        private void PMDGAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Both pmdgPath fields are overwritten below, and either becomes "" when neither
            // config file yields a path. A path that was browsed earlier for that simulator is
            // therefore replaced.
            string store2020Opts = Path.Combine(localAppData, "Packages\\Microsoft.FlightSimulator_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt");
            string steam2020Opts = Path.Combine(roamingAppData, "Microsoft Flight Simulator\\UserCfg.opt");
            
            // The Store install is tried first and Steam only if it yields nothing. isPmdg2020Store is
            // true only when the path came from the Store config file.
            pmdgPath2020 = FindPathInOpts(new[] { store2020Opts }) ?? "";
            isPmdg2020Store = !string.IsNullOrEmpty(pmdgPath2020);
            if (string.IsNullOrEmpty(pmdgPath2020)) 
            {
                pmdgPath2020 = FindPathInOpts(new[] { steam2020Opts }) ?? "";
                isPmdg2020Store = false;
            }

            string store2024Opts = Path.Combine(localAppData, "Packages\\Microsoft.Limitless_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt");
            string steam2024Opts = Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024\\UserCfg.opt");
            
            // The same Store-then-Steam order is used for 2024. isPmdg2024Store is true only when
            // the Store config supplied the path.
            pmdgPath2024 = FindPathInOpts(new[] { store2024Opts }) ?? "";
            isPmdg2024Store = !string.IsNullOrEmpty(pmdgPath2024);
            if (string.IsNullOrEmpty(pmdgPath2024)) 
            {
                pmdgPath2024 = FindPathInOpts(new[] { steam2024Opts }) ?? "";
                isPmdg2024Store = false;
            }

            if (!string.IsNullOrEmpty(pmdgPath2024)) AddLog($"自动识别 MSFS 2024 ({(isPmdg2024Store ? "MS Store" : "Steam")}) Community 路径: {pmdgPath2024}");
            else AddLog($"自动识别 MSFS 2024 失败");

            if (!string.IsNullOrEmpty(pmdgPath2020)) AddLog($"自动识别 MSFS 2020 ({(isPmdg2020Store ? "MS Store" : "Steam")}) Community 路径: {pmdgPath2020}");
            else AddLog($"自动识别 MSFS 2020 失败");

            bool is2020 = TabPMDG2020.IsChecked == true;
            // Only the active tab's path is shown and drives the scan. The other simulator's path
            // is used only in the overview scan.
            string activePath = is2020 ? pmdgPath2020 : pmdgPath2024;

            PMDGCurrentPath.Text = activePath;
            ScanPmdgAircrafts(activePath);
            SavePathSettings();

            // The toast reports success if either simulator was found, even when the active tab's
            // simulator was not.
            bool any = !string.IsNullOrEmpty(pmdgPath2020) || !string.IsNullOrEmpty(pmdgPath2024);
            ShowToast(any ? "自动识别完成" : "N/A", any ? $"已更新 PMDG Community 路径" : "未检测到 MSFS Community 路径，请手动浏览", 
                      any ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }

        /// <summary>
        /// Rebuilds both PMDG lists from the given Community path. Any exception is logged, and the
        /// lists are left empty because they are cleared first.
        /// </summary>
        private void ScanPmdgAircrafts(string communityPath)
        {
            if (PMDGAircraftListView != null) PMDGAircraftListView.ItemsSource = null;
            if (PMDGOverviewList != null) PMDGOverviewList.ItemsSource = null;

            try
            {
                // Initializes the SQLitePCL provider before the Community scan runs.
                SQLitePCL.Batteries_V2.Init();
                
                string latestVer = "";
                // The latest version is found through current.cycle, then releases[cycle], then
                // the revision whose rev equals current.rev, then file.version. For example, if
                // current.rev is 2 and that cycle lists revisions 1 and 2, the rev-2 entry is
                // used. Any missing link leaves latestVer as "".
                if (pmdgManifest?.current != null && pmdgManifest.releases != null)
                {
                    var cycle = pmdgManifest.current.cycle;
                    int rev   = pmdgManifest.current.rev;
                    if (pmdgManifest.releases.TryGetValue(cycle, out var rel) && rel.revisions != null)
                    {
                        var currentRevision = rel.revisions.FirstOrDefault(x => x.rev == rev);
                        if (currentRevision?.file != null) latestVer = currentRevision.file.version ?? "";
                    }
                }

                // A null tab control counts as 2020, so the prefix and simulator default to
                // "[2020] " and "2020".
                string targetFolderPrefix = (TabPMDG2024 != null && TabPMDG2024.IsChecked == true) ? "[2024] " : "[2020] ";
                string targetSim = (TabPMDG2024 != null && TabPMDG2024.IsChecked == true) ? "2024" : "2020";

                var models = ScanPmdgCommunity(communityPath, targetFolderPrefix, targetSim, latestVer);
                if (PMDGAircraftListView != null)
                {
                    PMDGAircraftListView.ItemsSource = models;
                    // Every found model starts selected, and the select-all checkbox is ticked
                    // only when something was found.
                    if (models.Count > 0) PMDGAircraftListView.SelectAll();
                    if (PMDGSelectAllCheck != null) PMDGSelectAllCheck.IsChecked = models.Count > 0;
                }
                if (PMDGStatusText != null) PMDGStatusText.Text = $"共发现 {models.Count} 个 PMDG 机模";

                // The overview always scans both stored simulator paths, 2020 first and then 2024,
                // whichever tab is active.
                var all = new List<PmdgAircraftModel>();
                // 始终展示 2020 与 2024 两个版本的机模（需安装过的才会有数据）
                all.AddRange(ScanPmdgCommunity(pmdgPath2020, "[2020] ", "2020", latestVer));
                all.AddRange(ScanPmdgCommunity(pmdgPath2024, "[2024] ", "2024", latestVer));
                // 兜底：如果没有任何模拟器返回了数据，则回退到当前选中的模拟器路径
                if (all.Count == 0 && !string.IsNullOrWhiteSpace(communityPath))
                    all.AddRange(models);
                
                if (PMDGOverviewList != null) PMDGOverviewList.ItemsSource = all;

                // The update flag depends only on whether some model's VersionInfo text contains
                // 可更新.
                isPmdgUpdateAvailable = all.Any(a => a.VersionInfo != null && a.VersionInfo.Contains("可更新"));
                UpdateNavDataBadges();
            }
            catch (Exception ex)
            {
                AddLog($"扫描 PMDG 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Same flow as the PMDG scan, but it uses iniManifest, the TabIni controls and the iniPath
        /// fields, and it does not initialize SQLite.
        /// </summary>
        private void ScanIniAircrafts(string communityPath)
        {
            if (IniAircraftListView != null) IniAircraftListView.ItemsSource = null;
            if (IniOverviewList != null) IniOverviewList.ItemsSource = null;

            try
            {
                string latestVer = "";
                if (iniManifest?.current != null && iniManifest.releases != null)
                {
                    var cycle = iniManifest.current.cycle;
                    int rev   = iniManifest.current.rev;
                    if (iniManifest.releases.TryGetValue(cycle, out var rel) && rel.revisions != null)
                    {
                        var currentRevision = rel.revisions.FirstOrDefault(x => x.rev == rev);
                        if (currentRevision?.file != null) latestVer = currentRevision.file.version ?? "";
                    }
                }

                string targetFolderPrefix = (TabIni2024 != null && TabIni2024.IsChecked == true) ? "[2024] " : "[2020] ";
                string targetSim = (TabIni2024 != null && TabIni2024.IsChecked == true) ? "2024" : "2020";

                var models = ScanIniCommunity(communityPath, targetFolderPrefix, targetSim, latestVer);
                if (IniAircraftListView != null)
                {
                    IniAircraftListView.ItemsSource = models;
                    if (models.Count > 0) IniAircraftListView.SelectAll();
                    if (IniSelectAllCheck != null) IniSelectAllCheck.IsChecked = models.Count > 0;
                }
                if (IniStatusText != null) IniStatusText.Text = $"共发现 {models.Count} 个 iniBuilds 机模";

                var all = new List<PmdgAircraftModel>();
                // 始终展示 2020 与 2024 两个版本的机模（需安装过的才会有数据）
                all.AddRange(ScanIniCommunity(iniPath2020, "[2020] ", "2020", latestVer));
                all.AddRange(ScanIniCommunity(iniPath2024, "[2024] ", "2024", latestVer));
                // 兜底：如果没有任何模拟器返回了数据，则回退到当前选中的模拟器路径
                if (all.Count == 0 && !string.IsNullOrWhiteSpace(communityPath))
                    all.AddRange(models);

                if (IniOverviewList != null) IniOverviewList.ItemsSource = all;

                isIniUpdateAvailable = all.Any(a => a.VersionInfo != null && a.VersionInfo.Contains("可更新"));
                UpdateNavDataBadges();
            }
            catch (Exception ex)
            {
                AddLog($"扫描 iniBuilds 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the NavigationData cache path under &lt;folderName&gt;\work. A Store package root
        /// is tried first: 2024 uses LocalState\WASM\MSFS2020 and 2020 uses LocalState\packages.
        /// Otherwise, if the roaming AppData simulator folder exists, 2024 uses its WASM\MSFS2020
        /// and 2020 uses its Packages folder. If neither applies, "" is returned. The returned path
        /// itself is never checked for existence.
        /// </summary>
        private static string ResolveBlueBirdCachePath(bool is2024, string folderName)
        {
            var storeRoot = FindStorePackageRoot(is2024);
            if (storeRoot != null)
            {
                return is2024
                    ? Path.Combine(storeRoot, "LocalState", "WASM", "MSFS2020", folderName, "work", "NavigationData")
                    : Path.Combine(storeRoot, "LocalState", "packages", folderName, "work", "NavigationData");
            }

            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string fallbackRoot = is2024
                ? Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024")
                : Path.Combine(roamingAppData, "Microsoft Flight Simulator");
            if (Directory.Exists(fallbackRoot))
            {
                return is2024
                    ? Path.Combine(fallbackRoot, "WASM", "MSFS2020", folderName, "work", "NavigationData")
                    : Path.Combine(fallbackRoot, "Packages", folderName, "work", "NavigationData");
            }

            return "";
        }

        private void ScanBlueBirdAircrafts(string communityPath)
        {
            if (BlueBirdAircraftListView != null) BlueBirdAircraftListView.ItemsSource = null;
            if (BlueBirdOverviewList != null) BlueBirdOverviewList.ItemsSource = null;

            try
            {
                string latestVer = "";
                // The BlueBird latest version comes from iniManifest, with the same cycle and
                // revision lookup as the iniBuilds page.
                if (iniManifest?.current != null && iniManifest.releases != null)
                {
                    var cycle = iniManifest.current.cycle;
                    int rev   = iniManifest.current.rev;
                    if (iniManifest.releases.TryGetValue(cycle, out var rel) && rel.revisions != null)
                    {
                        var currentRevision = rel.revisions.FirstOrDefault(x => x.rev == rev);
                        if (currentRevision?.file != null) latestVer = currentRevision.file.version ?? "";
                    }
                }

                string targetFolderPrefix = (TabBlueBird2024 != null && TabBlueBird2024.IsChecked == true) ? "[2024] " : "[2020] ";
                string targetSim = (TabBlueBird2024 != null && TabBlueBird2024.IsChecked == true) ? "2024" : "2020";

                var models = ScanBlueBirdCommunity(communityPath, targetFolderPrefix, targetSim, latestVer);
                if (BlueBirdAircraftListView != null)
                {
                    BlueBirdAircraftListView.ItemsSource = models;
                    if (models.Count > 0) BlueBirdAircraftListView.SelectAll();
                }
                // Instead of a count, the status reports only whether the
                // bluebirdsim-aircraft-757-200 folder was found.
                if (BlueBirdStatusText != null) BlueBirdStatusText.Text = models.Count > 0
                    ? "已检测到 BlueBird 757"
                    : "未检测到 bluebirdsim-aircraft-757-200 机模目录";

                // Unlike the PMDG and iniBuilds scans, there is no fallback to the active-tab
                // models when both simulator paths give nothing.
                var all = new List<PmdgAircraftModel>();
                all.AddRange(ScanBlueBirdCommunity(blueBirdPath2020, "[2020] ", "2020", latestVer));
                all.AddRange(ScanBlueBirdCommunity(blueBirdPath2024, "[2024] ", "2024", latestVer));
                if (BlueBirdOverviewList != null) BlueBirdOverviewList.ItemsSource = all;

                isBlueBirdUpdateAvailable = all.Any(a => a.VersionInfo != null && a.VersionInfo.Contains("可更新"));
                UpdateNavDataBadges();
                // Installing needs at least one selected aircraft and a chosen revision. It is
                // re-evaluated here because the list was just rebuilt and auto-selected.
                if (BlueBirdInstallButton != null)
                    BlueBirdInstallButton.IsEnabled = (BlueBirdAircraftListView?.SelectedItems.Count ?? 0) > 0
                        && BlueBirdRevCombo?.SelectedItem != null;
            }
            catch (Exception ex)
            {
                AddLog($"扫描 BlueBird 失败: {ex.Message}");
            }
        }

        private async void BlueBirdBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = await PickFolderAsync();
                if (!string.IsNullOrEmpty(path))
                {
                    // The picked path is stored in the field of the active tab before the rescan,
                    // and the other simulator's overview entries still come from its own field.
                    if (TabBlueBird2020.IsChecked == true) blueBirdPath2020 = path;
                    else blueBirdPath2024 = path;
                    BlueBirdCurrentPath.Text = path;
                    AddLog($"手动选择 BlueBird 路径: {path}");
                    ScanBlueBirdAircrafts(path);
                }
            }
            catch (Exception ex) { AddLog($"BlueBird 浏览异常: {ex.Message}"); }
        }

        private void BlueBirdAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            string store2020Opts = Path.Combine(localAppData, "Packages\\Microsoft.FlightSimulator_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt");
            string steam2020Opts = Path.Combine(roamingAppData, "Microsoft Flight Simulator\\UserCfg.opt");
            // Same Store-then-Steam lookup as PMDG detection, but no Store flag is kept, and only
            // the successful detections are logged.
            blueBirdPath2020 = FindPathInOpts(new[] { store2020Opts }) ?? "";
            if (string.IsNullOrEmpty(blueBirdPath2020)) blueBirdPath2020 = FindPathInOpts(new[] { steam2020Opts }) ?? "";

            string store2024Opts = Path.Combine(localAppData, "Packages\\Microsoft.Limitless_8wekyb3d8bbwe\\LocalCache\\UserCfg.opt");
            string steam2024Opts = Path.Combine(roamingAppData, "Microsoft Flight Simulator 2024\\UserCfg.opt");
            blueBirdPath2024 = FindPathInOpts(new[] { store2024Opts }) ?? "";
            if (string.IsNullOrEmpty(blueBirdPath2024)) blueBirdPath2024 = FindPathInOpts(new[] { steam2024Opts }) ?? "";

            if (!string.IsNullOrEmpty(blueBirdPath2024)) AddLog($"自动识别 MSFS 2024 Community 路径 (BlueBird): {blueBirdPath2024}");
            if (!string.IsNullOrEmpty(blueBirdPath2020)) AddLog($"自动识别 MSFS 2020 Community 路径 (BlueBird): {blueBirdPath2020}");

            // Shows and scans the path of the active tab, which may be "" if detection failed for
            // that simulator.
            string activePath = TabBlueBird2020.IsChecked == true ? blueBirdPath2020 : blueBirdPath2024;
            BlueBirdCurrentPath.Text = activePath;
            ScanBlueBirdAircrafts(activePath);

            // The toast reports success if either simulator's Community path was found.
            bool any = !string.IsNullOrEmpty(blueBirdPath2024) || !string.IsNullOrEmpty(blueBirdPath2020);
            ShowToast(any ? "自动识别完成" : "N/A", any ? $"已更新 BlueBird Community 路径" : "未检测到 MSFS Community 路径，请手动浏览",
                      any ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
    }
}
