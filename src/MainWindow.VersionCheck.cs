/*
 * Fetches a remote JSON config with the newest version, compares it with the entry assembly's
 * version, and lets the user choose an in-app download, opening the download page, or postponing.
 * A second routine deletes navigation data and caches for ticked FYCYC aircraft.
 * CheckForUpdateAsync makes up to three attempts. Any exception in an attempt, including a missing
 * field or an unparsable version, leads to a retry dialog, and skipping it ends the check with
 * Error. The delete routine is guarded by the window's isOperationRunning flag and rescans the
 * aircraft list when it finishes.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using System.IO;
using System.Reflection;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using WinRT;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;   // 顶部已加
using System.Data.Common;      // 用于 DbDataReader



namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        // 更新检查结果

        public enum UpdateCheckResult
        {
            UpdateAvailable,
            NoUpdate,
            /// <summary>
            /// Latest is returned when the remote version is equal to or lower than the local one.
            /// </summary>
            Latest,
            Error
        }

        /// <summary>
        ///  版本更新检查
        /// </summary>
        private async Task<UpdateCheckResult> CheckForUpdateAsync()
        {
            // An attempt repeats only when its body throws and the user presses retry. Every other
            // path returns.
            const int maxAttempts = 3;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    WriteUpdateLog($"--- 第 {attempt + 1}/{maxAttempts} 次拉取版本信息 ---");
                    // Appending the current tick count gives each request a distinct URL, so a
                    // cache keyed on the URL cannot hand back an earlier copy of the config.
                    var url = $"{AppCfgUrl}?t={DateTime.Now.Ticks}";
                    WriteUpdateLog($"请求 URL: {url}");

                    var json = await unpinnedClient.GetStringAsync(url);
                    WriteUpdateLog($"版本 JSON 内容: {json.Trim()}");

                    using (var doc = JsonDocument.Parse(json))
                    {
                        // GetProperty throws when latest_version, update_url or update_notes is
                        // absent, which sends the attempt to the catch block. A JSON null yields
                        // the fallback after ??.
                        string latestVersionStr = doc.RootElement.GetProperty("latest_version").GetString() ?? "";
                        string updateUrl = doc.RootElement
                                            .GetProperty("update_url").GetString() ?? "";

                        string updateNotes = doc.RootElement
                                                .GetProperty("update_notes").GetString()
                                                ?? "发现新版本，是否前往更新？";

                        // installer_url 为可选字段，未配置时 TryGetProperty 返回 false，行为与旧配置一致
                        string installerUrl = "";
                        // When installer_url is absent or blank, the in-app download path is never
                        // taken.
                        if (doc.RootElement.TryGetProperty("installer_url", out var installerEl))
                            installerUrl = installerEl.GetString() ?? "";

                        WriteUpdateLog($"远程版本={latestVersionStr}，installer_url={installerUrl}，update_url={updateUrl}");

                        // These updates are queued on the window's dispatcher, so the label and
                        // log change separately from this method and may happen after it
                        // continues.
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            if (LatestVersionText != null)
                                LatestVersionText.Text = $"最新版本: v{latestVersionStr}";
                            AddLog($"当前远程最新版本：{latestVersionStr}");
                        });

                        // Version.TryParse needs at least major.minor, so a value like "2" fails
                        // here and becomes an exception below.
                        if (Version.TryParse(latestVersionStr, out var latestVer))
                        {
                            var localVer = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0,0,0,0);
                            WriteUpdateLog($"版本比较: 本地 {localVer} vs 远程 {latestVer}");
                            if (latestVer > localVer)
                            {
                                WriteUpdateLog("判定有新版本，弹出更新提示框");

                                // 仅当配置了安装包直链时才提供"手动下载"按钮，保证未配置时与旧版完全一致
                                bool hasInstaller = !string.IsNullOrWhiteSpace(installerUrl);

                                // Primary starts the in-app download only when an installer URL
                                // exists. Otherwise it is handled the same as the secondary
                                // button.
                                ContentDialog dlg = new ContentDialog
                                {
                                    Title = $"发现新版本: v{latestVersionStr}",
                                    Content = updateNotes,
                                    PrimaryButtonText = "自动下载",
                                    SecondaryButtonText = hasInstaller ? "手动下载" : "",
                                    CloseButtonText = "暂不更新",
                                    DefaultButton = ContentDialogButton.Primary,
                                    XamlRoot = this.Content.XamlRoot
                                };

                                // 无安装包直链时不显示"手动下载"，只能走自动下载或暂不更新
                                if (!hasInstaller)
                                    dlg.SecondaryButtonText = null;

                                var choice = await dlg.ShowAsync();
                                WriteUpdateLog($"更新提示框返回: {choice}");

                                // The download dialog returns true once installation has started,
                                // and the method then returns immediately.
                                if (choice == ContentDialogResult.Primary && hasInstaller)
                                {
                                    // ★ 自动下载：进入程序内下载流程
                                    WriteUpdateLog("进入程序内下载流程");

                                    bool started = await ShowAppUpdateDownloadDialogAsync(installerUrl, latestVersionStr);
                                    WriteUpdateLog($"程序内下载流程结束，started={started}");

                                    if (started)
                                    {
                                        // 安装器已接管，放弃当前版本启动
                                        return UpdateCheckResult.UpdateAvailable;
                                    }

                                    // 下载/安装失败：提示用户，并保底打开手动下载页面
                                    WriteUpdateLog("[自动更新] 未开始安装，继续正常启动");
                                    // A failed in-app update falls back to the download page and
                                    // still reports UpdateAvailable, not Error.
                                    ShowToast("自动更新未完成",
                                              "安装包未能下载或安装，可改用手动下载",
                                              InfoBarSeverity.Warning);
                                    TryOpenDownloadPage(updateUrl);
                                    return UpdateCheckResult.UpdateAvailable;
                                }
                                else if (choice == ContentDialogResult.Secondary ||
                                        (choice == ContentDialogResult.Primary && !hasInstaller))
                                {
                                    // 手动下载 / 无安装包时点"自动下载"（等同手动下载）
                                    TryOpenDownloadPage(updateUrl);
                                    // With no installer URL, both the primary and the secondary
                                    // button end here.
                                    return UpdateCheckResult.UpdateAvailable;
                                }
                                else
                                {
                                    // 用户点"暂不更新"或关闭弹窗：照常继续使用，不重试
                                    return UpdateCheckResult.UpdateAvailable;
                                }
                            }
                            else
                            {
                                WriteUpdateLog("当前已是最新版本");
                                return UpdateCheckResult.Latest;
                            }
                        }
                        else
                        {
                            WriteUpdateLog("版本号解析失败: " + latestVersionStr);
                            // Throwing routes an unparsable version through the same retry dialog
                            // as network and JSON failures.
                            throw new Exception("版本号格式解析失败");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // ex covers network errors, JSON parsing errors, missing fields and the
                    // version-parse exception thrown above.
                    WriteUpdateLog($"第 {attempt + 1} 次检查更新抛异常: {ex}");

                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (LatestVersionText != null)
                            LatestVersionText.Text = "最新版本: 获取失败";
                        AddLog($"检查更新失败: {ex.Message}");
                    });

                    var retryDlg = new ContentDialog
                    {
                        Title = "版本检测失败",
                        Content = "无法获取版本信息",
                        PrimaryButtonText = "重试",
                        CloseButtonText = "跳过",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = this.Content.XamlRoot
                    };
                    // Anything but Retry, including closing the dialog, ends the check with Error
                    // at once. Retry starts the next attempt with a fresh request.
                    if (await retryDlg.ShowAsync() != ContentDialogResult.Primary)
                        return UpdateCheckResult.Error;
                }
            }
            // Reached only when the third attempt also failed and the user pressed Retry.
            return UpdateCheckResult.Error;
        }

        /// 删除勾选的机模相关数据

        private async void DeleteSelectedFycycAircraftData()
        {
            // Returns silently while the flag is set, so this deletion never starts during another
            // flagged operation.
            if (isOperationRunning) return;

            // selected is null when the list view is missing. ToList takes a snapshot of the
            // selection before the dialog is awaited.
            var selected = FYCYCAircraftListView?.SelectedItems
                .Cast<PmdgAircraftModel>().ToList();
            if (selected == null || selected.Count == 0)
            {
                ShowToast("提示", "请先勾选要删除数据的机模", InfoBarSeverity.Warning);
                return;
            }

            // 二次确认
            var confirmDialog = new ContentDialog
            {
                Title = "确认删除",
                Content = $"即将删除选中的 {selected.Count} 个 FYCYC 机模的导航数据和缓存，此操作不可撤销\n\n确定要继续吗？",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };
            // Close is the default button, so pressing Enter or dismissing the dialog cancels
            // without deleting anything.
            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            isOperationRunning = true;
            int deletedCount = 0;

            // Each model is handled in its own try block, so a failing deletion is logged and the
            // remaining models are still processed.
            foreach (var model in selected)
            {
                try
                {
                    // 删除 Nav_2020data
                    if (Directory.Exists(model.NavDataPath))
                    {
                        // The recursive delete removes the folder together with all of its
                        // contents.
                        Directory.Delete(model.NavDataPath, true);
                        AddLog($"已删除 {model.DisplayName} 的导航数据: {model.NavDataPath}");
                    }
                    // 删除缓存
                    if (!string.IsNullOrEmpty(model.CacheDataPath) && Directory.Exists(model.CacheDataPath))
                    {
                        Directory.Delete(model.CacheDataPath, true);
                        AddLog($"已删除 {model.DisplayName} 的缓存: {model.CacheDataPath}");
                    }
                    // Counted even when neither folder existed, so the toast reports models
                    // processed without error, not folders removed.
                    deletedCount++;
                }
                catch (Exception ex)
                {
                    AddLog($"删除 {model.DisplayName} 失败: {ex.Message}");
                }
            }

            // Cleared before the rescan, so the flag is already free when the list refreshes.
            isOperationRunning = false;
            ShowToast("删除完成", $"已成功删除 {deletedCount} 个机模的数据", InfoBarSeverity.Success);

            // 刷新机模列表的状态显示
            var fycycPath = FYCYCPath?.Text ?? "";
            // Rescans only when a FYCYC path is entered, so the list shows the state after
            // deletion.
            if (!string.IsNullOrEmpty(fycycPath)) ScanFycycAircrafts(fycycPath);
        }
    }
}
