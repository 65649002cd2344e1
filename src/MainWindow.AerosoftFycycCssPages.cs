/*
 * Event handlers for several add-on pages. Each page keeps two folder paths, a 2020 slot and a
 * 2024 slot, and a pair of tab toggles chooses between them. Browse handlers store a picked folder
 * in the slot of the checked tab. Auto-detect handlers fill both slots from user option files, and
 * tab handlers show the selected slot's path. Each of these ends by rescanning that path with the
 * page's scan method. The aerosoftPath fields and isAerosoft flags are shared by the AerosoftTab
 * and AerosoftCrjTab handlers, so a path set on one page is also what the other page shows.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Microsoft.Win32;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        #region Aerosoft - Browse / AutoDetect / Tabs / Selection

        // ==================== Aerosoft ====================

        private async void AerosoftBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void and returns no task, so this catch is the only place a
            // failure from the picker or the rescan is seen. If the rescan throws, the new path
            // has already been stored and shown.
            try
            {
                var path = await PickFolderAsync();
                // An empty or null result, such as a cancelled picker, leaves both slots and the
                // text box unchanged.
                if (!string.IsNullOrEmpty(path))
                {
                    // Only an explicit true counts as the 2020 tab. A false or null IsChecked
                    // sends the folder to the 2024 slot.
                    var is2020 = TabAerosoft2020.IsChecked == true;
                    if (is2020) aerosoftPath2020 = path;
                    else aerosoftPath2024 = path;
                    AerosoftPath.Text = path;
                    AddLog($"手动选择 Aerosoft 路径: {path}");
                    // Rescanning here makes the list match the newly chosen folder without needing
                    // a tab switch.
                    RefreshAerosoftAllScans(path);
                }
            }
            catch (Exception ex)
            {
                AddLog($"Aerosoft 浏览异常: {ex.Message}");
            }
        }

        private void AerosoftAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // The Store option file for each slot is read first. The roaming Steam option file is
            // only consulted when the Store lookup yields nothing.
            var opt2020Store = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            var opt2020Steam = System.IO.Path.Combine(roamingData, @"Microsoft Flight Simulator\UserCfg.opt");
            // FindPathInOpts may return null; the ?? "" keeps the field an empty string rather
            // than null when nothing is found.
            aerosoftPath2020 = FindPathInOpts(new[] { opt2020Store }) ?? "";
            // The Store flag is true only when the Store file gave a path. Example: the Store file
            // yields nothing and the Steam file yields D:\Community, giving aerosoftPath2020 =
            // D:\Community and isAerosoft2020Store = false.
            isAerosoft2020Store = !string.IsNullOrEmpty(aerosoftPath2020);
            if (string.IsNullOrEmpty(aerosoftPath2020))
            {
                aerosoftPath2020 = FindPathInOpts(new[] { opt2020Steam }) ?? "";
                isAerosoft2020Store = false;
            }

            var opt2024Store = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            var opt2024Steam = System.IO.Path.Combine(roamingData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
            // This is the same two-step lookup for the 2024 slot. Both slots are overwritten on
            // every run, so a folder picked by hand earlier is replaced, and it becomes empty if
            // detection fails.
            aerosoftPath2024 = FindPathInOpts(new[] { opt2024Store }) ?? "";
            isAerosoft2024Store = !string.IsNullOrEmpty(aerosoftPath2024);
            if (string.IsNullOrEmpty(aerosoftPath2024))
            {
                aerosoftPath2024 = FindPathInOpts(new[] { opt2024Steam }) ?? "";
                isAerosoft2024Store = false;
            }

            if (!string.IsNullOrEmpty(aerosoftPath2024))
                AddLog($"自动识别 MSFS 2024 Community 路径: {aerosoftPath2024}");
            else
                AddLog("自动识别 MSFS 2024 失败");

            if (!string.IsNullOrEmpty(aerosoftPath2020))
                AddLog($"自动识别 MSFS 2020 Community 路径: {aerosoftPath2020}");
            else
                AddLog("自动识别 MSFS 2020 失败");

            // The displayed path follows the checked tab even when that slot came back empty. In
            // that case the box is cleared and the rescan receives an empty string.
            var active = TabAerosoft2020.IsChecked == true ? aerosoftPath2020 : aerosoftPath2024;
            AerosoftPath.Text = active;
            RefreshAerosoftAllScans(active);

            // Success is reported when either slot was found, so the toast can report success
            // while the active tab's slot is empty.
            bool found = !string.IsNullOrEmpty(aerosoftPath2020) || !string.IsNullOrEmpty(aerosoftPath2024);
            ShowToast(found ? "自动识别完成" : "N/A",
                found ? "已更新 Aerosoft Community 路径" : "未检测到 MSFS Community 路径，请手动浏览",
                found ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }

        private void AerosoftTab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can be raised while the page's controls are still being created. This guard
            // skips the update until the path box exists.
            if (AerosoftPath == null) return;
            // Here a toggle that is not explicitly checked selects the 2020 slot.
            var is2024 = TabAerosoft2024.IsChecked == true;
            var activePath = is2024 ? aerosoftPath2024 : aerosoftPath2020;
            AerosoftPath.Text = activePath;
            RefreshAerosoftAllScans(activePath);
        }

        private void AerosoftSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            // Selecting everything raises SelectionChanged, which then refreshes the box state and
            // the install button.
            AerosoftAircraftListView?.SelectAll();
        }

        private void AerosoftSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clearing raises SelectionChanged, which sets the box to false and resets the button
            // label.
            AerosoftAircraftListView?.SelectedItems.Clear();
        }

        private void AerosoftAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AerosoftAircraftListView == null || AerosoftSelectAllCheck == null) return;
            var selCount = AerosoftAircraftListView.SelectedItems.Count;
            var totalCount = AerosoftAircraftListView.Items.Count;
            // The count maps onto three states: none gives false, all gives true, and any other
            // count gives null (indeterminate). Example: 3 of 5 selected gives null. An empty list
            // takes the first branch, so it never shows as all selected. Setting true or false
            // raises Checked or Unchecked, whose SelectAll or Clear matches the current selection
            // and changes nothing. Null raises neither event.
            if (selCount == 0)
                AerosoftSelectAllCheck.IsChecked = false;
            else if (selCount == totalCount)
                AerosoftSelectAllCheck.IsChecked = true;
            else
                AerosoftSelectAllCheck.IsChecked = null;

            if (AerosoftInstallButton != null)
            {
                // Install needs both at least one selected item and a chosen revision in the
                // combo.
                AerosoftInstallButton.IsEnabled = selCount > 0 &&
                    AerosoftRevCombo.SelectedItem != null;
                // The label carries the count, e.g. 2 selected gives 更新选中的 2 个机模; with nothing
                // selected it falls back to the install wording.
                AerosoftInstallButton.Content = selCount > 0
                    ? $"更新选中的 {selCount} 个机模"
                    : "安装 Aerosoft 数据";
            }
        }

        #endregion

        #region Aerosoft CRJ - Browse / AutoDetect / Tabs / Selection / Controls

        private void AerosoftCrjTab_Checked(object sender, RoutedEventArgs e)
        {
            // This guard skips updates raised before the path box exists.
            if (AerosoftCrjPath == null) return;
            var is2024 = TabAerosoftCrj2024.IsChecked == true;
            // The same aerosoftPath fields are read here as on the other tab group, so a folder
            // picked on either page appears on both, and both pages rescan through
            // RefreshAerosoftAllScans.
            var activePath = is2024 ? aerosoftPath2024 : aerosoftPath2020;
            AerosoftCrjPath.Text = activePath;
            RefreshAerosoftAllScans(activePath);
        }

        private async void AerosoftCrjBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = await PickFolderAsync();
                if (!string.IsNullOrEmpty(path))
                {
                    // The shared slot is chosen by this page's own tab toggles. A false or null
                    // IsChecked writes to the 2024 slot.
                    var is2020 = TabAerosoftCrj2020.IsChecked == true;
                    if (is2020) aerosoftPath2020 = path;
                    else aerosoftPath2024 = path;
                    AerosoftCrjPath.Text = path;
                    AddLog($"手动选择 Aerosoft CRJ 路径: {path}");
                    RefreshAerosoftAllScans(path);
                }
            }
            catch (Exception ex)
            {
                // The catch logs picker or rescan failures, which an async void handler could not
                // otherwise report.
                AddLog($"Aerosoft CRJ 浏览异常: {ex.Message}");
            }
        }

        /// <summary>
        /// This repeats the detection in AerosoftAutoDetect_Click over the same shared fields and
        /// Store flags, so running either one resets both pages. This version writes no per-slot
        /// detection log lines.
        /// </summary>
        private void AerosoftCrjAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            var opt2020Store = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            var opt2020Steam = System.IO.Path.Combine(roamingData, @"Microsoft Flight Simulator\UserCfg.opt");
            aerosoftPath2020 = FindPathInOpts(new[] { opt2020Store }) ?? "";
            isAerosoft2020Store = !string.IsNullOrEmpty(aerosoftPath2020);
            if (string.IsNullOrEmpty(aerosoftPath2020))
            {
                aerosoftPath2020 = FindPathInOpts(new[] { opt2020Steam }) ?? "";
                isAerosoft2020Store = false;
            }

            var opt2024Store = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            var opt2024Steam = System.IO.Path.Combine(roamingData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
            aerosoftPath2024 = FindPathInOpts(new[] { opt2024Store }) ?? "";
            isAerosoft2024Store = !string.IsNullOrEmpty(aerosoftPath2024);
            if (string.IsNullOrEmpty(aerosoftPath2024))
            {
                aerosoftPath2024 = FindPathInOpts(new[] { opt2024Steam }) ?? "";
                isAerosoft2024Store = false;
            }
            // The shown path follows this page's tab and can be empty.
            var active = TabAerosoftCrj2020.IsChecked == true ? aerosoftPath2020 : aerosoftPath2024;
            AerosoftCrjPath.Text = active;
            RefreshAerosoftAllScans(active);

            // Success means either slot was found, not necessarily the active one.
            bool found = !string.IsNullOrEmpty(aerosoftPath2020) || !string.IsNullOrEmpty(aerosoftPath2024);
            ShowToast(found ? "自动识别完成" : "N/A",
                found ? "已更新 Aerosoft CRJ Community 路径" : "未检测到 MSFS Community 路径，请手动浏览",
                found ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }

        private void AerosoftCrjSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            AerosoftCrjAircraftListView?.SelectAll();
        }

        private void AerosoftCrjSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            AerosoftCrjAircraftListView?.SelectedItems.Clear();
        }

        private void AerosoftCrjAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This uses the same tri-state mapping as the other list: none gives false, all gives
            // true, and a partial selection gives null.
            if (AerosoftCrjAircraftListView == null || AerosoftCrjSelectAllCheck == null) return;
            var selCount = AerosoftCrjAircraftListView.SelectedItems.Count;
            var totalCount = AerosoftCrjAircraftListView.Items.Count;
            if (selCount == 0)
                AerosoftCrjSelectAllCheck.IsChecked = false;
            else if (selCount == totalCount)
                AerosoftCrjSelectAllCheck.IsChecked = true;
            else
                AerosoftCrjSelectAllCheck.IsChecked = null;

            if (AerosoftCrjInstallButton != null)
            {
                // The button needs a selection and a chosen revision.
                AerosoftCrjInstallButton.IsEnabled = selCount > 0 &&
                    AerosoftCrjRevCombo.SelectedItem != null;
                AerosoftCrjInstallButton.Content = selCount > 0
                    ? $"更新选中的 {selCount} 个机模"
                    : "安装 Aerosoft CRJ 数据";
            }
        }

        private void AerosoftCrjPause_Click(object sender, RoutedEventArgs e)
        {
            // A null event means no download has created it, so the click does nothing.
            if (_aerosoftCrjPauseEvent == null) return;
            // A set event stands for running. Reset clears it so anything waiting on it blocks,
            // and Set releases those waiters. The button caption flips to name the next action.
            if (_aerosoftCrjPauseEvent.IsSet)
            {
                _aerosoftCrjPauseEvent.Reset();
                AerosoftCrjPauseBtn.Content = "恢复";
                AddLog("[暂停] Aerosoft CRJ 下载已暂停");
            }
            else
            {
                _aerosoftCrjPauseEvent.Set();
                AerosoftCrjPauseBtn.Content = "暂停";
                AddLog("[恢复] Aerosoft CRJ 下载已恢复");
            }
        }

        private void AerosoftCrjCancel_Click(object sender, RoutedEventArgs e)
        {
            // A null source means there is no download to cancel.
            if (_aerosoftCrjCts == null) return;
            // Cancel only signals the token; the work stops when the download code next observes
            // it, hence the in-progress log wording. Both buttons are disabled so neither can be
            // pressed again during that wind-down.
            _aerosoftCrjCts.Cancel();
            AerosoftCrjCancelBtn.IsEnabled = false;
            AerosoftCrjPauseBtn.IsEnabled = false;
            AddLog("[取消] Aerosoft CRJ 下载取消中...");
        }

        #endregion

        #region FYCYC - Browse / AutoDetect / Tabs / Selection / Restore

        // ==================== FYCYC ====================

        private async void FYCYCBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty or null result leaves the stored paths untouched.
                var path = await PickFolderAsync();
                if (!string.IsNullOrEmpty(path))
                {
                    // A false or null toggle sends the folder to the 2024 slot.
                    var is2020 = TabFycyc2020.IsChecked == true;
                    if (is2020) fycycPath2020 = path;
                    else fycycPath2024 = path;
                    FYCYCPath.Text = path;
                    AddLog($"手动选择 FYCYC 路径: {path}");
                    // This page rescans with ScanFycycAircrafts rather than the shared refresh
                    // used by the other group.
                    ScanFycycAircrafts(path);
                }
            }
            catch (Exception ex)
            {
                AddLog($"FYCYC 浏览异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Detection follows the same Store-first, Steam-fallback order as the other pages but
        /// writes into the fycyc fields. Its log lines also name the source that supplied each
        /// path.
        /// </summary>
        private void FycycAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            var opt2020Store = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            var opt2020Steam = System.IO.Path.Combine(roamingData, @"Microsoft Flight Simulator\UserCfg.opt");
            fycycPath2020 = FindPathInOpts(new[] { opt2020Store }) ?? "";
            // The flag records whether the Store file supplied the path; it is false after a Steam
            // fallback or a failed lookup.
            isFycyc2020Store = !string.IsNullOrEmpty(fycycPath2020);
            if (string.IsNullOrEmpty(fycycPath2020))
            {
                fycycPath2020 = FindPathInOpts(new[] { opt2020Steam }) ?? "";
                isFycyc2020Store = false;
            }

            var opt2024Store = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            var opt2024Steam = System.IO.Path.Combine(roamingData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
            fycycPath2024 = FindPathInOpts(new[] { opt2024Store }) ?? "";
            isFycyc2024Store = !string.IsNullOrEmpty(fycycPath2024);
            if (string.IsNullOrEmpty(fycycPath2024))
            {
                fycycPath2024 = FindPathInOpts(new[] { opt2024Steam }) ?? "";
                isFycyc2024Store = false;
            }

            // The source label comes from the Store flag, so a found path with a false flag is
            // reported as Steam.
            if (!string.IsNullOrEmpty(fycycPath2024))
                AddLog($"自动识别 MSFS 2024 ({(isFycyc2024Store ? "MS Store" : "Steam")}) Community 路径: {fycycPath2024}");
            else
                AddLog("自动识别 MSFS 2024 失败");

            if (!string.IsNullOrEmpty(fycycPath2020))
                AddLog($"自动识别 MSFS 2020 ({(isFycyc2020Store ? "MS Store" : "Steam")}) Community 路径: {fycycPath2020}");
            else
                AddLog("自动识别 MSFS 2020 失败");

            // An empty active slot clears the box and passes an empty string to the scan.
            var active = TabFycyc2020.IsChecked == true ? fycycPath2020 : fycycPath2024;
            FYCYCPath.Text = active;
            ScanFycycAircrafts(active);

            // Success means either slot was found.
            bool found = !string.IsNullOrEmpty(fycycPath2020) || !string.IsNullOrEmpty(fycycPath2024);
            ShowToast(found ? "自动识别完成" : "N/A",
                found ? "已更新 FYCYC Community 路径" : "未检测到 MSFS Community 路径，请手动浏览",
                found ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }

        private void FycycTab_Checked(object sender, RoutedEventArgs e)
        {
            // This guard skips updates raised before the path box exists.
            if (FYCYCPath == null) return;
            var is2024 = TabFycyc2024.IsChecked == true;
            var activePath = is2024 ? fycycPath2024 : fycycPath2020;
            FYCYCPath.Text = activePath;
            ScanFycycAircrafts(activePath);
        }

        private void FycycSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            FYCYCAircraftListView?.SelectAll();
        }

        private void FycycSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            FYCYCAircraftListView?.SelectedItems.Clear();
        }

        private void FYCYCAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same tri-state mapping: none gives false, all gives true, and a partial selection
            // gives null.
            if (FYCYCAircraftListView == null || FYCYCSelectAllCheck == null) return;
            var selCount = FYCYCAircraftListView.SelectedItems.Count;
            var totalCount = FYCYCAircraftListView.Items.Count;
            if (selCount == 0)
                FYCYCSelectAllCheck.IsChecked = false;
            else if (selCount == totalCount)
                FYCYCSelectAllCheck.IsChecked = true;
            else
                FYCYCSelectAllCheck.IsChecked = null;

            if (FYCYCInstallButton != null)
            {
                // The button needs a selection and a chosen revision.
                FYCYCInstallButton.IsEnabled = selCount > 0 &&
                    FYCYCRevCombo.SelectedItem != null;
                FYCYCInstallButton.Content = selCount > 0
                    ? $"更新选中的 {selCount} 个机模"
                    : "安装 FYCYC 数据";
            }
        }

        private void FycycRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Restore opens a page keyed by "Fycyc" over this page's grid.
            ShowRestorePage("Fycyc", FYCYCGrid);
        }

        #endregion

        #region CSS - Browse / AutoDetect / Tabs / Restore

        // ==================== CSS ====================

        private async void CSSBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = await PickFolderAsync();
                // A cancelled picker leaves both slots and the box unchanged.
                if (!string.IsNullOrEmpty(path))
                {
                    // A false or null toggle writes into the 2024 slot.
                    var is2020 = TabCss2020.IsChecked == true;
                    if (is2020) cssPath2020 = path;
                    else cssPath2024 = path;
                    CSSPath.Text = path;
                    AddLog($"手动选择 CSS 路径: {path}");
                    // This page scans install status instead of an aircraft list.
                    ScanCssInstallStatus(path);
                }
            }
            catch (Exception ex)
            {
                AddLog($"CSS 浏览异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Detection follows the same Store-first, Steam-fallback order as the other pages. The log
        /// lines carry a css marker so they can be told apart from the other pages' detection
        /// output.
        /// </summary>
        private void CssAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roamingData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var opt2020Store = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            var opt2020Steam = System.IO.Path.Combine(roamingData, @"Microsoft Flight Simulator\UserCfg.opt");
            cssPath2020 = FindPathInOpts(new[] { opt2020Store }) ?? "";
            isCss2020Store = !string.IsNullOrEmpty(cssPath2020);
            if (string.IsNullOrEmpty(cssPath2020))
            {
                cssPath2020 = FindPathInOpts(new[] { opt2020Steam }) ?? "";
                isCss2020Store = false;
            }
            var opt2024Store = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            var opt2024Steam = System.IO.Path.Combine(roamingData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
            cssPath2024 = FindPathInOpts(new[] { opt2024Store }) ?? "";
            isCss2024Store = !string.IsNullOrEmpty(cssPath2024);
            if (string.IsNullOrEmpty(cssPath2024))
            {
                cssPath2024 = FindPathInOpts(new[] { opt2024Steam }) ?? "";
                isCss2024Store = false;
            }
            if (!string.IsNullOrEmpty(cssPath2024))
                AddLog($"自动识别 MSFS 2024 ({(isCss2024Store ? "MS Store" : "Steam")}) Community 路径 (css): {cssPath2024}");
            else
                AddLog("自动识别 MSFS 2024 失败 (css)");
            if (!string.IsNullOrEmpty(cssPath2020))
                AddLog($"自动识别 MSFS 2020 ({(isCss2020Store ? "MS Store" : "Steam")}) Community 路径 (css): {cssPath2020}");
            else
                AddLog("自动识别 MSFS 2020 失败 (css)");
            // The tab is chosen before the active path is read, so whichever tab it checks decides
            // which slot is shown and scanned.
            SelectCssActiveTab();
            var active = TabCss2020.IsChecked == true ? cssPath2020 : cssPath2024;
            CSSPath.Text = active;
            ScanCssInstallStatus(active);

            // Success means either slot was found.
            bool found = !string.IsNullOrEmpty(cssPath2020) || !string.IsNullOrEmpty(cssPath2024);
            ShowToast(found ? "自动识别完成" : "N/A",
                found ? "已更新 CSS Community 路径" : "未检测到 MSFS Community 路径，请手动浏览",
                found ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }

        private void CssTab_Checked(object sender, RoutedEventArgs e)
        {
            // This guard skips updates raised before the path box exists.
            if (CSSPath == null) return;
            var is2024 = TabCss2024.IsChecked == true;
            // A toggle that is not explicitly checked selects the 2020 slot.
            var activePath = is2024 ? cssPath2024 : cssPath2020;
            CSSPath.Text = activePath;
            ScanCssInstallStatus(activePath);
        }

        /// <summary>
        /// Picks a tab from the detected paths. When only one slot has a path, that tab is checked.
        /// When both do, the slot whose folder contains a css-core directory wins. If both or
        /// neither contain it, or neither slot has a path, the current tab stays. Example: 2020 =
        /// C:\A without css-core and 2024 = D:\B with it gives the 2024 tab.
        /// </summary>
        private void SelectCssActiveTab()
        {
            // This guard returns while the tab toggles do not exist yet.
            if (TabCss2020 == null || TabCss2024 == null) return;
            // The css-core checks run before the path-only rules, even when one of those rules
            // returns first.
            var has2020 = !string.IsNullOrEmpty(cssPath2020) && Directory.Exists(System.IO.Path.Combine(cssPath2020, "css-core"));
            var has2024 = !string.IsNullOrEmpty(cssPath2024) && Directory.Exists(System.IO.Path.Combine(cssPath2024, "css-core"));
            if (string.IsNullOrEmpty(cssPath2020) && !string.IsNullOrEmpty(cssPath2024)) { TabCss2024.IsChecked = true; return; }
            if (!string.IsNullOrEmpty(cssPath2020) && string.IsNullOrEmpty(cssPath2024)) { TabCss2020.IsChecked = true; return; }
            if (!has2020 && has2024) { TabCss2024.IsChecked = true; return; }
            if (has2020 && !has2024) { TabCss2020.IsChecked = true; return; }
        }

        private void CssRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Restore opens a page keyed by "CSS" over this page's grid.
            ShowRestorePage("CSS", CSSGrid);
        }

        #endregion

        #region IFLY - Browse

        // ==================== IFLY ====================

        private async void IflyBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty result from the picker leaves the paths unchanged.
                var path = await PickFolderAsync();
                if (!string.IsNullOrEmpty(path))
                {
                    // A false or null toggle writes into the 2024 slot.
                    var is2020 = TabIfly2020.IsChecked == true;
                    if (is2020) iflyPath2020 = path;
                    else iflyPath2024 = path;
                    IflyPath.Text = path;
                    AddLog($"手动选择 iFly 路径: {path}");
                    // Rescanning here updates the aircraft list for the chosen folder.
                    ScanIflyAircrafts(path);
                }
            }
            catch (Exception ex)
            {
                AddLog($"iFly 浏览异常: {ex.Message}");
            }
        }

        #endregion

        #region TFDI - Browse

        // ==================== TFDI ====================

        private async void TfdiBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty result from the picker leaves the paths unchanged.
                var path = await PickFolderAsync();
                if (!string.IsNullOrEmpty(path))
                {
                    // A false or null toggle writes into the 2024 slot.
                    var is2020 = TabTfdi2020.IsChecked == true;
                    if (is2020) tfdiPath2020 = path;
                    else tfdiPath2024 = path;
                    TfdiPath.Text = path;
                    AddLog($"手动选择 TFDi 路径: {path}");
                    // Rescanning here updates the aircraft list for the chosen folder.
                    ScanTfdiAircrafts(path);
                }
            }
            catch (Exception ex)
            {
                // Picker or scan failures are only logged, since an async void handler has no
                // caller to return them to.
                AddLog($"TFDi 浏览异常: {ex.Message}");
            }
        }

        #endregion
    }
}
