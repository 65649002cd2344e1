using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RalvoRio
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        private async void BlueBirdInstallBtn_Click(object sender, RoutedEventArgs e)
        {
            var backupState = new BlueBirdBackupState();
            backupState.window = this;
            var button = sender as Button;
            if (button == null)
            {
                return;
            }

            if (isOperationRunning)
            {
                string message = "当前已有任务正在运行，请等待完成后再操作";
                AddLog("[任务冲突] " + message);
                ShowToast("任务冲突", message, InfoBarSeverity.Warning);
                return;
            }

            backupState.selectedAircrafts = BlueBirdAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
            if (backupState.selectedAircrafts == null || backupState.selectedAircrafts.Count == 0)
            {
                BlueBirdStatusText.Text = "请至少勾选一个要更新的 BlueBird 机模";
                BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Red);
                return;
            }

            var fileInfo = (BlueBirdRevCombo?.SelectedItem as ComboBoxItem)?.Tag as global::App1.DownloadFileInfo;
            if (fileInfo == null || string.IsNullOrEmpty(fileInfo.url))
            {
                BlueBirdStatusText.Text = "请先选择数据版本";
                BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Red);
                return;
            }

            if (IsMsfsRunning())
            {
                var dialog = new ContentDialog();
                dialog.Title = "检测到模拟器正在运行";
                dialog.Content = "检测到 Microsoft Flight Simulator 正在运行，建议先关闭模拟器再安装，否则可能因文件被占用导致安装失败\n\n是否继续安装？";
                dialog.PrimaryButtonText = "继续安装";
                dialog.CloseButtonText = "取消";
                dialog.DefaultButton = ContentDialogButton.Primary;
                dialog.XamlRoot = this.Content.XamlRoot;
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    return;
                }
            }

            bool backup = BackupToggle.IsOn;
            string proxy = ProxyTextBox.Text;
            backupState.baseDir = WritableDir;
            string tempDir = Path.Combine(backupState.baseDir, "temp");
            Directory.CreateDirectory(tempDir);
            string zipPath = Path.Combine(tempDir, fileInfo.name ?? "navdata.zip");
            string extractDir = Path.Combine(tempDir, "bluebird_extract");
            BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Gray);
            button.IsEnabled = false;
            BlueBirdInstallProgress.Visibility = Visibility.Visible;
            BlueBirdInstallProgress.IsIndeterminate = false;
            BlueBirdInstallProgress.Value = 0.0;
            AddLog($"开始安装 BlueBird 导航数据 (共 {backupState.selectedAircrafts.Count} 个机模)");
            isOperationRunning = true;
            try
            {
                try
                {
                    if (backup)
                    {
                        BlueBirdStatusText.Text = "正在备份旧数据...";
                        BlueBirdInstallProgress.IsIndeterminate = true;
                        await Task.Run(backupState.BackupSelected);
                        BlueBirdInstallProgress.IsIndeterminate = false;
                    }

                    BlueBirdStatusText.Text = "正在下载导航数据...";
                    _blueBirdCts = new CancellationTokenSource();
                    _blueBirdPauseEvent = new ManualResetEventSlim(true);
                    if (BlueBirdDownloadControls != null)
                    {
                        BlueBirdDownloadControls.Visibility = Visibility.Visible;
                    }

                    if (BlueBirdThreadProgressPanel != null)
                    {
                        BlueBirdThreadProgressPanel.Children.Clear();
                        BlueBirdThreadProgressPanel.Visibility = Visibility.Visible;
                    }

                    if (BlueBirdPauseBtn != null)
                    {
                        BlueBirdPauseBtn.Content = "暂停";
                        BlueBirdPauseBtn.IsEnabled = true;
                    }

                    if (BlueBirdCancelBtn != null)
                    {
                        BlueBirdCancelBtn.IsEnabled = true;
                    }

                    string cacheDir = GetIniCacheDir();
                    string cachePath = Path.Combine(cacheDir, GetIniCacheKey(fileInfo.url));
                    if (File.Exists(cachePath))
                    {
                        File.Copy(cachePath, zipPath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        ProgressBar[] threadBars = GenerateThreadBars(BlueBirdThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipPath, BlueBirdInstallProgress, BlueBirdStatusText, proxy, _blueBirdCts.Token, _blueBirdPauseEvent, downloadThreadCount, threadBars);
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipPath, cachePath, true);
                        }
                        catch
                        {
                        }
                    }

                    AddLog("下载完成，正在解析数据包...");
                    BlueBirdInstallProgress.IsIndeterminate = true;
                    if (Directory.Exists(extractDir))
                    {
                        Directory.Delete(extractDir, true);
                    }

                    Directory.CreateDirectory(extractDir);
                    await ExtractZipAsync(zipPath, extractDir, false);

                    string dataDir = "";
                    string[] cycleFiles = Directory.GetFiles(extractDir, "cycle.json", SearchOption.AllDirectories);
                    if (cycleFiles.Length != 0)
                    {
                        dataDir = Path.GetDirectoryName(cycleFiles[0]) ?? "";
                    }

                    if (string.IsNullOrEmpty(dataDir))
                    {
                        throw new Exception("安装包内未找到有效的 BlueBird 导航数据文件");
                    }

                    string dbPath = Path.Combine(dataDir, "db.s3db");
                    string cyclePath = Path.Combine(dataDir, "cycle.json");
                    if (!File.Exists(dbPath))
                    {
                        throw new Exception("安装包内未找到 db.s3db");
                    }

                    string cycleJson = "";
                    if (JsonNode.Parse(File.ReadAllText(cyclePath)) is JsonObject cycle)
                    {
                        cycle["name"] = "Bluebird 757/767";
                        cycle["format"] = "dfdv2";
                        cycleJson = cycle.ToJsonString(new JsonSerializerOptions
                        {
                            WriteIndented = true
                        });
                    }
                    else
                    {
                        throw new Exception("安装包内 cycle.json 格式无效");
                    }

                    foreach (PmdgAircraftModel aircraft in backupState.selectedAircrafts)
                    {
                        BlueBirdStatusText.Text = "正在向 " + aircraft.DisplayName + " 写入数据...";
                        List<string> targetDirs = new List<string>
                        {
                            aircraft.NavDataPath
                        };
                        if (!string.IsNullOrEmpty(aircraft.CacheDataPath))
                        {
                            targetDirs.Add(aircraft.CacheDataPath);
                        }
                        else
                        {
                            AddLog(aircraft.DisplayName + " 无法确定缓存目录，将只写入 Community");
                        }

                        foreach (string targetDir in targetDirs)
                        {
                            if (Directory.Exists(targetDir))
                            {
                                foreach (string oldFile in Directory.GetFiles(targetDir))
                                {
                                    try
                                    {
                                        File.Delete(oldFile);
                                        AddLog("已清理: " + Path.GetFileName(oldFile));
                                    }
                                    catch (Exception ex)
                                    {
                                        AddLog($"清理文件失败 (可能被占用): {Path.GetFileName(oldFile)} - {ex.Message}");
                                    }
                                }
                            }

                            Directory.CreateDirectory(targetDir);
                            File.Copy(dbPath, Path.Combine(targetDir, "db.s3db"), true);
                            File.WriteAllText(Path.Combine(targetDir, "cycle.json"), cycleJson);
                            AddLog("已成功写入: " + targetDir);
                        }
                    }

                    BlueBirdInstallProgress.IsIndeterminate = false;
                    BlueBirdInstallProgress.Value = 100.0;
                    BlueBirdStatusText.Text = "BlueBird 机模数据更新完成";
                    BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("BlueBird 安装任务完成");
                    ShowToast("安装成功", "BlueBird 导航数据已安装完成", InfoBarSeverity.Success);
                    ScanBlueBirdAircrafts(BlueBirdCurrentPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    BlueBirdStatusText.Text = "下载已取消";
                    BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] BlueBird 下载已取消");
                }
                catch (Exception ex)
                {
                    BlueBirdStatusText.Text = "安装发生错误，请查看日志";
                    BlueBirdStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] BlueBird 安装中止: " + ex.Message);
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(zipPath))
                    {
                        File.Delete(zipPath);
                    }

                    if (Directory.Exists(extractDir))
                    {
                        Directory.Delete(extractDir, true);
                    }
                }
                catch
                {
                }

                isOperationRunning = false;
                BlueBirdInstallProgress.Visibility = Visibility.Collapsed;
                if (BlueBirdDownloadControls != null)
                {
                    BlueBirdDownloadControls.Visibility = Visibility.Collapsed;
                }

                if (BlueBirdThreadProgressPanel != null)
                {
                    BlueBirdThreadProgressPanel.Visibility = Visibility.Collapsed;
                }

                _blueBirdCts?.Dispose();
                _blueBirdCts = null;
                _blueBirdPauseEvent?.Dispose();
                _blueBirdPauseEvent = null;
                int selectedCount = BlueBirdAircraftListView?.SelectedItems.Count ?? 0;
                button.Content = (selectedCount > 1) ? ($"更新选中的 {selectedCount} 个机模") : "安装 BlueBird 数据";
                button.IsEnabled = true;
            }
        }

        private async void OnCssUninstallClick(object sender, RoutedEventArgs e)
        {
            if (isOperationRunning)
            {
                return;
            }

            string cssRoot = CSSPath?.Text ?? "";
            string activeDir = Path.Combine(cssRoot, "css-core", "Data", "NavData", "Active");
            if (!Directory.Exists(activeDir))
            {
                ShowToast("提示", "未找到 CSS 导航数据目录", InfoBarSeverity.Warning);
                return;
            }

            var dialog = new ContentDialog();
            dialog.Title = "确认删除";
            dialog.Content = "即将删除 CSS 导航数据 (css-core\\Data\\NavData\\Active 下的所有文件)，此操作不可撤销\n\n确定要继续吗？";
            dialog.PrimaryButtonText = "删除";
            dialog.CloseButtonText = "取消";
            dialog.DefaultButton = ContentDialogButton.Close;
            dialog.XamlRoot = this.Content.XamlRoot;
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            isOperationRunning = true;
            try
            {
                try
                {
                    foreach (string file in Directory.GetFiles(activeDir))
                    {
                        File.Delete(file);
                        AddLog("已删除: " + Path.GetFileName(file));
                    }

                    ShowToast("删除完成", "已成功删除 CSS 导航数据", InfoBarSeverity.Success);
                }
                catch (Exception ex)
                {
                    AddLog("删除 CSS 数据失败: " + ex.Message);
                    ShowToast("删除失败", ex.Message, InfoBarSeverity.Error);
                }
            }
            finally
            {
                isOperationRunning = false;
                ScanCssInstallStatus(cssRoot);
            }
        }
    }
}
