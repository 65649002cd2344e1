/*
 * Switches the window between its content panels when a navigation entry or a shortcut button is
 * used, and runs the panel that finds a Community folder and scans it for aircraft.
 * NavView_ItemInvoked checks the Web and Chart entries against isConfigLoaded, the disable flags
 * and isWebLoggedIn, then collapses every panel and shows the one matching the item's Tag. The
 * NavDataSelect handlers skip that reset and swap NavDataGrid for one target panel directly. The
 * Ini handlers share iniPath2020, iniPath2024 and the two store flags: auto-detection fills them,
 * and the tab handler reads the one matching the checked tab before calling ScanIniAircrafts.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {

        /// <summary>
        /// Routes on the invoked container's Tag as a string. A null Tag gives a null key, which
        /// passes every check, collapses all panels and matches no case, so the content area is
        /// left blank.
        /// </summary>
        private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {
            var item = args.InvokedItemContainer.Tag?.ToString();

            // Web and Chart are checked in order: config not yet loaded, then each entry's own
            // disable flag. A rejection shows a toast, moves the selection to the first menu item
            // and returns before any panel is collapsed, so the panel already on screen stays
            // visible.
            if (item == "Web" || item == "Chart")
            {
                if (!isConfigLoaded)
                {
                    ShowToast("请稍候", "正在同步服务器状态，请稍后再试", InfoBarSeverity.Informational);
                    NavView.SelectedItem = NavView.MenuItems[0];
                    return;
                }
                if (item == "Web" && isEmapDisabled)
                {
                    ShowToast("eMAP 暂不可用", emapDisableMsg, InfoBarSeverity.Warning);
                    NavView.SelectedItem = NavView.MenuItems[0];
                    return;
                }
                if (item == "Chart" && isChartDisabled)
                {
                    ShowToast("航图暂不可用", chartDisableMsg, InfoBarSeverity.Warning);
                    NavView.SelectedItem = NavView.MenuItems[0];
                    return;
                }
            }

            // Any destination other than the four web-backed panels starts
            // ReduceWebViewMemoryAsync without awaiting it, so the switch below goes ahead at
            // once.
            if (item != "Web" && item != "Chart" && item != "Metar" && item != "SimBrief")
            {
                _ = ReduceWebViewMemoryAsync();
            }
            // Every panel is collapsed first so that at most one is visible after the switch. A
            // panel added to the window must also be collapsed here, or it stays visible alongside
            // the next one. The null checks skip panels that are not yet created.
            if (HomeGrid != null) HomeGrid.Visibility = Visibility.Collapsed;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (FenixGrid != null) FenixGrid.Visibility = Visibility.Collapsed;
            if (FenixV3Grid != null) FenixV3Grid.Visibility = Visibility.Collapsed;
            if (PMDGGrid != null) PMDGGrid.Visibility = Visibility.Collapsed;
            if (IniGrid != null) IniGrid.Visibility = Visibility.Collapsed;
            if (AerosoftGrid != null) AerosoftGrid.Visibility = Visibility.Collapsed;
            if (AerosoftSelectGrid != null) AerosoftSelectGrid.Visibility = Visibility.Collapsed;
            if (AerosoftCrjGrid != null) AerosoftCrjGrid.Visibility = Visibility.Collapsed;
            if (FYCYCGrid != null) FYCYCGrid.Visibility = Visibility.Collapsed;
            if (CSSGrid != null) CSSGrid.Visibility = Visibility.Collapsed;
            if (IflyGrid != null) IflyGrid.Visibility = Visibility.Collapsed;
            if (TfdiGrid != null) TfdiGrid.Visibility = Visibility.Collapsed;
            if (FslGrid != null) FslGrid.Visibility = Visibility.Collapsed;
            if (FssGrid != null) FssGrid.Visibility = Visibility.Collapsed;
            if (BlueBirdGrid != null) BlueBirdGrid.Visibility = Visibility.Collapsed;
            if (LogGrid != null) LogGrid.Visibility = Visibility.Collapsed;
            if (SettingsGrid != null) SettingsGrid.Visibility = Visibility.Collapsed;
            if (AboutGrid != null) AboutGrid.Visibility = Visibility.Collapsed; 
            if (WebGrid != null) WebGrid.Visibility = Visibility.Collapsed;
            if (ChartGrid != null) ChartGrid.Visibility = Visibility.Collapsed;
            if (MetarGrid != null) MetarGrid.Visibility = Visibility.Collapsed;
            if (SimBriefGrid != null) SimBriefGrid.Visibility = Visibility.Collapsed;
            if (NativeLoginGrid != null) NativeLoginGrid.Visibility = Visibility.Collapsed;
            if (RestoreGrid != null) RestoreGrid.Visibility = Visibility.Collapsed;
            if (BackupManageGrid != null) BackupManageGrid.Visibility = Visibility.Collapsed;
            if (UserCenterGrid != null) UserCenterGrid.Visibility = Visibility.Collapsed;

            // Login is checked after the reset, so a Web or Chart request without login shows
            // NativeLoginGrid and never reaches LoadWebPageIfNeeded. SimBrief and Metar are not
            // checked here.
            if (item == "Web" || item == "Chart")
            {
                if (!isWebLoggedIn)
                {
                    if (NativeLoginGrid != null) NativeLoginGrid.Visibility = Visibility.Visible;
                    return;
                }
            }

            // Web-backed cases make their grid visible and then call LoadWebPageIfNeeded with the
            // same key. Aerosoft opens the picker AerosoftSelectGrid, not AerosoftGrid.
            // BackupManage calls RefreshBackupManage on every visit.
            switch (item)
            {
                case "Home":
                    if (HomeGrid != null) HomeGrid.Visibility = Visibility.Visible;
                    break;
                case "Web":
                    if (WebGrid != null) WebGrid.Visibility = Visibility.Visible;
                    LoadWebPageIfNeeded("Web");
                    break;
                case "Chart":
                    if (ChartGrid != null) ChartGrid.Visibility = Visibility.Visible;
                    LoadWebPageIfNeeded("Chart");
                    break;
                case "SimBrief":
                    if (SimBriefGrid != null) SimBriefGrid.Visibility = Visibility.Visible;
                    LoadWebPageIfNeeded("SimBrief");
                    break;
                case "Metar": 
                    if (MetarGrid != null) MetarGrid.Visibility = Visibility.Visible;
                    LoadWebPageIfNeeded("Metar");
                    break;
                case "NavData": 
                    if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Visible;
                    break;
                case "Fenix": 
                    if (FenixGrid != null) FenixGrid.Visibility = Visibility.Visible;
                    break;
                case "FenixV3": 
                    if (FenixV3Grid != null) FenixV3Grid.Visibility = Visibility.Visible;
                    break;
                case "PMDG": 
                    if (PMDGGrid != null) PMDGGrid.Visibility = Visibility.Visible;
                    break;
                case "Ini":
                    if (IniGrid != null) IniGrid.Visibility = Visibility.Visible;
                    break;
                case "Aerosoft":
                    if (AerosoftSelectGrid != null) AerosoftSelectGrid.Visibility = Visibility.Visible;
                    break;
                case "FYCYC":
                    if (FYCYCGrid != null) FYCYCGrid.Visibility = Visibility.Visible;
                    break;
                case "CSS":
                    if (CSSGrid != null) CSSGrid.Visibility = Visibility.Visible;
                    break;
                case "Ifly":
                    if (IflyGrid != null) IflyGrid.Visibility = Visibility.Visible;
                    break;
                case "TFDi":
                    if (TfdiGrid != null) TfdiGrid.Visibility = Visibility.Visible; 
                    break;
                case "FSL":
                    if (FslGrid != null) FslGrid.Visibility = Visibility.Visible; 
                    break;
                case "FSS":
                    if (FssGrid != null) FssGrid.Visibility = Visibility.Visible; 
                    break;
                case "BlueBird":
                    if (BlueBirdGrid != null) BlueBirdGrid.Visibility = Visibility.Visible;
                    break;
                case "BackupManage":
                    if (BackupManageGrid != null) BackupManageGrid.Visibility = Visibility.Visible;
                    RefreshBackupManage();
                    break;
                case "Logs":
                    if (LogGrid != null) LogGrid.Visibility = Visibility.Visible;
                    break;
                case "Settings":
                    if (SettingsGrid != null) SettingsGrid.Visibility = Visibility.Visible;
                    break;
                case "UserCenter":
                    if (UserCenterGrid != null) UserCenterGrid.Visibility = Visibility.Visible;
                    break;
                case "About":
                    if (AboutGrid != null) AboutGrid.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Shortcut from NavDataGrid that sets the menu highlight and swaps panels by hand. Setting
        /// SelectedItem in code does not raise ItemInvoked, so the reset, the checks and the memory
        /// trim are skipped. Hiding only NavDataGrid is enough because that is the panel being
        /// left. The handlers below follow the same pattern.
        /// </summary>
        private void NavDataSelectFenix_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavFenixItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (FenixGrid != null) FenixGrid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectFenixV3_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavFenixV3Item;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (FenixV3Grid != null) FenixV3Grid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectPMDG_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavPMDGItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (PMDGGrid != null) PMDGGrid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectIni_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavIniItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (IniGrid != null) IniGrid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectBlueBird_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavBlueBirdItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (BlueBirdGrid != null) BlueBirdGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Goes to the picker rather than to AerosoftGrid, the same as the Aerosoft menu entry.
        /// </summary>
        private void NavDataSelectAerosoft_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavAerosoftItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (AerosoftSelectGrid != null) AerosoftSelectGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the picker and shows AerosoftGrid. The menu selection stays on the Aerosoft item,
        /// so both sub-panels share one menu entry.
        /// </summary>
        private void AerosoftSelectA346_Click(object sender, RoutedEventArgs e)
        {
            if (AerosoftSelectGrid != null) AerosoftSelectGrid.Visibility = Visibility.Collapsed;
            if (AerosoftGrid != null)
            {
                AerosoftGrid.Visibility = Visibility.Visible;
            }
        }

        private void AerosoftSelectCrj_Click(object sender, RoutedEventArgs e)
        {
            if (AerosoftSelectGrid != null) AerosoftSelectGrid.Visibility = Visibility.Collapsed;
            if (AerosoftCrjGrid != null) AerosoftCrjGrid.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Collapses both sub-panels, since either may be the one showing, and brings back the
        /// picker.
        /// </summary>
        private void BackToAerosoftSelect_Click(object sender, RoutedEventArgs e)
        {
            if (AerosoftGrid != null) AerosoftGrid.Visibility = Visibility.Collapsed;
            if (AerosoftCrjGrid != null) AerosoftCrjGrid.Visibility = Visibility.Collapsed;
            if (AerosoftSelectGrid != null) AerosoftSelectGrid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectFYCYC_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavFYCYCItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (FYCYCGrid != null) FYCYCGrid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectCSS_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavCSSItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (CSSGrid != null) CSSGrid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectIfly_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavIflyItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (IflyGrid != null) IflyGrid.Visibility = Visibility.Visible;
        }
        
        private void NavDataSelectTfdi_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavTfdiItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (TfdiGrid != null) TfdiGrid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectFsl_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavFslItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (FslGrid != null) FslGrid.Visibility = Visibility.Visible;
        }

        private void NavDataSelectFss_Click(object sender, RoutedEventArgs e)
        {
            NavView.SelectedItem = NavFssItem;
            if (NavDataGrid != null) NavDataGrid.Visibility = Visibility.Collapsed;
            if (FssGrid != null) FssGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The try/catch keeps exceptions from the picker or the scan inside this async void
        /// handler and logs their message instead. A null or empty result leaves the current path
        /// and list as they are. A browsed path goes only into IniCurrentPath, not into iniPath2020
        /// or iniPath2024, so switching tabs later replaces it with the detected path.
        /// </summary>
        private async void IniBrowse_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string pickedPath = await PickFolderAsync();
                if (!string.IsNullOrEmpty(pickedPath))
                {
                    IniCurrentPath.Text = pickedPath;
                    ScanIniAircrafts(pickedPath);
                    AddLog($"手动选择 iniBuilds 路径: {pickedPath}");
                }
            }
            catch (Exception ex)
            {
                AddLog($"iniBuilds 浏览异常: {ex.Message}");
            }
        }

        /// <summary>
        /// For each edition, builds two candidate UserCfg.opt paths, one under LocalApplicationData
        /// and one under ApplicationData. Each is passed to FindPathInOpts on its own, and a null
        /// result becomes an empty string.
        /// </summary>
        private void IniAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);  // MS Store 路径
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);      // Steam 路径

            // 自动检测 2020 UserCfg.opt
            string iniOpt2020Store = System.IO.Path.Combine(local, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            string iniOpt2020Steam = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
            // The store flag is true only when the LocalApplicationData candidate produced a path.
            // Example: that file yields nothing but the ApplicationData file yields a path, so
            // iniPath2020 holds the second path and isIni2020Store ends false. If neither yields a
            // path, both end empty and false.
            iniPath2020 = FindPathInOpts(new[] { iniOpt2020Store }) ?? "";
            isIni2020Store = !string.IsNullOrEmpty(iniPath2020);
            if (string.IsNullOrEmpty(iniPath2020))
            {
                iniPath2020 = FindPathInOpts(new[] { iniOpt2020Steam }) ?? "";
                isIni2020Store = false;
            }

            // 自动检测 2024 UserCfg.opt
            string iniOpt2024Store = System.IO.Path.Combine(local, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            string iniOpt2024Steam = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
            // Same two-step probe for 2024, writing iniPath2024 and isIni2024Store.
            iniPath2024 = FindPathInOpts(new[] { iniOpt2024Store }) ?? "";
            isIni2024Store = !string.IsNullOrEmpty(iniPath2024);
            if (string.IsNullOrEmpty(iniPath2024))
            {
                iniPath2024 = FindPathInOpts(new[] { iniOpt2024Steam }) ?? "";
                isIni2024Store = false;
            }

            // Results are logged separately, 2024 first. The store flag picks the label in each
            // log line.
            if (!string.IsNullOrEmpty(iniPath2024))
            {
                string type2024 = isIni2024Store ? "MS Store" : "Steam";
                AddLog($"自动识别 MSFS 2024 ({type2024}) Community 路径: {iniPath2024}");
            }
            else
            {
                AddLog("自动识别 MSFS 2024 失败");
            }

            if (!string.IsNullOrEmpty(iniPath2020))
            {
                string type2020 = isIni2020Store ? "MS Store" : "Steam";
                AddLog($"自动识别 MSFS 2020 ({type2020}) Community 路径: {iniPath2020}");
            }
            else
            {
                AddLog("自动识别 MSFS 2020 失败");
            }

            // The shown path follows TabIni2020. If that tab is not checked, the 2024 path is
            // used, including when neither tab is checked. ScanIniAircrafts is called even when
            // the chosen path is empty.
            string path = TabIni2020.IsChecked == true ? iniPath2020 : iniPath2024;
            IniCurrentPath.Text = path;
            ScanIniAircrafts(path);

            // The toast reports success when either edition was found, even if the path for the
            // shown tab is empty.
            bool found = !string.IsNullOrEmpty(iniPath2020) || !string.IsNullOrEmpty(iniPath2024);
            ShowToast(
                found ? "自动识别完成" : "N/A",
                found ? "已更新 iniBuilds Community 路径" : "未检测到 MSFS Community 路径，请手动浏览",
                found ? InfoBarSeverity.Success : InfoBarSeverity.Warning
            );
        }

        /// <summary>
        /// Returns early while IniCurrentPath is not yet created. Otherwise it re-reads the stored
        /// path for the checked tab and rescans, replacing any browsed path. This handler tests
        /// TabIni2024, so with neither tab checked it picks 2020, while auto-detect picks 2024.
        /// </summary>
        private void IniTab_Checked(object sender, RoutedEventArgs e)
        {
            if (IniCurrentPath == null) return;
            string path = TabIni2024.IsChecked == true ? iniPath2024 : iniPath2020;
            IniCurrentPath.Text = path;
            ScanIniAircrafts(path);
        }

        /// <summary>
        /// Selecting everything raises SelectionChanged, which then sets the box to true. That
        /// raises Checked again, and SelectAll runs a second time with nothing left to change.
        /// </summary>
        private void IniSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            IniAircraftListView?.SelectAll();
        }

        /// <summary>
        /// Clearing raises SelectionChanged, which sets the box to false. The repeated Unchecked
        /// then clears an already empty selection.
        /// </summary>
        private void IniSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            IniAircraftListView?.SelectedItems.Clear();
        }

        /// <summary>
        /// Keeps the tri-state select-all box and the install button in step with the list. A
        /// partial selection sets IsChecked to null, which counts as neither Checked nor Unchecked,
        /// so it does not wipe or fill the selection.
        /// </summary>
        private void IniAircraftListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IniAircraftListView == null || IniSelectAllCheck == null) return;
            int selectedCount = IniAircraftListView.SelectedItems.Count;
            int totalCount = IniAircraftListView.Items.Count;

            // Example with five items: 0 selected gives false, 3 gives null, 5 gives true. An
            // empty list hits the first branch and gives false.
            if (selectedCount == 0)
                IniSelectAllCheck.IsChecked = false;
            else if (selectedCount == totalCount)
                IniSelectAllCheck.IsChecked = true;
            else
                IniSelectAllCheck.IsChecked = null;

            // Install needs at least one selected aircraft and a chosen item in IniRevCombo.
            // IniRevCombo is read without a null check.
            if (IniInstallButton != null)
                IniInstallButton.IsEnabled = selectedCount > 0 && IniRevCombo.SelectedItem != null;

            // The label shows the count, for example three selected aircraft put 3 into the update
            // text. With nothing selected it goes back to the plain install text.
            if (IniInstallButton != null)
                IniInstallButton.Content = selectedCount > 0
                    ? $"更新选中的 {selectedCount} 个机模"
                    : "安装 iniBuilds 数据";
        }

        /// <summary>
        /// Hands the restore flow to ShowRestorePage with the key "Ini" and IniGrid as the panel.
        /// </summary>
        private void IniRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            ShowRestorePage("Ini", IniGrid);
        }
    }
}
