/*
 * Signs the user in at startup with a stored token, checks for a newer release at startup or on
 * demand, reports app launches, shows a blocking announcement overlay and zips the aircraft
 * navigation data before it is replaced. Auto-login waits for the WebView2 control, calls the
 * token login, then updates the account panel and reloads the Web and Chart pages on the
 * dispatcher. Both update paths turn the local assembly version and the server's latest version
 * into integer arrays and compare them part by part. The announcement returns a task that
 * completes only when its close button is pressed. The backup runs on a worker thread and writes
 * one uncompressed zip per aircraft.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System;
using System.Data;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using WinRT.Interop;
using Windows.Storage;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Windows.Graphics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using StorageFile = Windows.Storage.StorageFile;
using Uri = System.Uri;
using System.Data.Common;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Microsoft.Data.Sqlite;
using App1;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        #region 系统托盘辅助
        private sealed partial class TrayIcon : IDisposable
        {
            /// <summary>
            /// Sequential layout with Unicode strings mirrors the Win32 notify-icon data block, so
            /// each ByValTStr field becomes a fixed inline character array of 128, 256 or 64 chars.
            /// Field order and types must match the native struct exactly, or the shell reads
            /// fields at the wrong offsets.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private struct NOTIFYICONDATA
            {
                public int cbSize;
                public nint hWnd;
                public int uID;
                public int uFlags;
                public int uCallbackMessage;
                public nint hIcon;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
                public string szTip;
                public int dwState;
                public int dwStateMask;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
                public string szInfo;
                /// <summary>
                /// One int holds both the balloon timeout and the interface version, because the
                /// native struct declares them as a union at this offset.
                /// </summary>
                public int uTimeoutOrVersion;
                [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
                public string szInfoTitle;
                public int dwInfoFlags;
                public Guid guidItem;
                public nint hBalloonIcon;
            }

            /// <summary>
            /// Screen coordinate pair in the Win32 POINT layout, two 32-bit ints in x, y order.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
            private struct POINT
            {
                public int x;
                public int y;
            }

            /// <summary>
            /// Delegate shape of a common-controls window subclass callback: the message arguments
            /// plus the subclass id and the reference data given when the subclass was installed.
            /// </summary>
            private delegate nint SUBCLASSPROC(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData);
        }
        #endregion

        /// <summary>
        /// Fire-and-forget login: async void, so every failure has to be caught here and sent to
        /// the log, because nothing awaits this method.
        /// </summary>
        private async void TryAutoLoginAsync()
        {
            string wpUsername = string.Empty;
            try
            {
                // A blank token means no account is bound, so there is nothing to log in with and
                // the WebView2 wait is skipped.
                if (string.IsNullOrWhiteSpace(NaipClient.Token))
                {
                    System.Diagnostics.Debug.WriteLine("[自动登录] 未找到 RalvoRio Token，跳过自动登录");
                    return;
                }

                System.Diagnostics.Debug.WriteLine("[自动登录] 开始自动登录流程");
                
                // WebView2 在构造时可能还在异步初始化，等待它完成文档导航的创建
                int wait = 0;
                // Polls every 500 ms for at most 60 rounds, which is 30 seconds in all, until the
                // WebView2 core exists. The check after the loop tells a timeout apart from
                // success.
                while (NaipGrid?.CoreWebView2 == null && wait < 60)
                {
                    await Task.Delay(500);
                    wait++;
                }
                if (NaipGrid?.CoreWebView2 == null)
                {
                    System.Diagnostics.Debug.WriteLine("[自动登录] 等待30秒后 WebView2 仍未初始化，放弃");
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        AddLog("自动登录Dalreno Ocean Nav失败: WebView2 初始化超时");
                    });
                    return;
                }

                // 给予WebView2网页的一点时间接收Token并保存
                await Task.Delay(1000);

                // Sends the stored token to the server. A null result and ok == false both take
                // the failure branch below.
                var res = await NaipClient.TokenLoginAsync(NaipClient.Token);
                System.Diagnostics.Debug.WriteLine($"[自动登录] Dalreno Ocean Nav登录返回 ok={res?.ok}, user={res?.user}, expire={res?.expire_at}, msg={res?.message}");
                if (res != null && res.ok)
                {
                    // All control updates are queued to the UI thread, because the awaits above
                    // may have resumed elsewhere. A missing expiry is shown as permanent/unknown.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        // 更新绑定账号信息 UI
                        if (WebUsernameText != null) WebUsernameText.Text = res.user ?? wpUsername;
                        if (WebExpireText != null) WebExpireText.Text = res.expire_at ?? "永久 / 未知";
                        
                        if (WebAccountInfoPanel != null) WebAccountInfoPanel.Visibility = Visibility.Visible;
                        if (WebAccountLoginPanel != null) WebAccountLoginPanel.Visibility = Visibility.Collapsed;
                        
                        // 登录结束后稍等片刻再刷新Web页面右侧导航栏
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(500);
                            DispatcherQueue.TryEnqueue(() =>
                            {
                                // Runs after the 500 ms delay so the pages reload only once the
                                // login has had time to settle.
                                LoadWebPageIfNeeded("Web");
                                LoadWebPageIfNeeded("Chart");
                            });
                        });
                        
                        // 登录成功：如果登录面板被打开了，就切回之前选中的视图（如：Web或Chart），并强制刷新
                        if (NativeLoginGrid != null && NativeLoginGrid.Visibility == Visibility.Visible)
                        {
                            NativeLoginGrid.Visibility = Visibility.Collapsed;
                            // The Tag of the selected navigation item decides which of the two web
                            // views is shown again after the login panel is hidden.
                            var selectedTag = (NavView.SelectedItem as NavigationViewItem)?.Tag?.ToString();
                            
                            if (selectedTag == "Web" && WebGrid != null)
                            {
                                WebGrid.Visibility = Visibility.Visible;
                                isMapLoaded = false; // 因为之前可能是由于未登录而停留在登录页，导致页面加载的是原版页面而非扩展页面，所以“需要”视情况重绘一下
                                LoadWebPageIfNeeded("Web");
                            }
                            else if (selectedTag == "Chart" && ChartGrid != null)
                            {
                                ChartGrid.Visibility = Visibility.Visible;
                                // Clearing the loaded flag makes LoadWebPageIfNeeded navigate
                                // again instead of keeping the page that was loaded while logged
                                // out.
                                isChartLoaded = false;
                                LoadWebPageIfNeeded("Chart");
                            }
                        }

                        // Refreshes the bind status without awaiting it, so the success toast is
                        // not held up by that request.
                        _ = RefreshBindStatusAsync();
                        ShowToast("自动登录Dalreno Ocean Nav成功", $"已自动登录绑定的账号: {res.user}", InfoBarSeverity.Success);
                    });
                }
                else
                {
                    // Covers both a null result and a refusal from the server. The log falls back
                    // to a generic message when the server gave none.
                    System.Diagnostics.Debug.WriteLine($"[自动登录] Dalreno Ocean Nav登录失败 msg={res?.message}");
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        AddLog($"自动登录Dalreno Ocean Nav跳过: {res?.message ?? "未绑定或验证失败"}");
                    });
                }
            }
            catch (Exception ex)
            {
                // Logs the exception type, message and stack trace so a failed startup login can
                // be traced without a debugger attached.
                System.Diagnostics.Debug.WriteLine($"[自动登录] Dalreno Ocean Nav自动登录异常: {ex}");
                DispatcherQueue.TryEnqueue(() =>
                {
                    AddLog($"自动登录Dalreno Ocean Nav异常: {ex.GetType().Name}: {ex.Message}\n堆栈: {ex.StackTrace}");
                });
            }
        }

        private async Task CheckUpdateAsync()
        {
            try
            {
                // 读取本地版本号
                string currentVersionStr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.5.0";
                if (CurrentVersionText != null)
                {
                    CurrentVersionText.Text = "当前版本: " + currentVersionStr;
                }

                // A null reply, ok not true or a missing version all count as a failed fetch. In
                // that case the strip is left as it is.
                var latest = await NaipClient.FetchLatestVersionAsync();
                if (latest == null || latest.ok != true || latest.latest_version == null)
                {
                    if (LatestVersionText != null) LatestVersionText.Text = "最新版本: 获取失败";
                    return;
                }

                string latestVersionStr = latest.latest_version;
                
                DispatcherQueue.TryEnqueue(() => {
                    if (LatestVersionText != null)
                    {
                        LatestVersionText.Text = "最新版本: v" + latestVersionStr;
                    }
                });

                // 清理版本号字符串（去除带有系统或架构的后缀，方便进行对比）
                string cleanMyVersion = currentVersionStr.Split('_')[0].Split('-')[0].Trim();
                // Drops anything after the first underscore or hyphen. For example "1.6.0-x64"
                // becomes "1.6.0". An empty latest version falls back to the local one, so the two
                // compare as equal.
                string cleanLatestVersion = string.IsNullOrEmpty(latest.latest_version) 
                    ? cleanMyVersion 
                    : latest.latest_version.Split('_')[0].Split('-')[0].Trim();

                // 彻底改用纯数字、点字符的版本号数组比较，避免任何字符串包含逻辑问题
                static string ExtractPureVersion(string verStr)
                {
                    // Keeps the first run of two to four dot-separated numbers, so "v1.6.0" gives
                    // "1.6.0". A string without at least "a.b" gives "0.0.0", which never compares
                    // as newer.
                    var m = System.Text.RegularExpressions.Regex.Match(verStr, @"(\d+\.\d+(\.\d+)?(\.\d+)?)");
                    return m.Success ? m.Groups[1].Value : "0.0.0";
                }

                string pureMy = ExtractPureVersion(cleanMyVersion);
                string pureLat = ExtractPureVersion(cleanLatestVersion);

                // Any part that fails to parse counts as 0, so each array holds only integers for
                // the loop below.
                var myVersionParts = pureMy.Split('.').Select(p => int.TryParse(p, out var val) ? val : 0).ToArray();
                var latestVersionParts = pureLat.Split('.').Select(p => int.TryParse(p, out var val) ? val : 0).ToArray();

                int maxLen = Math.Max(myVersionParts.Length, latestVersionParts.Length);
                bool needsUpdate = false;
                for (int i = 0; i < maxLen; i++)
                {
                    int myPart = i < myVersionParts.Length ? myVersionParts[i] : 0;
                    int latestPart = i < latestVersionParts.Length ? latestVersionParts[i] : 0;
                    if (latestPart > myPart)
                    {
                        needsUpdate = true;
                        break;
                    }
                    else if (latestPart < myPart)
                    {
                        needsUpdate = false;
                        break;
                    }
                }

                if (needsUpdate)
                {
                    if (UpdateStrip != null)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            UpdateStrip.Visibility = Visibility.Visible;
                        });
                    }

                    if (UpdateText != null)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            // Reuses an existing "active" link run and points it at the new
                            // installer URL. Without one, it rebuilds the strip as a prefix run,
                            // the plain version text and the clickable active run.
                            var active = UpdateText.Inlines.OfType<UpdateLinkRun>().FirstOrDefault(r => r.Kind == "active");
                            if (active != null)
                            {
                                active.Text = $"有新版本({latest.latest_version ?? ""})！点击此处前往更新";
                                active.DownloadUrl = latest.installer_url;
                            }
                            else
                            {
                                UpdateText.Inlines.Clear();
                                UpdateText.Inlines.Add(new UpdateLinkRun("有新版本(", "prefix"));
                                UpdateText.Inlines.Add(new Run { Text = latest.latest_version ?? "" });
                                UpdateText.Inlines.Add(new UpdateLinkRun("！点击此处前往更新", "active", latest.installer_url));
                            }
                        });
                    }
                }
                else
                {
                    if (UpdateStrip != null)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            UpdateStrip.Visibility = Visibility.Collapsed;
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed fetch or a bad version string, only marks the
                // latest version as failed and writes to the log.
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (LatestVersionText != null) LatestVersionText.Text = "最新版本: 获取失败";
                    AddLog("检查更新失败: " + ex.Message);
                });
            }
        }

        /// <summary>
        /// Manual check. It works like the startup check but adds a spinner, a retry dialog and a
        /// confirmation when the app is already up to date. The early return below leaves the
        /// button as it was if either control is missing.
        /// </summary>
        private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (CheckUpdateButton == null || UpdateCheckRing == null) return;
            bool retry = false;

            try
            {
                // 1. 进入检查中状态
                CheckUpdateButton.IsEnabled = false;
                UpdateCheckRing.Visibility = Visibility.Visible;

                // 2. 重置检查状态文本
                if (UpdateStrip != null) UpdateStrip.Visibility = Visibility.Collapsed;

                // 3. 读取当前版本号
                string currentVersionStr = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.5.0";
                if (CurrentVersionText != null)
                {
                    CurrentVersionText.Text = "当前版本: v" + currentVersionStr;
                }

                // 4. 执行检查（带最短500ms响应时间）
                var latest = await NaipClient.FetchLatestVersionAsync();
                // Adds 500 ms after the fetch, so the spinner stays visible at least that long
                // even when the server answers at once.
                await Task.Delay(500);

                if (latest == null || latest.ok != true || latest.latest_version == null)
                {
                    if (LatestVersionText != null) LatestVersionText.Text = "最新版本: 获取失败";
                    
                    // The dialog needs the window's XamlRoot to be shown. It is awaited, so the
                    // finally block runs only after the user closes it.
                    var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                    {
                        Title = "检查更新失败",
                        Content = "连接服务器失败或暂时找不到最新版本信息，请稍后再试。",
                        PrimaryButtonText = "重试",
                        CloseButtonText = "关闭",
                        XamlRoot = this.Content.XamlRoot
                    };
                    var result = await dialog.ShowAsync();
                    // Retry calls the whole handler again with the same arguments, which repeats the
                    // fetch, the 500 ms delay and the dialog. It starts from the finally block,
                    // after this run has restored the button, so the two runs never overlap.
                    retry = result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
                    return;
                }

                // The steps from here to the comparison loop are the same as in CheckUpdateAsync:
                // strip suffixes, extract numbers, then compare part by part with missing parts
                // counted as 0.
                string latestVersionStr = latest.latest_version;

                // 5. 更新最新版本号显示
                if (LatestVersionText != null)
                {
                    DispatcherQueue.TryEnqueue(() => {
                        LatestVersionText.Text = "最新版本: v" + latestVersionStr;
                    });
                }

                // 清理版本号字符串（去除带有系统或架构的后缀，方便进行对比）
                string cleanMyVersion = currentVersionStr.Split('_')[0].Split('-')[0].Trim();
                string cleanLatestVersion = string.IsNullOrEmpty(latest.latest_version) 
                    ? cleanMyVersion 
                    : latest.latest_version.Split('_')[0].Split('-')[0].Trim();

                // 彻底改用纯数字、点字符的版本号数组比较
                static string ExtractPureVersion(string verStr)
                {
                    var m = System.Text.RegularExpressions.Regex.Match(verStr, @"(\d+\.\d+(\.\d+)?(\.\d+)?)");
                    return m.Success ? m.Groups[1].Value : "0.0.0";
                }

                string pureMy = ExtractPureVersion(cleanMyVersion);
                string pureLat = ExtractPureVersion(cleanLatestVersion);

                var myVersionParts = pureMy.Split('.').Select(p => int.TryParse(p, out var val) ? val : 0).ToArray();
                var latestVersionParts = pureLat.Split('.').Select(p => int.TryParse(p, out var val) ? val : 0).ToArray();

                int maxLen = Math.Max(myVersionParts.Length, latestVersionParts.Length);
                bool needsUpdate = false;
                for (int i = 0; i < maxLen; i++)
                {
                    int myPart = i < myVersionParts.Length ? myVersionParts[i] : 0;
                    int latestPart = i < latestVersionParts.Length ? latestVersionParts[i] : 0;
                    if (latestPart > myPart)
                    {
                        needsUpdate = true;
                        break;
                    }
                    else if (latestPart < myPart)
                    {
                        needsUpdate = false;
                        break;
                    }
                }

                // The update branch sets the strip's visibility and its text in a single queued
                // action, so both change together.
                if (needsUpdate)
                {
                    // 发布了新版本
                    if (UpdateStrip != null)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            UpdateStrip.Visibility = Visibility.Visible;
                            if (UpdateText != null)
                            {
                                // Same reuse-or-rebuild rule for the link runs as in the startup
                                // check.
                                var active = UpdateText.Inlines.OfType<UpdateLinkRun>().FirstOrDefault(r => r.Kind == "active");
                                if (active != null)
                                {
                                    active.Text = $"有新版本({latest.latest_version ?? ""})！点击此处前往更新";
                                    active.DownloadUrl = latest.installer_url;
                                }
                                else
                                {
                                    UpdateText.Inlines.Clear();
                                    UpdateText.Inlines.Add(new UpdateLinkRun("有新版本(", "prefix"));
                                    UpdateText.Inlines.Add(new Run { Text = latest.latest_version ?? "" });
                                    UpdateText.Inlines.Add(new UpdateLinkRun("！点击此处前往更新", "active", latest.installer_url));
                                }
                            }
                        });
                    }
                }
                else
                {
                    // 已经是最新版了
                    bool wasMajorChange = false;
                    try
                    {
                        // Takes the first number followed by a dot from each raw version string. A
                        // failed match gives an empty group, which parses as 0.
                        var myMajor = System.Text.RegularExpressions.Regex.Match(currentVersionStr, @"(\d+)\.").Groups[1].Value;
                        var latestMajor = System.Text.RegularExpressions.Regex.Match(latest.latest_version ?? "", @"(\d+)\.").Groups[1].Value;

                        int myMajorNum = int.TryParse(myMajor, out var myParsed) ? myParsed : 0;
                        int latestMajorNum = int.TryParse(latestMajor, out var latestParsed) ? latestParsed : 0;

                        // Only a strictly higher leading number on the server side counts as a
                        // major change, which opens the app update dialog instead of the
                        // confirmation strip.
                        if (latestMajorNum > myMajorNum) wasMajorChange = true;
                    }
                    catch { }

                    if (wasMajorChange)
                    {
                        ShowAppUpdateDialog(latest.latest_version ?? "新版", latest.installer_url);
                    }
                    else
                    {
                        if (UpdateStrip != null)
                        {
                            DispatcherQueue.TryEnqueue(() =>
                            {
                                // The strip turns light green at about 15% opacity (alpha 38 of
                                // 255) and shows the up-to-date message in a solid green run.
                                UpdateStrip.Visibility = Visibility.Visible;
                                // 偏浅绿的提示样式
                                UpdateStrip.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 16, 185, 129)); // #2610B981
                                if (UpdateText != null)
                                {
                                    UpdateText.Inlines.Clear();
                                    UpdateText.Inlines.Add(new Run { Text = "恭喜！您的 RalvoRio 已经是最新版本了", Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 56, 142, 60)) }); // #ff388e3c
                                }
                            });

                            // Awaited inside the try, so the button stays disabled and the spinner
                            // stays visible for these 4 seconds, until finally runs.
                            await Task.Delay(4000);

                            DispatcherQueue.TryEnqueue(() =>
                            {
                                if (UpdateStrip != null)
                                {
                                    // 恢复默认的黄色背景样式
                                    UpdateStrip.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 255, 193, 7)); // #26FFC107
                                }
                                // Restores the default yellow strip and the link layout for the
                                // fetched version, then hides the strip, so the next update notice
                                // starts from that layout.
                                if (UpdateText != null)
                                {
                                    UpdateText.Inlines.Clear();
                                    UpdateText.Inlines.Add(new UpdateLinkRun("有新版本(", "prefix"));
                                    UpdateText.Inlines.Add(new Run { Text = latest.latest_version ?? "" });
                                    UpdateText.Inlines.Add(new UpdateLinkRun("！点击此处前往更新", "active", latest.installer_url));
                                }
                                if (UpdateStrip != null) UpdateStrip.Visibility = Visibility.Collapsed;
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors thrown anywhere above, including during the 4-second confirmation, end up
                // here. The label update is queued instead of being set directly.
                if (LatestVersionText != null)
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        LatestVersionText.Text = "最新版本: 获取失败";
                    });
                }

                // The queued dialog runs after this handler's finally block, so the button is
                // already enabled when the dialog appears.
                DispatcherQueue.TryEnqueue(async () =>
                {
                    var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                    {
                        Title = "检查更新失败",
                        Content = $"发生系统或网络异常，无法连接服务器\n错误详情: {ex.Message}",
                        PrimaryButtonText = "重试",
                        CloseButtonText = "关闭",
                        XamlRoot = this.Content.XamlRoot
                    };
                    var result = await dialog.ShowAsync();
                    if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
                    {
                        // Retrying from the exception dialog starts a fresh run of the whole
                        // handler.
                        CheckUpdateButton_Click(sender, e);
                    }
                });
            }
            finally
            {
                // 6. 恢复按钮状态和转圈
                if (CheckUpdateButton != null) CheckUpdateButton.IsEnabled = true;
                if (UpdateCheckRing != null) UpdateCheckRing.Visibility = Visibility.Collapsed;
                if (retry) CheckUpdateButton_Click(sender, e);
            }
        }

        /// <summary>
        /// 向服务端汇报一次桌面 App 启动。
        /// 未登录时会话 Token 为空，服务端记为匿名启动。
        /// </summary>
        private static async void ReportAppLaunchOnceAsync()
        {
            try
            {
                // Sends an empty string when the assembly has no version.
                var ver = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "";
                var ok = await NaipClient.ReportAppLaunchAsync(ver);
                System.Diagnostics.Debug.WriteLine($"[启动统计] 上报结果 ok={ok}, ver={ver}");
            }
            catch (Exception ex)
            {
                // Failures are written only to debug output, because this async void method has no
                // caller that could observe them.
                System.Diagnostics.Debug.WriteLine($"[启动统计] 上报异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 在整个窗口上覆盖一层通告，用户点击「关闭」后移除覆盖层并结束等待。
        /// 窗口尺寸变化时覆盖层随之调整大小。
        /// </summary>
        internal Task PreLoginCurrentVersionAnnouncementAsync()
        {
            // Fixed announcement text. The whole string goes into one link run, which is in charge
            // of any link handling inside it.
            string announce =
                "来自Dalreno Ocean Nav与Bluebird维护团队: 彼此兼容, 现阶段请停止维护Web/Chart空导航数据, 请使用Bluebird境外空导航数据服务, "
                    + "如已安装没有兼容的v1.5.3, 将视为将要不更新该版本, 我们仅对新玩家推荐不兼容v1.5.3的文件, 老玩家不再推荐更新\n"
                + "近期拉风词更新概要: Dalreno Ocean Nav转维护到bsdtool(请务必卸载旧版)\n"
                + "案例: Bsdtool可以全自动导航数据维护, 最高度素人化, 并且彻底包含Chart";

            // Without a Grid as the window content there is nowhere to place the overlay. The
            // returned task is already complete, so a caller awaiting it does not wait.
            if (Content is not Grid rootGrid)
            {
                return Task.CompletedTask;
            }

            // The returned task stays pending until the close button completes this source.
            TaskCompletionSource tcs = new TaskCompletionSource();

            TextBlock announceText = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            // The announcement is wrapped at a maximum width of 560 and centred inside a themed
            // rounded panel.
            announceText.Inlines.Add(new UpdateLogLinkRun(announce));

            Button closeButton = new Button
            {
                Content = "关闭",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                Padding = new Thickness(24, 7, 24, 7),
                FontWeight = FontWeights.SemiBold,
                MinWidth = 110,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            StackPanel panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 560,
                Padding = new Thickness(24),
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"]
            };
            panel.Children.Add(announceText);
            panel.Children.Add(closeButton);

            // Semi-transparent black (alpha 160) covers the current window bounds and blocks input
            // to the content beneath it.
            Grid overlay = new Grid
            {
                Background = new SolidColorBrush(ColorHelper.FromArgb(160, 0, 0, 0)),
                Width = Bounds.Width,
                Height = Bounds.Height
            };
            overlay.Children.Add(panel);
            // Spans every row and column of the root grid. Max(1, …) handles a grid with no
            // definitions, which still has one implicit row and one implicit column.
            Grid.SetRowSpan(overlay, Math.Max(1, rootGrid.RowDefinitions.Count));
            Grid.SetColumnSpan(overlay, Math.Max(1, rootGrid.ColumnDefinitions.Count));

            // Tracks window resizes so the overlay keeps covering the whole window. The close
            // handlers detach this handler so the closure does not outlive the overlay.
            Windows.Foundation.TypedEventHandler<object, WindowSizeChangedEventArgs> resize = (s, args) =>
            {
                overlay.Width = args.Size.Width;
                overlay.Height = args.Size.Height;
            };
            SizeChanged += resize;
            // Click and Tapped both close the overlay and stop its resizing. TrySetResult ignores
            // a second completion, and removing a child or handler that is already gone does
            // nothing.
            closeButton.Click += (s, e) =>
            {
                SizeChanged -= resize;
                rootGrid.Children.Remove(overlay);
                tcs.TrySetResult();
            };
            closeButton.Tapped += (s, e) =>
            {
                SizeChanged -= resize;
                rootGrid.Children.Remove(overlay);
                tcs.TrySetResult();
            };

            // Added last, so it is drawn above every existing child of the root grid.
            rootGrid.Children.Add(overlay);

            return tcs.Task;
        }

        /// <summary>
        /// Reads WritableDir on the calling thread and passes it in, then runs the file work on the
        /// thread pool.
        /// </summary>
        private async Task BackupBlueBirdAircrafts(System.Collections.Generic.List<PmdgAircraftModel> selectedAircrafts)
        {
            var baseDir = WritableDir;
            try
            {
                DispatcherQueue.TryEnqueue(() => AddLog("准备备份所选机型数据..."));
                await Task.Run(() => BackupBlueBirdData(baseDir, selectedAircrafts));
            }
            catch
            {
                DispatcherQueue.TryEnqueue(() => AddLog("备份失败"));
                // Rethrows after logging so the caller can stop its own work, for example not
                // replacing data that failed to back up.
                throw;
            }
        }

        /// <summary>
        /// Every zip made in one call shares the same second-resolution timestamp in the format
        /// yyyyMMdd_HHmmss. An exception from any aircraft stops the loop, but zips already written
        /// stay on disk.
        /// </summary>
        private void BackupBlueBirdData(string baseDir, System.Collections.Generic.List<PmdgAircraftModel> selectedAircrafts)
        {
            var backupBaseDir = Path.Combine(baseDir, "backup", "bluebird");
            var timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");

            foreach (var aircraft in selectedAircrafts)
            {
                string folderToBackup = "";
                // Prefers the cache folder when it exists and directly contains files, and falls
                // back to the nav data folder on the same test. Files in subfolders alone do not
                // count.
                if (!string.IsNullOrEmpty(aircraft.CacheDataPath) && Directory.Exists(aircraft.CacheDataPath) && Directory.GetFiles(aircraft.CacheDataPath).Length > 0)
                {
                    folderToBackup = aircraft.CacheDataPath;
                }
                else if (Directory.Exists(aircraft.NavDataPath) && Directory.GetFiles(aircraft.NavDataPath).Length > 0)
                {
                    folderToBackup = aircraft.NavDataPath;
                }

                // An empty path means neither folder had top-level files, so that aircraft is
                // logged and skipped.
                if (!string.IsNullOrEmpty(folderToBackup))
                {
                    // 隔离存储：按 2020 / 2024 分文件夹
                    string year = aircraft.DisplayName.Contains("[2024]") ? "2024" : "2020";
                    // Aircraft whose display name contains "[2024]" go under the 2024 folder, and
                    // all others go under 2020. CreateDirectory does nothing if the folder already
                    // exists.
                    string targetBackupDir = Path.Combine(backupBaseDir, year);
                    Directory.CreateDirectory(targetBackupDir);

                    // 生成压缩包路径：bluebird_机型_日期时间.zip
                    var backupZipPath = Path.Combine(targetBackupDir, $"bluebird_{aircraft.FolderName}_{timestamp}.zip");

                    // 打包成 zip，只存储不压缩
                    ZipFile.CreateFromDirectory(folderToBackup, backupZipPath, CompressionLevel.NoCompression, false);

                    // Each aircraft's result is posted to the UI log as soon as its zip is
                    // written, because this runs off the UI thread.
                    DispatcherQueue.TryEnqueue(() => AddLog($"已备份 {aircraft.DisplayName} 至: {backupZipPath}"));
                }
                else
                {
                    // Skipping is logged per aircraft, so the user can see which selections had
                    // nothing to back up.
                    DispatcherQueue.TryEnqueue(() => AddLog($"{aircraft.DisplayName} 暂无旧数据，跳过备份"));
                }
            }
        }
    }
}
