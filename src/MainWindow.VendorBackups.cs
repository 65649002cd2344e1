/*
 * Backs up the cache data folders of selected aircraft as uncompressed zip archives under
 * WritableDir/backup/ini. It also lets the user delete one vendor's backups or every vendor's
 * backups, view a backup image in a full-window overlay, and release the banner WebView2 before
 * the process exits when the window closes. Backup loops run on thread-pool tasks and send log
 * lines back through DispatcherQueue to AddLog. The delete handlers count zip files recursively
 * under WritableDir/backup/<lowercased key> and ask for confirmation before calling
 * DeleteVendorBackups. They then call RefreshBackupManage so the manage view shows what is left.
 */
using App1;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using Microsoft.Win32;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        // ==================== INI 备份 ====================

#pragma warning disable CS0169, IDE0051

        // ==================== INI 备份操作 ====================

        /// <summary>
        /// INI 备份按钮点击事件
        /// </summary>
        private void BackupIni_Click(object sender, RoutedEventArgs e)
        {
            // A null community path stops the click with both a log line and a warning toast,
            // while an empty aircraft list below only logs.
            if (_iniCommunityPath == null)
            {
                AddLog("请选择 Microsoft Flight Simulator");
                ShowToast("提示", "请选择 Microsoft Flight Simulator", InfoBarSeverity.Warning);
                return;
            }
            if (_iniAircrafts.Count == 0)
            {
                AddLog("未发现 PMDG 飞机");
                return;
            }

            // Only aircraft whose FolderName is in _selectedIniFolders are backed up. If none
            // are enabled, the click returns without any log line or toast.
            var selectedAircrafts = _iniAircrafts.Where(a => _selectedIniFolders.Contains(a.FolderName)).ToList();
            if (selectedAircrafts.Count == 0) return;

            // The base directory and timestamp are read once on the UI thread, so every zip made
            // by one click shares the same yyyyMMdd_HHmmss suffix.
            var baseDir = WritableDir;
            var backupBaseDir = Path.Combine(baseDir, "backup", "ini");
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // The loop runs off the UI thread, so log lines are marshalled back through
            // DispatcherQueue. The task is not awaited, so each aircraft catches its own failure,
            // logs it and the loop goes on with the next one.
            Task.Run(() =>
            {
                foreach (var aircraft in selectedAircrafts)
                {
                    // An aircraft is skipped when its CacheDataPath is missing or has no files
                    // directly inside it. Subfolders are not counted, so a cache that holds only
                    // subdirectories is also skipped.
                    if (!Directory.Exists(aircraft.CacheDataPath) ||
                        Directory.GetFiles(aircraft.CacheDataPath).Length == 0)
                    {
                        DispatcherQueue.TryEnqueue(() => AddLog($"{aircraft.DisplayName} 暂无旧数据，跳过备份"));
                        continue;
                    }

                    // The sim folder is "2024" only when the display name contains the literal
                    // "[2024]", and every other name falls to "2020".
                    var simVersionFolder = aircraft.DisplayName.Contains("[2024]") ? "2024" : "2020";
                    // For example, a FolderName of "inibuilds-aircraft-xyz" becomes "xyz", so the
                    // zip goes to backup/ini/2020/xyz/ unless the display name has "[2024]". The
                    // zip file name keeps the full FolderName.
                    var rawFolderName = aircraft.FolderName.Replace("inibuilds-aircraft-", "");
                    var backupDir = Path.Combine(backupBaseDir, simVersionFolder, rawFolderName);
                    try
                    {
                        Directory.CreateDirectory(backupDir);

                        var zipFileName = $"ini_{aircraft.FolderName}_{timestamp}.zip";
                        var backupZipPath = Path.Combine(backupDir, zipFileName);

                        // NoCompression stores files as they are, and includeBaseDirectory false
                        // puts the cache's contents at the zip root. CreateFromDirectory throws if
                        // the zip path already exists, for example after two clicks within the
                        // same second, and that lands in the catch below.
                        ZipFile.CreateFromDirectory(aircraft.CacheDataPath, backupZipPath, CompressionLevel.NoCompression, false);

                        DispatcherQueue.TryEnqueue(() => AddLog($"已备份 {aircraft.DisplayName} 至: {backupZipPath}"));
                    }
                    catch (Exception ex)
                    {
                        // Both the log line and the toast are raised once per failed aircraft, so
                        // several failures give several toasts.
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            AddLog($"[错误] 备份 {aircraft.DisplayName} 失败: {ex.Message}");
                            ShowToast("备份失败", $"{aircraft.DisplayName}: {ex.Message}", InfoBarSeverity.Error);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Runs the same loop as the click handler, but it is awaitable and takes the caller's list
        /// as given, with no filtering by _selectedIniFolders. There is no per-aircraft try, so an
        /// exception from CreateDirectory or CreateFromDirectory ends the loop, leaves the
        /// remaining aircraft unbacked, and surfaces at the caller's await.
        /// </summary>
        private async Task BackupAllSelectedAircraftAsync(List<PmdgAircraftModel> selectedAircrafts)
        {
            // WritableDir is read on the calling thread before Task.Run, while the timestamp is
            // taken inside the task.
            var baseDir = WritableDir;

            await Task.Run(() =>
            {
                var backupBaseDir = Path.Combine(baseDir, "backup", "ini");
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                foreach (var aircraft in selectedAircrafts)
                {
                    if (!Directory.Exists(aircraft.CacheDataPath) ||
                        Directory.GetFiles(aircraft.CacheDataPath).Length == 0)
                    {
                        DispatcherQueue.TryEnqueue(() => AddLog($"{aircraft.DisplayName} 暂无旧数据，跳过备份"));
                        continue;
                    }

                    var simVersionFolder = aircraft.DisplayName.Contains("[2024]") ? "2024" : "2020";
                    var rawFolderName = aircraft.FolderName.Replace("inibuilds-aircraft-", "");
                    var backupDir = Path.Combine(backupBaseDir, simVersionFolder, rawFolderName);
                    Directory.CreateDirectory(backupDir);

                    var zipFileName = $"ini_{aircraft.FolderName}_{timestamp}.zip";
                    var backupZipPath = Path.Combine(backupDir, zipFileName);

                    ZipFile.CreateFromDirectory(aircraft.CacheDataPath, backupZipPath, CompressionLevel.NoCompression, false);

                    DispatcherQueue.TryEnqueue(() => AddLog($"已备份 {aircraft.DisplayName} 至: {backupZipPath}"));
                }
            });
        }

        /// <summary>
        /// A346 Pro 安装入口（暂不可用提示）
        /// </summary>
        private async void AerosoftA346Pro_Click(object sender, RoutedEventArgs e)
        {
            // XamlRoot is set from the window content because a ContentDialog in a WinUI desktop
            // window needs one to be shown.
            var dialog = new ContentDialog
            {
                Title = "Aerosoft A346 Pro",
                Content = "A346 Pro 安装功能暂不可用",
                CloseButtonText = "确定",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
            };
            await dialog.ShowAsync();
        }

        // ==================== 备份管理方法 ====================

        private async void DeleteVendorBackup_Click(object sender, RoutedEventArgs e)
        {
            // The vendor key comes from the button's Tag. A sender that is not a Button, or a Tag
            // that is not a string, is ignored with no message.
            if (sender is not Button btn || btn.Tag is not string vendorKey) return;
            var vendorDisplayName = GetBackupManageDisplayName(vendorKey);

            // Backups are looked up under WritableDir, where the backup methods above write. The
            // vendor key is lowercased to form the folder name.
            var backupDir = Path.Combine(WritableDir, "backup", vendorKey.ToLower());
            if (!Directory.Exists(backupDir))
            {
                ShowToast("提示", $"{vendorDisplayName} 暂无备份文件", InfoBarSeverity.Warning);
                return;
            }

            // The search covers all subfolders, so the count shown in the dialog includes zips in
            // nested folders such as ini/2020 and ini/2024. Only .zip files are counted here, and
            // the actual removal is left to DeleteVendorBackups.
            var files = Directory.GetFiles(backupDir, "*.zip", SearchOption.AllDirectories);
            if (files.Length == 0)
            {
                ShowToast("提示", $"{vendorDisplayName} 暂无备份文件", InfoBarSeverity.Warning);
                return;
            }

            // 二次确认弹窗
            var confirmDialog = new ContentDialog
            {
                Title = "确认删除",
                Content = $"即将删除 {vendorDisplayName} 的全部 {files.Length} 个备份文件，此操作不可撤销\n\n确定要继续吗？",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
            };
            // With Close as the default button, pressing Enter or dismissing the dialog in any way
            // other than the primary button leaves every file in place.
            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

            // 用户确认，执行删除
            if (DeleteVendorBackups(vendorKey, out int deletedCount))
            {
                AddLog($"已删除 {vendorDisplayName} 的全部备份文件 ({deletedCount} 个)");
                ShowToast("删除成功", $"已清空 {vendorDisplayName} 的全部备份", InfoBarSeverity.Success);
            }
            else
            {
                // After a failed call, the reason is read from _lastBackupDeleteError for both the
                // log line and the toast.
                AddLog($"删除 {vendorDisplayName} 备份失败: {_lastBackupDeleteError}");
                ShowToast("删除失败", $"部分文件可能被占用: {_lastBackupDeleteError}", InfoBarSeverity.Error);

            }
            // The refresh runs on success and on failure alike, so the manage grids show whatever
            // files remain.
            RefreshBackupManage();
        }

        private async void DeleteAllVendorBackups_Click(object sender, RoutedEventArgs e)
        {
            // This first pass only counts files to build the dialog. Vendors with no folder or no
            // zips are left out of the dictionary and so out of the detail list.
            var vendorFileCounts = new Dictionary<string, int>();
            int totalBackupCount = 0;

            foreach (var kvp in _backupManageGrids)
            {
                var backupDir = Path.Combine(WritableDir, "backup", kvp.Key.ToLower());
                if (!Directory.Exists(backupDir)) continue;
                var files = Directory.GetFiles(backupDir, "*.zip", SearchOption.AllDirectories);
                if (files.Length > 0)
                {
                    vendorFileCounts[kvp.Key] = files.Length;
                    totalBackupCount += files.Length;
                }
            }

            // When the dialog would list nothing, the method stops before asking for confirmation.
            if (totalBackupCount == 0)
            {
                ShowToast("提示", "没有任何厂商存在备份文件", InfoBarSeverity.Warning);
                return;
            }

            // 二次确认弹窗
            var detailLines = string.Join("\n", vendorFileCounts.Select(kv =>
                $"  • {GetBackupManageDisplayName(kv.Key)}: {kv.Value} 个"));
            var confirmDialog = new ContentDialog
            {
                Title = "确认删除全部",
                Content = $"即将删除所有厂商的全部备份，共 {totalBackupCount} 个文件，此操作不可撤销\n\n{detailLines}\n\n确定要继续吗？",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
            };
            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

            // 用户确认，执行删除
            int successVendors = 0;
            int failVendors = 0;
            // The delete pass goes over every key in _backupManageGrids, not only the vendors
            // counted above, so vendors with no backups also add to the success or failure totals.
            foreach (var kvp in _backupManageGrids)
            {
                if (DeleteVendorBackups(kvp.Key, out _))
                    successVendors++;
                else
                    failVendors++;
            }

            // successVendors plus failVendors always equals the number of keys in
            // _backupManageGrids.
            AddLog($"已删除所有厂商的全部备份 (成功 {successVendors} 个厂商, 失败 {failVendors} 个)");
            if (failVendors == 0)
                ShowToast("删除成功", $"已清空所有厂商的全部备份 (共 {totalBackupCount} 个文件)", InfoBarSeverity.Success);
            else
                ShowToast("删除失败", $"{failVendors} 个厂商的备份删除失败，可能有文件被占用", InfoBarSeverity.Error);

            RefreshBackupManage();
        }

        private async void ViewBackupImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The viewer opens only when the sender is an Image whose Source is already a
                // BitmapImage. Anything else gets an informational toast.
                if (sender is not Image img || img.Source is not BitmapImage bitmapImage)
                {
                    ShowToast("提示", "图片尚未加载完成", InfoBarSeverity.Informational);
                    return;
                }

                // 1. 全屏遮罩
                var overlay = new Grid
                {
                    Background = new SolidColorBrush(Colors.Black) { Opacity = 0.92 },
                    Width = (this.Content as FrameworkElement)?.ActualWidth ?? 1920,
                    Height = (this.Content as FrameworkElement)?.ActualHeight ?? 1080,
                };

                // 2. 关闭按钮
                var closeBtn = new Button
                {
                    Content = "✕",
                    FontSize = 24,
                    Width = 48,
                    Height = 48,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 20, 20, 0),
                    Background = new SolidColorBrush(Colors.Transparent),
                    Foreground = new SolidColorBrush(Colors.White),
                    BorderThickness = new Thickness(0),
                };

                // 3. 大图
                var bigImage = new Image
                {
                    Source = bitmapImage,
                    Stretch = Stretch.Uniform,
                    MaxWidth = 1920,
                    MaxHeight = 1080,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(40),
                };

                // 4. 添加到根 Grid
                if (this.Content is not Grid rootGrid)
                {
                    ShowToast("提示", "无法显示大图", InfoBarSeverity.Informational);
                    return;
                }

                // The root grid's measured size replaces the sizes set at construction. The
                // 1920x1080 fallback applies only while ActualWidth or ActualHeight is still 0.
                overlay.Width = rootGrid.ActualWidth > 0 ? rootGrid.ActualWidth : 1920;
                overlay.Height = rootGrid.ActualHeight > 0 ? rootGrid.ActualHeight : 1080;

                // A ZIndex of 9999 places the overlay above the root grid's other children. The
                // image is added before the button, so the button draws on top of it.
                overlay.SetValue(Canvas.ZIndexProperty, 9999);
                overlay.Children.Add(bigImage);
                overlay.Children.Add(closeBtn);
                rootGrid.Children.Add(overlay);

                // 5. 窗口大小变化时同步遮罩尺寸
                TypedEventHandler<object, WindowSizeChangedEventArgs> sizeChangedHandler = null!;
                sizeChangedHandler = (_, args) =>
                {
                    overlay.Width = args.Size.Width;
                    overlay.Height = args.Size.Height;
                };
                this.SizeChanged += sizeChangedHandler;

                // 6. 点击关闭（只关闭，不删除）
                var tcs = new TaskCompletionSource();
                closeBtn.Click += (_, _) =>
                {
                    rootGrid.Children.Remove(overlay);
                    tcs.TrySetResult();
                };
                overlay.Tapped += (_, _) =>
                {
                    rootGrid.Children.Remove(overlay);
                    tcs.TrySetResult();
                };
                // Until this await completes, the SizeChanged handler stays subscribed and keeps
                // resizing the overlay to the window's new size.
                await tcs.Task;

                // 7. 清理事件
                this.SizeChanged -= sizeChangedHandler;
            }
            catch (Exception ex)
            {
                AddLog($"打开大图失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 应用程序关闭事件处理程序（释放 WebView2 资源后退出）
        /// </summary>

        private async void Window_Closed(object sender, WindowEventArgs args)
        {

            // 清理 WebView2
            try
            {
                // The cleanup runs only when the banner WebView2 exists and its CoreWebView2 has
                // been initialized.
                if (_bannerWebView?.CoreWebView2 != null)
                {
                    // 彻底停止内部渲染进程资源与历史缓存
                    string blankHtml = "<html><head><meta http-equiv=\"refresh\" content=\"0;url=about:blank\"></head><body bgcolor=\"#ffffff\"></body></html>";
                    // The injected page redirects to about:blank at once, leaving an empty
                    // document loaded before Close releases the control.
                    _bannerWebView.NavigateToString(blankHtml);
                    // 彻底释放底层 C++ 渲染引擎资源
                    _bannerWebView.Close();
                    AddLog("WebView2 核心扩展资源已释放");
                }
            }
            catch (Exception ex)
            {
                // Any failure during cleanup is logged through the dispatcher, and the
                // null-conditional call skips logging if DispatcherQueue is null.
                DispatcherQueue?.TryEnqueue(() => AddLog($"释放WebView缓存异常: {ex.Message}"));
            }
            finally
            {
                // Because this sits in finally, Environment.Exit(0) ends the process with code 0
                // whether or not cleanup threw. The 50 ms delay always runs first.
                await Task.Delay(50); // webview2延迟关闭
                Environment.Exit(0);
            }
        }


#pragma warning restore CS0169, IDE0051
    }
}
