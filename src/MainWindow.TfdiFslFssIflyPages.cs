/*
 * Event handlers for the TFDi, FSL, FSS and iFly pages of the main window. TFDi, FSS and iFly each
 * keep separate 2020 and 2024 path fields plus Store flags; auto-detect fills these fields, and
 * the tab handlers later copy the selected version's field into the path box and rescan it. FSL
 * keeps one data directory in fslPath2020, which the browse and auto-detect handlers set and save,
 * and which the delete, pause and cancel handlers act on. On the TFDi, FSS and iFly pages, the
 * list's selection drives the select-all check box and the install button.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalvoRio;

public sealed partial class MainWindow : Window
{
    // ============================================================
    // UI 操作响应
    // ============================================================
    private void TfdiAutoDetect_Click(object sender, RoutedEventArgs e)
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // The Store config is tried before the Steam config, so a Store result wins whenever both
        // exist.
        string mssPath = Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
        string steamPath = Path.Combine(roamingAppData, @"Microsoft Flight Simulator\UserCfg.opt");
        // FindPathInOpts gets a one-element array and may return null; the ?? "" keeps the field a
        // non-null string, which the tab handler and later checks rely on.
        tfdiPath2020 = FindPathInOpts(new[] { mssPath }) ?? "";
        // The Store flag is true only when the Store lookup itself found a path; it is used just
        // for the log label below.
        isTfdi2020Store = !string.IsNullOrEmpty(tfdiPath2020);

        // Falls back to Steam only when the Store lookup gave nothing. For example, if the Store
        // lookup gives "" and Steam gives a path, that path is kept and the flag is false. If both
        // fail, the path is "" and the flag is false.
        if (string.IsNullOrEmpty(tfdiPath2020))
        {
            tfdiPath2020 = FindPathInOpts(new[] { steamPath }) ?? "";
            isTfdi2020Store = false;
        }

        // MSFS 2024 repeats the same Store-then-Steam order with its own config files, independent
        // of the 2020 result.
        string mss24Path = Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
        string steam24Path = Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
        tfdiPath2024 = FindPathInOpts(new[] { mss24Path }) ?? "";
        isTfdi2024Store = !string.IsNullOrEmpty(tfdiPath2024);

        if (string.IsNullOrEmpty(tfdiPath2024))
        {
            tfdiPath2024 = FindPathInOpts(new[] { steam24Path }) ?? "";
            isTfdi2024Store = false;
        }

        // Whatever FindPathInOpts returned is logged as the Community path, labelled Store or
        // Steam from the flag set above.
        if (!string.IsNullOrEmpty(tfdiPath2024))
            AddLog("自动识别 MSFS 2024 (" + (isTfdi2024Store ? "MS Store" : "Steam") + ") Community 路径 (tfdi): " + tfdiPath2024);
        else
            AddLog("自动识别 MSFS 2024 失败 (tfdi)");

        if (!string.IsNullOrEmpty(tfdiPath2020))
            AddLog("自动识别 MSFS 2020 (" + (isTfdi2020Store ? "MS Store" : "Steam") + ") Community 路径 (tfdi): " + tfdiPath2020);
        else
            AddLog("自动识别 MSFS 2020 失败 (tfdi)");

        // 根据 Tab 刷新 UI
        string path = TabTfdi2020.IsChecked == true ? tfdiPath2020 : tfdiPath2024;
        // The path box follows the visible tab. If neither tab is checked, this expression picks
        // the 2024 path.
        TfdiPath.Text = path;
        // The list is rescanned even when the chosen version was not found, in which case
        // ScanTfdiAircrafts receives "".
        ScanTfdiAircrafts(path);

        // The toast reports success if either version was found, even when the visible tab's path
        // is empty.
        bool detected = !string.IsNullOrEmpty(tfdiPath2020) || !string.IsNullOrEmpty(tfdiPath2024);
        ShowToast("自动识别", detected ? "已更新 TFDi Community 路径" : "未检测到 MSFS Community 路径，请手动浏览", detected ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    private void TfdiTab_Checked(object sender, RoutedEventArgs e)
    {
        // Guards against the tab firing Checked before TfdiPath has been assigned, such as while
        // the page is still being built.
        if (TfdiPath == null) return;
        // The test here is on the 2024 tab, so with neither tab checked this picks 2020, unlike
        // auto-detect above.
        string path = TabTfdi2024.IsChecked == true ? tfdiPath2024 : tfdiPath2020;
        TfdiPath.Text = path;
        ScanTfdiAircrafts(path);
    }

    private void TfdiSelectAll_Checked(object sender, RoutedEventArgs e)
    {
        // The null-conditional calls make both select-all handlers do nothing if the list does not
        // exist yet.
        TfdiAircraftListView?.SelectAll();
    }

    private void TfdiSelectAll_Unchecked(object sender, RoutedEventArgs e)
    {
        TfdiAircraftListView?.SelectedItems.Clear();
    }

    private void TfdiAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TfdiAircraftListView == null || TfdiSelectAllCheck == null) return;
        int count = TfdiAircraftListView.SelectedItems.Count;
        int total = TfdiAircraftListView.Items.Count;

        // Three-state sync: with 5 items, 0 selected gives false, 5 gives true, and 3 gives null
        // (indeterminate). An empty list hits the first branch and gives false. Setting true or
        // false here matches what SelectAll or Clear would already leave, so a re-entry through
        // the select-all handlers does not change the selection.
        if (count == 0) TfdiSelectAllCheck.IsChecked = false;
        else if (count == total) TfdiSelectAllCheck.IsChecked = true;
        else TfdiSelectAllCheck.IsChecked = null;

        // Install needs both at least one selected aircraft and a revision chosen in TfdiRevCombo.
        if (TfdiInstallButton != null) TfdiInstallButton.IsEnabled = count > 0 && TfdiRevCombo.SelectedItem != null;

        // 更新按钮文字
        if (TfdiInstallButton != null)
            TfdiInstallButton.Content = count > 0 ? $"更新选中的 {count} 个机模" : "安装 TFDi 数据";
    }

    private void TfdiRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Each restore button passes its page key and grid to the same ShowRestorePage call.
        ShowRestorePage("Tfdi", TfdiGrid);
    }

    private async void FslBrowse_Click(object sender, RoutedEventArgs e)
    {
        // In an async void handler, an exception that is not caught here would be rethrown on the
        // UI context, so failures are only logged.
        try
        {
            string? path = await PickFolderAsync();
            // A null or empty result from the picker leaves the path, list and settings unchanged.
            if (!string.IsNullOrEmpty(path))
            {
                // FSL has a single data directory, always stored in fslPath2020, whatever tab is
                // shown.
                fslPath2020 = path;
                FslPath.Text = path;
                AddLog("手动选择 FSL 数据目录: " + path);
                ScanFslAircrafts(path);
                // The settings are saved after the scan, so a failing scan stops before anything
                // is saved.
                SavePathSettings();
            }
        }
        catch (Exception ex)
        {
            AddLog("FSL 浏览异常: " + ex.Message);
        }
    }

    private void FslAutoDetect_Click(object sender, RoutedEventArgs e)
    {
        string fslNavDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FSLabs_NavData", "NavData");
        // Only the parent folder FSLabs_NavData must exist. If it exists, the NavData path below
        // it is accepted even when NavData itself does not exist yet.
        if (Directory.Exists(Path.GetDirectoryName(fslNavDataPath) ?? ""))
        {
            fslPath2020 = fslNavDataPath;
            FslPath.Text = fslNavDataPath;
            AddLog("自动识别 FSL 数据目录: " + fslNavDataPath);
            ScanFslAircrafts(fslNavDataPath);
            SavePathSettings();
            ShowToast("自动识别成功", "已找到 FSL 数据目录", InfoBarSeverity.Success);
        }
        else
        {
            AddLog("自动识别 FSL 数据目录失败");
            ShowToast("未找到", "未检测到 FSL 数据目录，请手动浏览", InfoBarSeverity.Warning);
        }
    }

    private void FslRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Unlike the other pages, the FSL install button depends only on a revision being
        // selected, not on a list selection.
        if (FslInstallButton != null)
            FslInstallButton.IsEnabled = FslRevCombo.SelectedItem != null;
    }

    private void FslRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        ShowRestorePage("Fsl", FslGrid);
    }

    private async void FslDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while another operation is marked running, so the folder is not cleared
        // during a download or install.
        if (isOperationRunning) return;

        string installPath = FslPath.Text;
        // The box text is used as is and must name an existing directory before the user is asked
        // to confirm.
        if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
        {
            ShowToast("无法删除", "请先提供有效的 FSL 数据目录", InfoBarSeverity.Error);
            return;
        }

        // Declining the dialog returns before any file is touched.
        if (!await ShowConfirmDialogAsync("警告", "确定删除 FSL 的本地导航数据吗？")) return;

        try
        {
            // Clears what is inside installPath; the result of the clear step is then shown by
            // rescanning the same directory.
            ClearDirectoryContents(installPath);
            AddLog("已删除 FSL 导航数据");
            ScanFslAircrafts(installPath);
            ShowToast("删除成功", "FSL 导航数据已清理完毕", InfoBarSeverity.Success);
        }
        catch (Exception ex)
        {
            AddLog("[错误] 删除 FSL 数据失败: " + ex.Message);
            // Any exception from clearing or rescanning lands here, so the user sees a failure
            // toast and the log keeps the message.
            ShowToast("删除失败", "文件可能被占用", InfoBarSeverity.Error);
        }
    }

    private void FslPause_Click(object sender, RoutedEventArgs e)
    {
        // A null event means no FSL download has set one up, so the button does nothing.
        if (_fslPauseEvent == null) return;
        // A set event counts as running: Reset pauses and Set resumes. The button text always
        // names the action the next click will take.
        if (_fslPauseEvent.IsSet)
        {
            _fslPauseEvent.Reset();
            FslPauseBtn.Content = "恢复";
            AddLog("[暂停] FSL 下载已暂停");
        }
        else
        {
            _fslPauseEvent.Set();
            FslPauseBtn.Content = "暂停";
            AddLog("[恢复] FSL 下载已恢复");
        }
    }

    private void FslCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_fslCts != null)
        {
            // Cancel only requests the stop, so the log says it is still in progress. Both buttons
            // are disabled so the request cannot be repeated and no pause toggle follows it.
            _fslCts.Cancel();
            FslCancelBtn.IsEnabled = false;
            FslPauseBtn.IsEnabled = false;
            AddLog("[取消] FSL 下载取消中...");
        }
    }

    private async void FssBrowse_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string? path = await PickFolderAsync();
            if (!string.IsNullOrEmpty(path))
            {
                // A manual choice replaces only the field for the visible tab; the other version's
                // path is kept.
                if (TabFss2024.IsChecked == true)
                    fssPath2024 = path;
                else
                    fssPath2020 = path;
                FssPath.Text = path;
                AddLog("手动选择 FSS 路径: " + path);
                ScanFssAircrafts(path);
            }
        }
        catch (Exception ex)
        {
            AddLog("FSS 浏览异常: " + ex.Message);
        }
    }

    private void FssAutoDetect_Click(object sender, RoutedEventArgs e)
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        string mssPath = Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
        string steamPath = Path.Combine(roamingAppData, @"Microsoft Flight Simulator\UserCfg.opt");
        // Same Store-then-Steam lookup as TFDi, but it fills the FSS fields, so each page keeps
        // its own detected paths.
        fssPath2020 = FindPathInOpts(new[] { mssPath }) ?? "";
        isFss2020Store = !string.IsNullOrEmpty(fssPath2020);

        if (string.IsNullOrEmpty(fssPath2020))
        {
            fssPath2020 = FindPathInOpts(new[] { steamPath }) ?? "";
            isFss2020Store = false;
        }

        string mss24Path = Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
        string steam24Path = Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
        fssPath2024 = FindPathInOpts(new[] { mss24Path }) ?? "";
        isFss2024Store = !string.IsNullOrEmpty(fssPath2024);

        if (string.IsNullOrEmpty(fssPath2024))
        {
            fssPath2024 = FindPathInOpts(new[] { steam24Path }) ?? "";
            isFss2024Store = false;
        }

        if (!string.IsNullOrEmpty(fssPath2024))
            AddLog("自动识别 MSFS 2024 (" + (isFss2024Store ? "MS Store" : "Steam") + ") Community 路径 (fss): " + fssPath2024);
        else
            AddLog("自动识别 MSFS 2024 失败 (fss)");

        if (!string.IsNullOrEmpty(fssPath2020))
            AddLog("自动识别 MSFS 2020 (" + (isFss2020Store ? "MS Store" : "Steam") + ") Community 路径 (fss): " + fssPath2020);
        else
            AddLog("自动识别 MSFS 2020 失败 (fss)");

        // As with TFDi, picks 2024 when neither tab is checked.
        string path = TabFss2020.IsChecked == true ? fssPath2020 : fssPath2024;
        FssPath.Text = path;
        ScanFssAircrafts(path);

        bool detected = !string.IsNullOrEmpty(fssPath2020) || !string.IsNullOrEmpty(fssPath2024);
        ShowToast(
            "自动识别",
            detected ? "已更新 FSS Community 路径" : "未检测到 MSFS Community 路径，请手动浏览",
            detected ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    private void FssTab_Checked(object sender, RoutedEventArgs e)
    {
        // Guards against the tab firing Checked before FssPath exists.
        if (FssPath == null) return;
        string path = TabFss2024.IsChecked == true ? fssPath2024 : fssPath2020;
        FssPath.Text = path;
        ScanFssAircrafts(path);
    }

    private void FssSelectAll_Checked(object sender, RoutedEventArgs e) => FssAircraftListView?.SelectAll();
    private void FssSelectAll_Unchecked(object sender, RoutedEventArgs e) => FssAircraftListView?.SelectedItems.Clear();

    private void FssAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FssAircraftListView == null || FssSelectAllCheck == null) return;
        int count = FssAircraftListView.SelectedItems.Count;
        int total = FssAircraftListView.Items.Count;

        if (count == 0) FssSelectAllCheck.IsChecked = false;
        else if (count == total) FssSelectAllCheck.IsChecked = true;
        else FssSelectAllCheck.IsChecked = null;

        // Same rule as TFDi, except FssRevCombo is also null-checked, which counts as no revision
        // selected.
        if (FssInstallButton != null) FssInstallButton.IsEnabled = count > 0 && FssRevCombo?.SelectedItem != null;

        // 更新按钮文字
        if (FssInstallButton != null)
            FssInstallButton.Content = count > 0 ? $"更新选中的 {count} 个机模" : "安装 FSS 数据";
    }

    private void FssRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        ShowRestorePage("Fss", FssGrid);
    }

    private void FssPause_Click(object sender, RoutedEventArgs e)
    {
        // Same toggle as FSL, acting on the FSS event and button.
        if (_fssPauseEvent == null) return;
        if (_fssPauseEvent.IsSet)
        {
            _fssPauseEvent.Reset();
            FssPauseBtn.Content = "恢复";
            AddLog("[暂停] FSS 下载已暂停");
        }
        else
        {
            _fssPauseEvent.Set();
            FssPauseBtn.Content = "暂停";
            AddLog("[恢复] FSS 下载已恢复");
        }
    }

    private void FssCancel_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no FSS cancellation source exists.
        if (_fssCts != null)
        {
            _fssCts.Cancel();
            FssCancelBtn.IsEnabled = false;
            FssPauseBtn.IsEnabled = false;
            AddLog("[取消] FSS 下载取消中...");
        }
    }

    private void IflyAutoDetect_Click(object sender, RoutedEventArgs e)
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        string mssPath = Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
        string steamPath = Path.Combine(roamingAppData, @"Microsoft Flight Simulator\UserCfg.opt");
        // Third copy of the Store-then-Steam detection, writing only the iFly fields and flags.
        iflyPath2020 = FindPathInOpts(new[] { mssPath }) ?? "";
        isIfly2020Store = !string.IsNullOrEmpty(iflyPath2020);

        if (string.IsNullOrEmpty(iflyPath2020))
        {
            iflyPath2020 = FindPathInOpts(new[] { steamPath }) ?? "";
            isIfly2020Store = false;
        }

        string mss24Path = Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
        string steam24Path = Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
        iflyPath2024 = FindPathInOpts(new[] { mss24Path }) ?? "";
        isIfly2024Store = !string.IsNullOrEmpty(iflyPath2024);

        if (string.IsNullOrEmpty(iflyPath2024))
        {
            iflyPath2024 = FindPathInOpts(new[] { steam24Path }) ?? "";
            isIfly2024Store = false;
        }

        if (!string.IsNullOrEmpty(iflyPath2024))
            AddLog("自动识别 MSFS 2024 (" + (isIfly2024Store ? "MS Store" : "Steam") + ") Community 路径 (ifly): " + iflyPath2024);
        else
            AddLog("自动识别 MSFS 2024 失败 (ifly)");

        if (!string.IsNullOrEmpty(iflyPath2020))
            AddLog("自动识别 MSFS 2020 (" + (isIfly2020Store ? "MS Store" : "Steam") + ") Community 路径 (ifly): " + iflyPath2020);
        else
            AddLog("自动识别 MSFS 2020 失败 (ifly)");

        // 根据 Tab 刷新 UI
        string path = TabIfly2020.IsChecked == true ? iflyPath2020 : iflyPath2024;
        IflyPath.Text = path;
        ScanIflyAircrafts(path);

        bool detected = !string.IsNullOrEmpty(iflyPath2020) || !string.IsNullOrEmpty(iflyPath2024);
        // Unlike the other pages, the toast title also changes when nothing is found.
        ShowToast(detected ? "自动识别完成" : "N/A", detected ? "已更新 iFly Community 路径" : "未检测到 MSFS Community 路径，请手动浏览", detected ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    private void IflyTab_Checked(object sender, RoutedEventArgs e)
    {
        if (IflyPath == null) return;
        // With neither tab checked this picks 2020, while auto-detect above picks 2024.
        string path = TabIfly2024.IsChecked == true ? iflyPath2024 : iflyPath2020;
        IflyPath.Text = path;
        ScanIflyAircrafts(path);
    }

    private void IflySelectAll_Checked(object sender, RoutedEventArgs e) => IflyAircraftListView?.SelectAll();
    private void IflySelectAll_Unchecked(object sender, RoutedEventArgs e) => IflyAircraftListView?.SelectedItems.Clear();

    private void IflyAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IflyAircraftListView == null || IflySelectAllCheck == null) return;
        int count = IflyAircraftListView.SelectedItems.Count;
        int total = IflyAircraftListView.Items.Count;

        if (count == 0) IflySelectAllCheck.IsChecked = false;
        else if (count == total) IflySelectAllCheck.IsChecked = true;
        else IflySelectAllCheck.IsChecked = null;

        // Install needs a selection and a revision; the button text below shows the selected
        // count, for example "更新选中的 2 个机模" when two are selected.
        if (IflyInstallButton != null) IflyInstallButton.IsEnabled = count > 0 && IflyRevCombo.SelectedItem != null;

        // 更新按钮文字
        if (IflyInstallButton != null)
            IflyInstallButton.Content = count > 0 ? $"更新选中的 {count} 个机模" : "安装 iFly 数据";
    }

    private void IflyRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same restore call as the other pages, with the "Ifly" key and IflyGrid.
        ShowRestorePage("Ifly", IflyGrid);
    }
}
