/*
 * Runs the aircraft data pages of the main window: the BlueBird install controls and the
 * installed-version scans for the Aerosoft A346 and CRJ, FYCYC, CSS and iFly pages. The BlueBird
 * install builds a release URL from the chosen cycle and revision. For the length of a run it
 * shares one CancellationTokenSource and one pause event with the Pause and Cancel handlers, then
 * rescans the destination. Each scan reads a latest version from a manifest, fills the active
 * tab's list and rebuilds an overview from both fixed 2020 and 2024 paths. An update flag is set
 * when any overview entry reads as updatable, then the navigation badges are refreshed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Graphics;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using WinRT.Interop;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace RalvoRio;

[SuppressMessage("Performance", "CA1861:Avoid constant arrays as arguments", Justification = "<Pending>")]
public sealed partial class MainWindow : Window
{
    #region Aircraft Package Management

    // ==========================================
    // BlueBird 机型相关逻辑
    // ==========================================
    private void BlueBirdTab_Checked(object sender, RoutedEventArgs e)
    {
        // Returns early while BlueBirdCurrentPath is still null, which covers the Checked event
        // firing before the page's named elements exist. After that, the checked 2024 tab picks
        // blueBirdPath2024, and every other state, including an unchecked or indeterminate tab,
        // falls back to the 2020 path.
        if (BlueBirdCurrentPath == null) return;
        string currentPath = TabBlueBird2024.IsChecked == true ? blueBirdPath2024 : blueBirdPath2020;
        BlueBirdCurrentPath.Text = currentPath;
        // Rescanning on every tab switch keeps the aircraft list matched to the path that was just
        // shown.
        ScanBlueBirdAircrafts(currentPath);
    }

    private void BlueBirdAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A missing list view counts as zero selected items, so the install button stays disabled
        // rather than throwing.
        int count = BlueBirdAircraftListView?.SelectedItems.Count ?? 0;

        if (BlueBirdInstallButton != null)
        {
            // 只要选中了至少1个机型且选中了版本，就允许安装
            BlueBirdInstallButton.IsEnabled = count > 0 && BlueBirdRevCombo?.SelectedItem != null;

            // 如果只选了一个机型，显示“安装”；如果选了多个，显示“批量更新”
            BlueBirdInstallButton.Content = count > 1 ? $"更新选中的 {count} 个机模" : "安装 BlueBird 数据";
        }
    }

    private void BlueBirdCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRevCombo(iniManifest, BlueBirdCycleCombo, BlueBirdRevCombo);
    }

    private void BlueBirdRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BlueBirdInstallButton != null)
        {
            // This is the same rule the list's SelectionChanged handler applies: a revision and at
            // least one aircraft must both be selected. The button ends up correct whichever of
            // the two controls changed last.
            BlueBirdInstallButton.IsEnabled = BlueBirdRevCombo.SelectedItem != null && (BlueBirdAircraftListView?.SelectedItems.Count ?? 0) > 0;
        }
    }

    private void BlueBirdRestore_Click(object sender, RoutedEventArgs e)
    {
        ShowRestorePage("BlueBird", BlueBirdGrid);
    }

    private void BlueBirdPause_Click(object sender, RoutedEventArgs e)
    {
        // The event exists only while an install is running, so a click outside a run does
        // nothing.
        if (_blueBirdPauseEvent == null)
            return;

        // A set event means downloads are running. Reset makes any code waiting on the event block
        // until Set is called again, and the button label flips between pause and resume to match
        // the new state.
        if (_blueBirdPauseEvent.IsSet)
        {
            _blueBirdPauseEvent.Reset();
            BlueBirdPauseBtn.Content = "恢复";
            AddLog("[暂停] BlueBird 下载已暂停");
        }
        else
        {
            _blueBirdPauseEvent.Set();
            BlueBirdPauseBtn.Content = "暂停";
            AddLog("[恢复] BlueBird 下载已恢复");
        }
    }

    private void BlueBirdCancel_Click(object sender, RoutedEventArgs e)
    {
        // No token source means no run is in progress, so there is nothing to cancel.
        if (_blueBirdCts == null)
            return;

        // Cancel only signals the token. The install handler still owns the source and disposes
        // and clears it once its awaited work returns, so both buttons are disabled here to stop
        // repeat clicks in the meantime.
        _blueBirdCts.Cancel();
        BlueBirdCancelBtn.IsEnabled = false;
        BlueBirdPauseBtn.IsEnabled = false;
        AddLog("[取消] BlueBird 下载取消中...");
    }

    /// <summary>
    /// Installs the chosen BlueBird revision into the aircraft selected in the current tab, one
    /// download-and-extract call per aircraft, then releases the run's cancel and pause objects.
    /// </summary>
    private async void BlueBirdInstall_Click(object sender, RoutedEventArgs e)
    {
        // A run holds _blueBirdCts from its start to its end, so a second click starts nothing
        // while the first is still installing.
        if (isOperationRunning || _blueBirdCts != null)
        {
            ShowToast("任务冲突", "当前已有任务正在运行，请等待完成后再操作", InfoBarSeverity.Warning);
            return;
        }
        // 1. 获取共用的版本信息
        string cycle = (string)BlueBirdCycleCombo.SelectedItem;
        // A cycle string and a RevItem must both be selected, and a revision without a file entry
        // has nothing to download. In either case the handler exits silently, before any run state
        // is created.
        if (cycle == null || BlueBirdRevCombo.SelectedItem is not RevItem revItem) return;
        var revision = revItem.Revision;

        if (revision.@file == null) return;

        // The destination follows the same tab rule as BlueBirdTab_Checked. A blank or missing
        // folder is logged and skipped, again before the token source exists.
        string destPath = TabBlueBird2024.IsChecked == true ? blueBirdPath2024 : blueBirdPath2020;
        if (string.IsNullOrEmpty(destPath) || !Directory.Exists(destPath))
        {
            AddLog($"[跳过] 路径无效或不存在: {destPath}");
            return;
        }

        string downloadFolder;
        // Downloads go to customInstallPath when that folder exists; otherwise they land directly
        // in the destination path.
        if (Directory.Exists(customInstallPath))
            downloadFolder = customInstallPath;
        else
            downloadFolder = destPath;

        const string baseUrl = "https://downloads.example/UpdatePoint/releases/download";
        // Only an exact match with the manifest's current cycle and rev maps to the "latest" tag.
        // Any other pair gets cycle, "-r" and rev, so cycle 2402 with rev 3 gives "2402-r3". An
        // older rev within the current cycle still gets an explicit tag.
        string releaseTag = (iniManifest.current.cycle == cycle && iniManifest.current.rev == revision.rev)
                            ? "latest" : $"{cycle}-r{revision.rev}";

        string downloadUrl;
        // A non-empty volumes list marks a multipart archive; a null or empty list means a single
        // file.
        bool isMultipart = revision.@file.volumes != null && revision.@file.volumes.Count > 0;
        List<(string FileName, long Size, string Sha256)> volumesToInstall = null;

        if (isMultipart)
        {
            // Volumes are sorted by index so the install list runs in sequence. The URL points at
            // the first volume, and the full list of names, sizes and hashes is passed alongside
            // it.
            var sorted = revision.@file.volumes.OrderBy(v => v.index).ToList();
            volumesToInstall = sorted
                .Select(v => (FileName: v.name, Size: v.size, Sha256: v.sha256))
                .ToList();
            // EscapeDataString keeps spaces and reserved characters in file names from breaking
            // the URL path.
            downloadUrl = baseUrl + $"/{releaseTag}/{Uri.EscapeDataString(sorted[0].name)}";
        }
        else
        {
            downloadUrl = baseUrl + $"/{releaseTag}/{Uri.EscapeDataString(revision.@file.name)}";
        }

        if (!Directory.Exists(downloadFolder))
            Directory.CreateDirectory(downloadFolder);

        // A new token source and pause event are created for each run. The event starts set,
        // meaning not paused, which matches the pause label shown next.
        _blueBirdCts = new CancellationTokenSource();
        _blueBirdPauseEvent = new ManualResetEventSlim(true);
        BlueBirdPauseBtn.Content = "暂停";
        BlueBirdPauseBtn.IsEnabled = true;
        BlueBirdCancelBtn.IsEnabled = true;

        // 2. 判断是多选还是单选
        if (BlueBirdAircraftListView.SelectedItems.Count > 1)
        {
            // In batch mode every selected aircraft gets the same URL and revision file details,
            // and only the aircraft name changes. The selection is copied with ToList before the
            // loop, so later selection changes in the list view cannot alter the iteration.
            AddLog($"[BlueBird] 开始批量处理 {BlueBirdAircraftListView.SelectedItems.Count} 个机模更新...");

            // 核心点：遍历用户挑中的机模
            foreach (var item in BlueBirdAircraftListView.SelectedItems.Cast<AircraftModel>().ToList())
            {
                // A failure for one aircraft is logged, and the loop moves on to the next, so one
                // bad model does not stop the rest.
                try
                {
                    AddLog($"[批量] 正在处理目标: {item.Name}");

                    // 传入当前挑中的那一个机模名
                    await DownloadAndExtractSingleModAsync(
                        downloadUrl,
                        revision.@file.name,
                        revision.@file.sha256,
                        revision.@file.size,
                        downloadFolder,
                        destPath,
                        item.Name, // 这里传入循环里的单个机模名，而不是整个列表
                        isMultipart,
                        volumesToInstall
                    );
                }
                catch (Exception ex) { AddLog($"[错误] {item.Name} 更新失败: {ex.Message}"); }
            }

            AddLog($"[完成] 批量任务执行完毕");
            // The completion message is shown once after the loop; per-aircraft failures appear
            // only in the log.
            await ShowMessageAsync("批量更新完成。");
        }
        else
        {
            // 3. 单选逻辑
            string aircraftName = (BlueBirdAircraftListView.SelectedItem as AircraftModel)?.Name ?? "A320";
            // When SelectedItem is not an AircraftModel, the aircraft name falls back to "A320".
            await DownloadAndExtractSingleModAsync(
                downloadUrl, revision.@file.name, revision.@file.sha256, revision.@file.size,
                downloadFolder, destPath, aircraftName, isMultipart, volumesToInstall
            );
        }

        // 4. 收尾工作
        BlueBirdPauseBtn.IsEnabled = false;
        BlueBirdCancelBtn.IsEnabled = false;
        // Disposing and nulling both fields ends the run. The guard at the top of this handler and
        // the Pause and Cancel handlers all test these fields for null.
        _blueBirdCts?.Dispose(); _blueBirdCts = null;
        _blueBirdPauseEvent?.Dispose(); _blueBirdPauseEvent = null;

        // Rescanning the destination lets the list show the versions that were just installed.
        ScanBlueBirdAircrafts(destPath);
    }

    #endregion
    #region Aerosoft 机型相关逻辑

    private void RefreshAerosoftAllScans(string communityPath)
    {
        // Both scans run before the try block. Each catches its own errors and returns an empty
        // list, so a failure in one does not hide the other's results.
        var aerosoftList = ScanAerosoftAircrafts(communityPath);
        var crjList = ScanAerosoftCrjAircrafts(communityPath);

        try
        {
            // The overview lists the A346 entries first, then the CRJ entries.
            var combinedList = new List<PmdgAircraftModel>();
            combinedList.AddRange(aerosoftList);
            combinedList.AddRange(crjList);

            if (AerosoftOverviewList != null)
                AerosoftOverviewList.ItemsSource = combinedList;

            // The flag is set when any combined entry's VersionInfo contains "可更新"; entries with a
            // null VersionInfo never count.
            isAerosoftUpdateAvailable = combinedList.Any(a =>
                a.VersionInfo != null && a.VersionInfo.Contains("可更新"));

            UpdateNavDataBadges();
        }
        catch (Exception ex)
        {
            AddLog($"刷新 Aerosoft 聚合清单失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 专门扫描 Aerosoft 机型的逻辑
    /// </summary>
    private List<PmdgAircraftModel> ScanAerosoftAircrafts(string communityPath)
    {
        // Clearing ItemsSource first means the list stays empty, not stale, if the scan below
        // throws.
        if (AerosoftAircraftListView != null)
            AerosoftAircraftListView.ItemsSource = null;

        try
        {
            // 1. 识别最新版本
            string latestVersion = "";
            // The current cycle is looked up in releases, then the revision whose rev equals the
            // current rev is taken. Any missing link leaves latestVersion empty. For example,
            // current cycle "2403" with rev 2 takes revision 2's file.version from
            // releases["2403"].
            if (iniManifest?.current != null && iniManifest.releases != null)
            {
                string cycle = iniManifest.current.cycle;
                int rev = iniManifest.current.rev;
                if (iniManifest.releases.TryGetValue(cycle, out var release) && release.revisions != null)
                {
                    var revision = release.revisions.FirstOrDefault(x => x.rev == rev);
                    if (revision?.file != null)
                    {
                        latestVersion = revision.file.version ?? "";
                    }
                }
            }

            // 2. 核心扫描：仅扫描当前选中的那一个 Tab
            string targetPrefix = TabAerosoft2024 != null && TabAerosoft2024.IsChecked.GetValueOrDefault() ? "[2024] " : "[2020] ";
            // Only a checked 2024 tab selects the "[2024] " prefix and the "2024" version. A null
            // tab or an unchecked or indeterminate state means 2020.
            string targetVersion = TabAerosoft2024 != null && TabAerosoft2024.IsChecked.GetValueOrDefault() ? "2024" : "2020";

            // latestVersion is passed by ref, so any change the scan makes to it carries into the
            // two aggregate scans below.
            var list = ScanAerosoftModels(communityPath, targetPrefix, targetVersion, ref latestVersion);

            // 3. UI 更新与勾选
            if (AerosoftAircraftListView != null)
            {
                AerosoftAircraftListView.ItemsSource = list;
                if (list.Count > 0)
                {
                    // A non-empty result is fully selected and the select-all box is checked; an
                    // empty result unchecks the box.
                    AerosoftAircraftListView.SelectAll();
                    if (AerosoftSelectAllCheck != null) AerosoftSelectAllCheck.IsChecked = true;
                }
                else
                {
                    if (AerosoftSelectAllCheck != null) AerosoftSelectAllCheck.IsChecked = false;
                }
            }

            if (AerosoftStatusText != null)
                AerosoftStatusText.Text = $"共发现 {list.Count} 个 Aerosoft A346 Pro 机模";

            // 4. 背后静默聚合所有可用的机模
            var combinedList = new List<PmdgAircraftModel>();

            // 强制从 2020 和 2024 的固有路径中再次抓取
            combinedList.AddRange(ScanAerosoftModels(aerosoftPath2020, "[2020] ", "2020", ref latestVersion));
            // The aggregate always rescans both fixed paths, whatever tab is active, so the
            // overview covers both simulators. A tab path that equals a fixed path is scanned
            // twice.
            combinedList.AddRange(ScanAerosoftModels(aerosoftPath2024, "[2024] ", "2024", ref latestVersion));

            // 保底逻辑：如果两个固有路径都是空的，但前端选中了自定义路径是有效的，将第一次扫描的内容拉进聚合列表
            if (combinedList.Count == 0 && !string.IsNullOrWhiteSpace(communityPath))
            {
                // Only when both fixed paths yield nothing and communityPath is not blank does the
                // tab's own list stand in for the aggregate.
                combinedList.AddRange(list);
            }

            return combinedList;
        }
        catch (Exception ex)
        {
            AddLog($"扫描 Aerosoft A346 Pro 失败: {ex.Message}");
            // On any exception the caller receives an empty list, so RefreshAerosoftAllScans can
            // still combine the other scan's results.
            return new List<PmdgAircraftModel>();
        }
    }

    private List<PmdgAircraftModel> ScanAerosoftCrjAircrafts(string communityPath)
    {
        if (AerosoftCrjAircraftListView != null)
            AerosoftCrjAircraftListView.ItemsSource = null;

        try
        {
            // 1. 动态解析 CRJ 数据的 Manifest，获取真正的官方最新版号
            string latestVersionCrj = "";
            // The latest version comes from ascrjManifest instead of iniManifest, using the same
            // cycle-then-rev lookup.
            if (ascrjManifest?.current != null && ascrjManifest.releases != null)
            {
                string cycle = ascrjManifest.current.cycle;
                int rev = ascrjManifest.current.rev;
                if (ascrjManifest.releases.TryGetValue(cycle, out var release) && release.revisions != null)
                {
                    var revision = release.revisions.FirstOrDefault(x => x.rev == rev);
                    if (revision?.file != null)
                        latestVersionCrj = revision.file.version ?? "";
                }
            }

            // 2. 核心扫描：仅扫描当前选中的那一个 Tab
            string targetPrefix = TabAerosoftCrj2020 != null && TabAerosoftCrj2020.IsChecked.GetValueOrDefault() ? "[2020] " : "[2024] ";
            // Here the 2020 tab is the one tested, so a null or unchecked CRJ tab defaults to
            // 2024, the reverse of the A346 scan.
            string targetVersion = TabAerosoftCrj2020 != null && TabAerosoftCrj2020.IsChecked.GetValueOrDefault() ? "2020" : "2024";

            // 直接将刚刚抓到的 latestVersionCrj 变量传给扫描方法
            var list = ScanAerosoftCrjModels(communityPath, targetPrefix, targetVersion, ref latestVersionCrj);

            if (AerosoftCrjAircraftListView != null)
            {
                AerosoftCrjAircraftListView.ItemsSource = list;
                if (list.Count > 0)
                {
                    AerosoftCrjAircraftListView.SelectAll();
                    if (AerosoftCrjSelectAllCheck != null) AerosoftCrjSelectAllCheck.IsChecked = true;
                }
                else
                {
                    if (AerosoftCrjSelectAllCheck != null) AerosoftCrjSelectAllCheck.IsChecked = false;
                }
            }

            if (AerosoftCrjStatusText != null)
                AerosoftCrjStatusText.Text = $"共发现 {list.Count} 个 Aerosoft CRJ 机模";

            // 3. 静默聚合
            var combinedList = new List<PmdgAircraftModel>();

            // 背后静默扫描时，使用相同的数据集 string
            combinedList.AddRange(ScanAerosoftCrjModels(aerosoftPath2020, "[2020] ", "2020", ref latestVersionCrj));
            // Both fixed paths are rescanned with the same latestVersionCrj, which may already
            // have been changed by the tab scan through ref.
            combinedList.AddRange(ScanAerosoftCrjModels(aerosoftPath2024, "[2024] ", "2024", ref latestVersionCrj));

            if (combinedList.Count == 0 && !string.IsNullOrWhiteSpace(communityPath))
            {
                combinedList.AddRange(list);
            }

            return combinedList;
        }
        catch (Exception ex)
        {
            AddLog($"扫描 Aerosoft CRJ 失败: {ex.Message}");
            return new List<PmdgAircraftModel>();
        }
    }

    #endregion
    #region FlyByWire 机型相关逻辑

    private void ScanFycycAircrafts(string communityPath)
    {
        // Unlike the Aerosoft scans, this method sets its own overview list and update flag
        // instead of returning a list. Both lists are cleared first, so a failed scan leaves them
        // empty.
        if (FYCYCAircraftListView != null)
            FYCYCAircraftListView.ItemsSource = null;
        if (FYCYCOverviewList != null)
            FYCYCOverviewList.ItemsSource = null;

        try
        {
            // 1. 识别最新版本
            string latestVersion = "";
            if (iniManifest?.current != null && iniManifest.releases != null)
            {
                string cycle = iniManifest.current.cycle;
                int rev = iniManifest.current.rev;
                if (iniManifest.releases.TryGetValue(cycle, out var release) && release.revisions != null)
                {
                    var revision = release.revisions.FirstOrDefault(x => x.rev == rev);
                    if (revision?.file != null)
                    {
                        latestVersion = revision.file.version ?? "";
                    }
                }
            }
            // 按当前标签设置前缀和模拟器版本，以区分 2020/2024 视图
            string targetPrefix = TabFycyc2024 != null && TabFycyc2024.IsChecked.GetValueOrDefault() ? "[2024] " : "[2020] ";
            string targetVersion = TabFycyc2024 != null && TabFycyc2024.IsChecked.GetValueOrDefault() ? "2024" : "2020";
            // The active tab's scan runs first, and latestVersion, passed by ref, then feeds the
            // two aggregate scans.
            var list = ScanFYCYCModels(communityPath, targetPrefix, targetVersion, ref latestVersion);

            // 3. UI 更新与勾选
            if (FYCYCAircraftListView != null)
            {
                FYCYCAircraftListView.ItemsSource = list;
                if (list.Count > 0)
                {
                    FYCYCAircraftListView.SelectAll();
                    if (FYCYCSelectAllCheck != null) FYCYCSelectAllCheck.IsChecked = true;
                }
                else
                {
                    if (FYCYCSelectAllCheck != null) FYCYCSelectAllCheck.IsChecked = false;
                }
            }

            if (FYCYCStatusText != null)
                FYCYCStatusText.Text = $"共发现 {list.Count} 个 FYCYC 机模";

            // 最终聚合列表更新
            var combinedList = new List<PmdgAircraftModel>();

            // The overview is rebuilt from both fixed paths, with the tab's list used only when
            // both are empty and communityPath is not blank.
            combinedList.AddRange(ScanFYCYCModels(fycycPath2020, "[2020] ", "2020", ref latestVersion));
            combinedList.AddRange(ScanFYCYCModels(fycycPath2024, "[2024] ", "2024", ref latestVersion));

            if (combinedList.Count == 0 && !string.IsNullOrWhiteSpace(communityPath))
            {
                combinedList.AddRange(list);
            }

            if (FYCYCOverviewList != null)
            {
                FYCYCOverviewList.ItemsSource = combinedList;
            }

            // 👇 通知主窗口 FYCYC 是否有更新
            isFycycUpdateAvailable = combinedList.Any(a =>
                a.VersionInfo != null && a.VersionInfo.Contains("可更新"));

            UpdateNavDataBadges();
        }
        catch (Exception ex)
        {
            AddLog($"扫描 FYCYC 失败: {ex.Message}");
        }
    }
    #endregion
    #region Community Sqitch 机型相关逻辑 (CSS)

    private void ScanCssInstallStatus(string communityPath)
    {
        try
        {
            // 1. 获取最新视图的版本作为基础参考
            string latestVersion = "";
            if (iniManifest?.current != null && iniManifest.releases != null)
            {
                string cycle = iniManifest.current.cycle;
                int rev = iniManifest.current.rev;
                if (iniManifest.releases.TryGetValue(cycle, out var release) && release.revisions != null)
                {
                    var revision = release.revisions.FirstOrDefault(x => x.rev == rev);
                    if (revision?.file != null)
                    {
                        latestVersion = revision.file.version ?? "";
                    }
                }
            }

            // 2. 调用底层公共方法读取当前模拟器真实的 CSS 版本号
            string actualSimVersion = ReadCssVersion(communityPath);

            // There are three display states. A version that differs from a known latest is shown
            // in OrangeRed with the target; an equal version is shown in Green as latest; with no
            // known latest, it is shown in Gray. The comparison is plain string inequality, so
            // "24031" against "24032" counts as updatable.
            if (!string.IsNullOrEmpty(actualSimVersion))
            {
                // 如果模拟器内的版本与最新版本不一致 -> 提示可更新
                if (!string.IsNullOrEmpty(latestVersion) && actualSimVersion != latestVersion)
                {
                    if (CSSCurrentVersionText != null)
                    {
                        CSSCurrentVersionText.Text = $"当前安装版本: {actualSimVersion} (可更新至 {latestVersion})";
                        CSSCurrentVersionText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                    }
                }
                // 模拟器版本与最新版本一致 -> 显示最新
                else if (!string.IsNullOrEmpty(latestVersion))
                {
                    if (CSSCurrentVersionText != null)
                    {
                        CSSCurrentVersionText.Text = $"当前安装版本: {actualSimVersion} (最新)";
                        CSSCurrentVersionText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green);
                    }
                }
                // 无最新参考数据
                else
                {
                    if (CSSCurrentVersionText != null)
                    {
                        CSSCurrentVersionText.Text = $"当前安装版本: {actualSimVersion}";
                        CSSCurrentVersionText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
                    }
                }
            }
            else
            {
                // 模拟器的目录中没有侦测到 css-core 或读取失败
                if (CSSCurrentVersionText != null)
                {
                    // With no version read, whether css-core exists picks the message: the folder
                    // present means not installed, and the folder absent means it was not found.
                    string cssCoreDir = System.IO.Path.Combine(communityPath, "css-core");
                    CSSCurrentVersionText.Text = Directory.Exists(cssCoreDir) ? "当前安装版本: 未安装" : "未检测到 css-core 文件夹";
                    CSSCurrentVersionText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
                }
            }

            // 3. 直接在这里把各个目录扫描出来的对象塞回主列表
            string v2020 = ReadCssVersion(cssPath2020);
            // The overview reads both fixed paths on their own, independent of the tab's
            // communityPath.
            string v2024 = ReadCssVersion(cssPath2024);

            UpdateCssOverviewList(v2020, v2024, latestVersion);

            // 4. 记录概览内的 2020/2024 版本是否可以更新
            isCssUpdateAvailable = (!string.IsNullOrEmpty(v2020) && !string.IsNullOrEmpty(latestVersion) && v2020 != latestVersion) ||
                                   (!string.IsNullOrEmpty(v2024) && !string.IsNullOrEmpty(latestVersion) && v2024 != latestVersion);

            // isCssUpdateAvailable is true when either path has a version that differs from a
            // non-empty latest; an empty version or an empty latest never counts.
            UpdateNavDataBadges();
        }
        catch (Exception ex)
        {
            AddLog($"扫描 CSS 失败: {ex.Message}");
        }
    }

    // 核心公共方法：读取 CSS 数据库的版本号 (cycle + revision)
    private string ReadCssVersion(string communityPath)
    {
        // A blank path, a missing css-core or Active folder, or no .s3db file each return "".
        if (string.IsNullOrWhiteSpace(communityPath)) return "";

        string cssCoreDir = System.IO.Path.Combine(communityPath, "css-core");
        string activeDir = System.IO.Path.Combine(cssCoreDir, "Data", "NavData", "Active");

        if (!Directory.Exists(cssCoreDir) || !Directory.Exists(activeDir)) return "";

        // Only the first file GetFiles returns is read; any other .s3db files are ignored.
        var s3dbFiles = Directory.GetFiles(activeDir, "*.s3db");
        if (s3dbFiles.Length == 0) return "";

        string simCycle = "";
        try
        {
            // Read-only mode keeps the query from writing. Pooling=False makes disposing the
            // connection close the file instead of leaving it in the pool.
            string connStr = $"Data Source={s3dbFiles[0]};Mode=ReadOnly;Pooling=False;";
            using (var conn = new Microsoft.Data.Sqlite.SqliteConnection(connStr))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // Only the first header row is read; an empty table leaves simCycle empty and
                // falls through to the file-name rule.
                cmd.CommandText = "SELECT cycle, revision FROM tbl_hdr_header LIMIT 1";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string cycle = reader["cycle"]?.ToString() ?? "";
                        string revision = reader["revision"]?.ToString() ?? "";
                        // Cycle and revision are joined as text, so cycle 2403 with revision 1
                        // gives "24031". Null or DBNull values become "".
                        simCycle = cycle + revision; // 直接拼接返回对应版本
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so the file-name fallback below still runs.
            AddLog($"读取 CSS 数据库失败: {ex.Message}");
        }

        // 兜底抓取文件名
        if (string.IsNullOrEmpty(simCycle))
        {
            // The fallback takes an underscore followed by exactly four digits at the end of the
            // file name: "nav_2403" gives "2403", while "nav_24031" or a name with no such suffix
            // leaves "".
            string activeFileName = System.IO.Path.GetFileNameWithoutExtension(s3dbFiles[0]);
            var match = System.Text.RegularExpressions.Regex.Match(activeFileName, @"_(\d{4})$");
            if (match.Success) simCycle = match.Groups[1].Value;
        }

        return simCycle;
    }

    // 与 PMDG 相同的行数据结构与着色
    private void UpdateCssOverviewList(string v2020, string v2024, string latestVersion)
    {
        // With no overview list, nothing is built.
        if (CSSOverviewList == null) return;

        // The overview always has two rows, 2020 then 2024, even when a version is empty.
        var list = new List<PmdgAircraftModel>
    {
        CreateCssModel("2020", v2020, latestVersion),
        CreateCssModel("2024", v2024, latestVersion)
    };
        CSSOverviewList.ItemsSource = list;
    }

    #endregion
    #region iFly A320_NX 机型相关逻辑 (ScanIflyAircrafts)

    private void ScanIflyAircrafts(string communityPath)
    {
        // Both lists are cleared first, so a failed scan leaves them empty instead of showing
        // stale entries.
        if (IflyAircraftListView != null)
            IflyAircraftListView.ItemsSource = null;
        if (IflyOverviewList != null)
            IflyOverviewList.ItemsSource = null;

        try
        {
            // 1. 识别最新版本
            string latestVersion = "";
            // The latest version comes from iflyManifest, using the same cycle-then-rev lookup as
            // the other scans.
            if (iflyManifest?.current != null && iflyManifest.releases != null)
            {
                string cycle = iflyManifest.current.cycle;
                int rev = iflyManifest.current.rev;
                if (iflyManifest.releases.TryGetValue(cycle, out var release) && release.revisions != null)
                {
                    var revision = release.revisions.FirstOrDefault(x => x.rev == rev);
                    if (revision?.file != null)
                    {
                        latestVersion = revision.file.version ?? "";
                    }
                }
            }

            // 按当前标签设置前缀和模拟器版本，以区分 2020/2024 视图
            string targetPrefix = TabIfly2024 != null && TabIfly2024.IsChecked.GetValueOrDefault() ? "[2024] " : "[2020] ";
            string targetVersion = TabIfly2024 != null && TabIfly2024.IsChecked.GetValueOrDefault() ? "2024" : "2020";

            // 2. 核心扫描：仅扫描当前选中的那一个 Tab
            var list = ScanIflyModels(communityPath, targetPrefix, targetVersion, ref latestVersion);

            // 3. UI 更新与勾选
            if (IflyAircraftListView != null)
            {
                // A non-empty result is fully selected with the select-all box checked; an empty
                // result unchecks it.
                IflyAircraftListView.ItemsSource = list;
                if (list.Count > 0)
                {
                    IflyAircraftListView.SelectAll();
                    if (IflySelectAllCheck != null) IflySelectAllCheck.IsChecked = true;
                }
                else
                {
                    if (IflySelectAllCheck != null) IflySelectAllCheck.IsChecked = false;
                }
            }

            if (IflyStatusText != null)
                IflyStatusText.Text = $"共发现 {list.Count} 个 iFly 机模";

            // 4. 背后静默聚合：将 2020 和 2024 的两个完整列表一起抓出来
            var combinedList = new List<PmdgAircraftModel>();

            // Both fixed paths are rescanned for the overview, whatever tab is active.
            combinedList.AddRange(ScanIflyModels(iflyPath2020, "[2020] ", "2020", ref latestVersion));
            combinedList.AddRange(ScanIflyModels(iflyPath2024, "[2024] ", "2024", ref latestVersion));

            // 保底逻辑：如果两个固有路径都是空的，但前端选中了自定义路径是有效的，将第一次扫描的内容拉进聚合列表
            if (combinedList.Count == 0 && !string.IsNullOrWhiteSpace(communityPath))
            {
                // The tab's list fills the overview only when both fixed paths yield nothing and
                // communityPath is not blank.
                combinedList.AddRange(list);
            }

            // 5. 强制覆写列表数据源
            if (IflyOverviewList != null)
            {
                IflyOverviewList.ItemsSource = combinedList;
            }

            // 如果聚合的 combinedList 里有任意一个带有「可更新」，主界面就打开小红点
            isIflyUpdateAvailable = combinedList.Any(a =>
                a.VersionInfo != null && a.VersionInfo.Contains("可更新"));

            // 刷新左侧大菜单的红点排版
            UpdateNavDataBadges();
        }
        catch (Exception ex)
        {
            // Any exception leaves both lists cleared and isIflyUpdateAvailable unchanged; the
            // error is only logged.
            AddLog($"扫描 iFly 失败: {ex.Message}");
        }
    }
    #endregion

}
