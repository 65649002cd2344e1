/*
 * Handles the main window's settings, logging and backup-browsing features. Change events from the
 * settings controls all go to SaveAllSettings, which writes control state to one registry key
 * under the current user and then calls SavePathSettings to write the path fields to the same key.
 * AddLog shows each message in the on-screen log and also appends it to update.log. Backups are
 * zip files under WritableDir/backup/<type in lower case>. ShowRestorePage lists them and records
 * currentRestoreType and previousGrid, which the delete and clear handlers reuse to rebuild the
 * list, and the backup-management view sums each type's folder and links into ShowRestorePage.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Net;
using System.Net.Security;
using Microsoft.UI;
using Windows.Graphics;
using Windows.Foundation;
using Microsoft.Web.WebView2.Core;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        #region 代理设置 UI 事件

        /// <summary>点击"测试代理"按钮 — 发起真实 HTTP 请求验证连通性</summary>
        private async void TestProxy_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes an empty string, so an empty box selects the no-proxy branch
            // below rather than throwing.
            string proxyAddress = ProxyTextBox.Text?.Trim() ?? "";

            // 显示测试中的 UI 状态
            ProxyTestResultPanel.Visibility = Visibility.Visible;
            ProxyTestRing.IsActive = true;
            ProxyTestRing.Visibility = Visibility.Visible;
            ProxyTestResultText.Text = "正在测试代理连通性...";
            ProxyTestResultText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray);
            // The button stays disabled until the finally block, so a second test cannot start
            // while one is still running.
            TestProxyBtn.IsEnabled = false;

            try
            {
                // 确定测试目标
                string testUrl = "https://www.google.com";
                var handler = new HttpClientHandler();

                // 配置代理
                if (!string.IsNullOrWhiteSpace(proxyAddress))
                {
                    // The WebProxy constructor throws when the text is not a valid URI. That case
                    // is handled here so a typo shows a format hint instead of the generic
                    // connection-failure message.
                    try
                    {
                        handler.Proxy = new System.Net.WebProxy(proxyAddress);
                        handler.UseProxy = true;
                    }
                    catch
                    {
                        ProxyTestRing.IsActive = false;
                        ProxyTestRing.Visibility = Visibility.Collapsed;
                        ProxyTestResultText.Text = "代理地址格式不正确，请检查填写是否有误（例：http://127.0.0.1:7890）";
                        ProxyTestResultText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed);
                        TestProxyBtn.IsEnabled = true;
                        // This return is inside the outer try, so the finally block still runs and
                        // repeats the same spinner and button reset.
                        return;
                    }
                }
                else
                {
                    // 留空时使用数据服务器自身做连通性检测（可验证是否能正常连上目标服务器）
                    handler.UseProxy = false;
                    // With no proxy, the request goes directly to the data server. A success then
                    // shows that this machine can reach the server, not that any proxy works.
                    testUrl = "https://www.navdata-server.example";
                }

                // 发起真实请求
                using var testClient = new HttpClient(handler);
                // When this timeout expires, HttpClient raises TaskCanceledException, which is
                // caught below as the 10-second timeout message.
                testClient.Timeout = TimeSpan.FromSeconds(10);

                // GetAsync, with its default completion option, reads the whole response body
                // before returning, so the elapsed time includes the download as well as the round
                // trip.
                var sw = Stopwatch.StartNew();
                var response = await testClient.GetAsync(testUrl);
                sw.Stop();

                // Any status below 500 counts as reachable, because a 4xx response still proves
                // the request got through. For example, 404 is shown in green, while 502 goes to
                // the orange branch.
                if (response.IsSuccessStatusCode || (int)response.StatusCode < 500)
                {
                    // The label names the server when the box was empty and the proxy otherwise,
                    // matching the target chosen above.
                    string proxyLabel = string.IsNullOrWhiteSpace(proxyAddress) ? "服务器" : "代理";
                    ProxyTestResultText.Text = $"{proxyLabel}连通正常，响应时间 {sw.ElapsedMilliseconds} ms";
                    ProxyTestResultText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.SeaGreen);
                }
                else
                {
                    ProxyTestResultText.Text = $"代理服务器返回异常状态码: {(int)response.StatusCode}";
                    ProxyTestResultText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Orange);
                }
            }
            catch (TaskCanceledException)
            {
                ProxyTestResultText.Text = "测试超时（10秒）";
                ProxyTestResultText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed);
            }
            catch (Exception ex)
            {
                // Network errors usually arrive as an HttpRequestException that wraps the
                // underlying socket or TLS error, so the inner message is preferred because it is
                // more specific.
                string detail = ex.InnerException?.Message ?? ex.Message;
                ProxyTestResultText.Text = "连接失败: " + detail;
                ProxyTestResultText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed);
            }
            finally
            {
                // This runs on every path, including the early return and both catches, so the
                // spinner is always hidden and the button is always re-enabled.
                ProxyTestRing.IsActive = false;
                ProxyTestRing.Visibility = Visibility.Collapsed;
                TestProxyBtn.IsEnabled = true;
            }
        }
        #endregion

        #region 设置保存 / 事件

        /// <summary>点击"保存全部设置"按钮（手动保存，显示通知）</summary>
        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Only this explicit save shows a toast and a summary log line; the automatic saves
            // from control events stay silent.
            SaveAllSettings(showToast: true);
        }

        /// <summary>保存所有局部配置设置</summary>
        private void SaveAllSettings(bool showToast = false)
        {
            // While saved values are being loaded into the controls, the controls' change events
            // would otherwise write half-loaded state back to the registry.
            if (_isLoadingSettings) return;
            // If any control this method reads is still null, for example when an event fires
            // before every named control exists, the method does nothing.
            if (BackupToggle == null || ProxyTextBox == null || ThemeComboBox == null || LayoutComboBox == null || MirrorToggle == null || ThreadCountCombo == null) return;
            
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise. The using
                // statement closes the handle before SavePathSettings opens the same key again.
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Dalreno Ocean\Navdata_Updater");
                if (key != null)
                {
                    key.SetValue("DoBackup", BackupToggle.IsOn ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("ProxyAddress", ProxyTextBox.Text ?? "", RegistryValueKind.String);
                    
                    // The theme is written only when the selected item has a Tag. With no
                    // selection, the value already in the registry is left unchanged.
                    if (ThemeComboBox.SelectedItem is ComboBoxItem themeItem && themeItem.Tag != null)
                        key.SetValue("AppTheme", themeItem.Tag.ToString() ?? "Default", RegistryValueKind.String);
                        
                    if (LayoutComboBox.SelectedItem is ComboBoxItem layoutItem && layoutItem.Tag != null)
                        key.SetValue("AppLayout", layoutItem.Tag.ToString() ?? "Left", RegistryValueKind.String);
                        
                    key.SetValue("UseMirror", MirrorToggle.IsOn ? 1 : 0, RegistryValueKind.DWord);
                    
                    // The thread count is stored only when the Tag parses as an int. In that case
                    // the in-memory downloadThreadCount is updated too, so later downloads use the
                    // new value without reloading.
                    if (ThreadCountCombo.SelectedItem is ComboBoxItem threadItem && threadItem.Tag != null
                        && int.TryParse(threadItem.Tag.ToString(), out int threadCount))
                    {
                        key.SetValue("DownloadThreads", threadCount, RegistryValueKind.DWord);
                        downloadThreadCount = threadCount;
                    }
                }

                // Path settings have their own try/catch, so a failure there is logged separately
                // and the toast below still appears.
                SavePathSettings();
                SaveCloseBehaviorSetting();

                if (showToast)
                {
                    // These fallbacks only affect the log text. When there is no selection, the
                    // registry value was not written above.
                    string themeName = (ThemeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Default";
                    string layoutName = (LayoutComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Left";
                    AddLog($"设置已保存,备份: {BackupToggle.IsOn}, 代理: {ProxyTextBox.Text}, 主题: {themeName}, 布局: {layoutName}, 线程: {downloadThreadCount}");
                    ShowToast("设置已保存", "您的偏好设置已成功保存", InfoBarSeverity.Success);
                }
            }
            catch (Exception ex)
            {
                AddLog("保存设置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared handler for the toggle switches. It saves every setting, not just the one that
        /// changed.
        /// </summary>
        private void Setting_Toggled(object sender, RoutedEventArgs e)
        {
            SaveAllSettings(showToast: false);
        }

        /// <summary>
        /// Shared handler for the combo boxes, which also rewrites all settings.
        /// </summary>
        private void Setting_SelectionChanged(object sender, RoutedEventArgs e)
        {
            SaveAllSettings(showToast: false);
        }

        /// <summary>
        /// The proxy is saved when the box loses focus rather than on every keystroke, so a
        /// half-typed address is not stored while the user is still typing.
        /// </summary>
        private void ProxyTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveAllSettings(showToast: false);
        }
        #endregion

        #region 路径持久化 + 日志

        /// <summary>保存所有路径设置到注册表</summary>
        private void SavePathSettings()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Dalreno Ocean\Navdata_Updater"))
                {
                    if (key != null)
                    {
                        // Null-conditional access stores an empty string when a path box does not
                        // exist. This keeps the value type as String in the registry.
                        key.SetValue("FenixPath", FenixPath?.Text ?? "", RegistryValueKind.String);
                        key.SetValue("FenixV3Path", FenixV3Path?.Text ?? "", RegistryValueKind.String);

                        // These values come from fields, not text boxes. Whatever the fields hold
                        // when this method runs is what gets saved.
                        key.SetValue("PmdgPath2020", pmdgPath2020 ?? "", RegistryValueKind.String);
                        key.SetValue("PmdgPath2024", pmdgPath2024 ?? "", RegistryValueKind.String);
                        // A tab counts as active only when it exists and IsChecked is exactly
                        // true; a null or indeterminate state is stored as 0.
                        key.SetValue("Pmdg2024Active", (TabPMDG2024 != null && TabPMDG2024.IsChecked == true) ? 1 : 0, RegistryValueKind.DWord);

                        key.SetValue("FslPath2020", fslPath2020 ?? "", RegistryValueKind.String);
                        key.SetValue("FssPath2020", fssPath2020 ?? "", RegistryValueKind.String);
                        key.SetValue("FssPath2024", fssPath2024 ?? "", RegistryValueKind.String);
                        key.SetValue("Fss2024Active", (TabFss2024 != null && TabFss2024.IsChecked == true) ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("保存路径设置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// This must run on the UI thread because it changes LogTextBox.Text directly. Each call
        /// appends to the existing text, so the on-screen log grows for as long as the window is
        /// open.
        /// </summary>
        private void AddLog(string message)
        {
            string timeStr = DateTime.Now.ToString("HH:mm:ss");
            // The on-screen line shows only hours, minutes and seconds, while the file line below
            // also has the date and milliseconds.
            LogTextBox.Text += $"[{timeStr}] {message}\n";

            // 同时写入日志文件，便于关掉窗口后回看
            WriteUpdateLog(message);
        }

        /// <summary>
        /// 把运行日志带时间戳追加到更新缓存目录下的 update.log。
        /// 失败安静忽略，不影响主流程。
        /// </summary>
        private static void WriteUpdateLog(string message)
        {
            // Every exception is swallowed, so a missing or locked log file never interrupts the
            // caller.
            try
            {
                // 写到用户可写的更新缓存目录
                string? cacheDir = GetAppUpdateCacheDir();
                // If the cache directory is null, Path.Combine throws and the catch below silently
                // drops the line.
                string logPath = Path.Combine(cacheDir, "update.log");
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}\r\n";
                File.AppendAllText(logPath, line);
            }
            catch { /* 日志写失败不影响主流程 */ }
        }

        #endregion
        #region 备份恢复（国际服）ShowRestorePage
    
        /// <summary>
        /// type selects both the backup subfolder and the per-type display parsing. prevGrid is the
        /// view that gets hidden, and it is stored so the delete and clear handlers can rebuild
        /// this page with the same arguments.
        /// </summary>
        private void ShowRestorePage(string type, UIElement prevGrid)
        {
            // Opening the page is refused while another operation is running, so a restore cannot
            // start alongside it.
            if (isOperationRunning)
            {
                string busyMsg = "当前已有任务正在运行，暂无法进入恢复界面";
                AddLog($"[任务冲突] {busyMsg}");
                ShowToast("任务冲突", busyMsg, InfoBarSeverity.Warning);
                return;
            }

            currentRestoreType = type;
            previousGrid = prevGrid;

            prevGrid.Visibility = Visibility.Collapsed;
            RestoreGrid.Visibility = Visibility.Visible;

            if (RestoreTitleText != null)
                RestoreTitleText.Text = type + " 导航数据恢复";

            if (SelectedBackupTargetText != null)
                SelectedBackupTargetText.Text = "请从上方列表中选择要恢复的备份";
                
            RestoreStatusText.Text = "";
            // ClearValue drops any colour set locally by an earlier restore result, so the text
            // falls back to its default brush.
            RestoreStatusText.ClearValue(TextBlock.ForegroundProperty);
            BackupListView.Items.Clear();

            long totalSize = 0;
            // For example, the type "Fenix" reads from WritableDir/backup/fenix. Clearing and the
            // management view build the same lower-case path.
            string backupDir = Path.Combine(WritableDir, "backup", type.ToLower());
            if (Directory.Exists(backupDir))
            {
                // The search is recursive because some types store backups in year or aircraft
                // subfolders.
                var files = Directory.GetFiles(backupDir, "*.zip", System.IO.SearchOption.AllDirectories);
                // Files are sorted by full path in descending string order. They are grouped by
                // subfolder, and within one folder the names that sort later come first.
                var sortedFiles = files.OrderByDescending(f => f);

                foreach (string file in sortedFiles)
                {
                    FileInfo fi = new FileInfo(file);
                    totalSize += fi.Length;
                    // The date shown is the file's creation time, not any timestamp inside the
                    // file name.
                    string timeStr = fi.CreationTime.ToString("yyyy-MM-dd HH:mm:ss");
                    // For example, 1,572,864 bytes is 1572864 / 1024 / 1024 = 1.50 MB.
                    string sizeStr = (fi.Length / 1024.0 / 1024.0).ToString("F2") + " MB";
                    string displayInfo = $"{timeStr}   |   {sizeStr}   |   {fi.Name}";

                    // PMDG 多机型备份名格式：pmdg_<icao>_<timestamp>.zip；旧格式：pmdg_<timestamp>.zip
                    // 新格式备份额外嗅探所在目录的模拟机版本（2020/2024），显示成"[年份] 机型"
                    if (type == "PMDG" && fi.Name.StartsWith("pmdg_"))
                    {
                        // A new-format name splits into at least three parts, with the aircraft id
                        // at index 1. An old-format name gives only two parts and keeps the
                        // default display line.
                        string[] parts = fi.Name.Split('_');
                        if (parts.Length >= 3)
                        {
                            string icao = parts[1].Replace("pmdg-aircraft-", "PMDG ").ToUpper();
                            string? parentDir = Path.GetDirectoryName(file);
                            string simYear = "";
                            if (parentDir != null)
                            {
                                var parent = new DirectoryInfo(parentDir);
                                // The year is the grandparent folder's name, because these backups
                                // sit in backup/<type>/<year>/<aircraft>/. Any name other than
                                // 2020 or 2024 drops the year tag.
                                if (parent.Parent != null) simYear = parent.Parent.Name;
                            }
                            displayInfo = (simYear == "2020" || simYear == "2024")
                                ? $"{timeStr}   |   {sizeStr}   |   [MSFS {simYear}] {icao}"
                                : $"{timeStr}   |   {sizeStr}   |   {icao}";
                        }
                    }

                    // BlueBird 备份名格式：bluebird_<timestamp>.zip，按目录嗅探 2020/2024
                    if (type == "BlueBird" && fi.Name.StartsWith("bluebird_"))
                    {
                        string? parentDir = Path.GetDirectoryName(file);
                        // This type sits one level shallower, so the year is the file's own parent
                        // folder.
                        string simYear = string.IsNullOrEmpty(parentDir) ? "" : new DirectoryInfo(parentDir).Name;
                        if (simYear == "2020" || simYear == "2024")
                            displayInfo = $"{timeStr}   |   {sizeStr}   |   [MSFS {simYear}] BlueBird 757";
                    }

                    // FSS 备份名格式：fss_<timestamp>_<单个文件夹下划线名>.zip，解析出文件夹真名按目录嗅探年份
                    if (type == "Fss" && fi.Name.StartsWith("fss_"))
                    {
                        string fssName = FssFolderFromBackupName(Path.GetFileNameWithoutExtension(fi.Name));
                        string? parentDir = Path.GetDirectoryName(file);
                        // Like the multi-aircraft layout, the year is taken from the grandparent
                        // folder. A missing grandparent gives an empty string and no year tag.
                        string fssSimYear = !string.IsNullOrEmpty(parentDir) ? new DirectoryInfo(parentDir).Parent?.Name ?? "" : "";
                        string fssYearTag = (fssSimYear == "2020" || fssSimYear == "2024") ? $"[MSFS {fssSimYear}] " : "";
                        // If no folder name is recovered from the file name, the generic display
                        // line is kept.
                        if (fssName.Length > 0)
                            displayInfo = $"{timeStr}   |   {sizeStr}   |   {fssYearTag}FSS {FolderDisplayName(fssName)}";
                    }

                    Grid itemGrid = new Grid();
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    TextBlock infoTb = new TextBlock
                    {
                        Text = displayInfo,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(infoTb, 0);

                    // The delete button's Tag carries the full file path, which DeleteBackup_Click
                    // reads back.
                    Button deleteBtn = new Button
                    {
                        Content = "删除",
                        Tag = file,
                        Margin = new Thickness(10, 0, 0, 0),
                        Style = (Style)Application.Current.Resources["DefaultButtonStyle"]
                    };
                    deleteBtn.Click += DeleteBackup_Click;
                    Grid.SetColumn(deleteBtn, 1);

                    itemGrid.Children.Add(infoTb);
                    itemGrid.Children.Add(deleteBtn);
                    
                    // The item's Tag also holds the full path, so a selected row can be mapped
                    // back to its zip file.
                    BackupListView.Items.Add(new ListViewItem { Content = itemGrid, Tag = file, HorizontalContentAlignment = HorizontalAlignment.Stretch });
                }
            }

            // This also covers a backup folder that does not exist, because the list was cleared
            // above.
            if (BackupListView.Items.Count == 0)
            {
                RestoreStatusText.Text = "未找到任何备份文件";
            }

            // The total counts every zip found, including ones shown in the generic format. For
            // example, 5,242,880 bytes displays as 5.00 MB.
            BackupTotalSizeText.Text = $"总备份占用: {totalSize / 1024.0 / 1024.0:F2} MB";
        }

        private void DeleteBackup_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match ignores any sender that is not a button with a string Tag.
            if (sender is Button btn && btn.Tag is string filePath)
            {
                try
                {
                    // The list is rebuilt even if the file no longer exists, so a row for a file
                    // removed elsewhere disappears.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        AddLog($"已删除备份文件: {Path.GetFileName(filePath)}");
                    }
                    // 刷新列表
                    ShowRestorePage(currentRestoreType, previousGrid);
                }
                catch (Exception ex)
                {
                    AddLog("删除备份失败: " + ex.Message);
                    ShowToast("删除失败", "文件可能被占用: " + ex.Message, InfoBarSeverity.Error);
                }
            }
        }

        private void ClearAllBackups_Click(object sender, RoutedEventArgs e)
        {
            // This uses the type remembered by the last ShowRestorePage call, so it clears the
            // folder currently on screen.
            string backupDir = Path.Combine(WritableDir, "backup", currentRestoreType.ToLower());
            if (Directory.Exists(backupDir))
            {
                try
                {
                    // PMDG 备份按 平台/机型 两层分子文件夹存，AllDirectories 才递归删干净
                    var files = Directory.GetFiles(backupDir, "*.zip", System.IO.SearchOption.AllDirectories);
                    // When there are no zips, the method returns without a toast or a refresh.
                    if (files.Length == 0) return;

                    foreach (var f in files)
                        File.Delete(f);
                    // 再清掉被掏空的子文件夹（平台/机型），最后留下根文件夹本身
                    foreach (var d in Directory.GetDirectories(backupDir, "*", System.IO.SearchOption.AllDirectories).Reverse())
                    {
                        // Reversing the list normally puts nested folders before the folders that
                        // contain them, so a parent is checked only after its emptied children are
                        // gone. A folder that still holds non-zip files is kept, and the root
                        // folder itself is never in this list.
                        if (!Directory.EnumerateFileSystemEntries(d).Any())
                            Directory.Delete(d);
                    }

                    AddLog($"已清空 {currentRestoreType} 的所有备份文件");
                    ShowToast("清理成功", $"已成功释放所有 {currentRestoreType} 备份占用的空间", InfoBarSeverity.Success);
                    // The page is rebuilt with the saved arguments, which leaves the list empty
                    // and updates the size to 0.00 MB.
                    ShowRestorePage(currentRestoreType, previousGrid);
                }
                catch (Exception ex)
                {
                    AddLog("清空备份失败: " + ex.Message);
                    ShowToast("清理失败", "部分文件可能被占用或没有权限: " + ex.Message, InfoBarSeverity.Error);
                }
            }
        }
        #endregion

        #region 恢复按钮（国际服）Click
    
        /// <summary>
        /// Each restore button passes its own type and the grid it sits on, so returning from the
        /// restore page goes back to that grid.
        /// </summary>
        private void FenixRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            ShowRestorePage("Fenix", FenixGrid);
        }

        private void PMDGRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            ShowRestorePage("PMDG", PMDGGrid);
        }

        private void AerosoftRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            ShowRestorePage("Aerosoft", AerosoftGrid);
        }

        /// <summary>
        /// This opens the same backup folder type as the previous handler but remembers a different
        /// source grid, so the two share one backup list with different return targets.
        /// </summary>
        private void AerosoftCrjRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            ShowRestorePage("Aerosoft", AerosoftCrjGrid);
        }

        #endregion

        #region 备份管理 UI（国际服）

        // 进入前必须隐藏主页并显示备份管理
        private void OpenBackupManage_Click(object sender, RoutedEventArgs e)
        {
            // Unlike ShowRestorePage, this refusal only writes to the log and shows no toast.
            if (isOperationRunning)
            {
                AddLog("[备份管理] 当前已有任务正在运行，暂无法进入备份管理");
                return;
            }
            NavDataGrid.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            BackupManageGrid.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            RefreshBackupManage();
        }

        // 返回键：用 toggle 显隐回到主页面（不导航，不闪）
        private void BackupManageBack_Click(object sender, RoutedEventArgs e)
        {
            BackupManageGrid.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            NavDataGrid.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        /// <summary>
        /// Rows are rebuilt from scratch on each call, with one row per key in _backupManageGrids
        /// that has a non-empty backup folder.
        /// </summary>
        private void RefreshBackupManage()
        {
            BackupManageListView.Items.Clear();
            long grandTotal = 0;
            foreach (var kv in _backupManageGrids)
            {
                string typeId = kv.Key;
                // Each type's folder is measured in bytes. The total is added before empty types
                // are skipped, so the total also covers types that get no row.
                long size = GetDirTotalBytes(Path.Combine(WritableDir, "backup", typeId.ToLower()));
                grandTotal += size;

                string sizeStr = (size / 1024.0 / 1024.0).ToString("F2") + " MB";
                // Types whose folder is 0 bytes get no row. For example, sizes of 0 and 3,145,728
                // bytes give one row reading 3.00 MB, with a total of 3.00 MB.
                if (size == 0) continue;
                string displayName = GetBackupManageDisplayName(typeId);

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var label = new TextBlock
                {
                    Text = displayName + "    备份: " + sizeStr,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(label, 0);
                var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
                // Both buttons carry the type id in their Tag, and their handlers use it to find
                // the matching view.
                var gotoBtn = new Button
                {
                    Content = "前往恢复",
                    Tag = typeId,
                    Style = (Style)Application.Current.Resources["DefaultButtonStyle"]
                };
                gotoBtn.Click += BackupManageGotoRestore_Click;
                buttonPanel.Children.Add(gotoBtn);
                var delBtn = new Button
                {
                    Content = "删除",
                    Tag = typeId,
                    Style = (Style)Application.Current.Resources["DefaultButtonStyle"]
                };
                delBtn.Click += DeleteVendorBackup_Click;
                buttonPanel.Children.Add(delBtn);
                Grid.SetColumn(buttonPanel, 1);
                grid.Children.Add(label);
                grid.Children.Add(buttonPanel);
                BackupManageListView.Items.Add(new ListViewItem
                {
                    Content = grid,
                    Tag = typeId,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch
                });
            }
            // The status text is cleared when rows exist, so an earlier "not found" message does
            // not stay beside them.
            BackupManageStatusText.Text = BackupManageListView.Items.Count == 0 ? "未找到任何备份文件" : "";
            // grandTotal is divided twice by 1024 and shown with two decimals, like the per-row
            // sizes.
            BackupManageTotalText.Text = $"所有备份总大小: {grandTotal / 1024.0 / 1024.0:F2} MB";
        }

        private void BackupManageGotoRestore_Click(object sender, RoutedEventArgs e)
        {
            // The click is ignored unless the sender is a button whose Tag is a string type id.
            if (sender is not Button btn || btn.Tag is not string typeId) return;
            // Selecting the matching navigation item keeps the side menu in step with the view
            // being shown.
            var navItem = FindNavItemByTag(typeId);
            if (navItem != null) NavView.SelectedItem = navItem;
            BackupManageGrid.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            // If no vendor grid matches the id, the method returns here, after the management grid
            // has already been hidden.
            UIElement? gridEl = GetVendorGrid(typeId);
            if (gridEl == null) return;
            // The vendor grid is shown first. If ShowRestorePage refuses because a task is
            // running, that grid stays visible; otherwise it is collapsed again and remembered as
            // the return target.
            gridEl.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ShowRestorePage(typeId, gridEl);
        }

        #endregion
    }
}
