/*
 * Sets up the three embedded WebView2 browsers and deletes navigation data for aircraft selected
 * in the iFly and iniBuilds lists. InitializeWebViews points the browser cache at a writable
 * folder and creates each browser core. It attaches the shared dialog and navigation handlers,
 * copies a saved session cookie into MyWebView and ChartWebView, and then marks the views ready
 * and starts follow-up work. The two delete handlers share the isOperationRunning flag with other
 * operations, ask for confirmation, and remove each selected aircraft's folders. Each aircraft is
 * handled in its own try/catch, and the list is rescanned afterwards.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        #region 网页视图初始化
        private async void InitializeWebViews()
        {
            // This variable must be set before the first EnsureCoreWebView2Async call, because the
            // WebView2 environment reads it when it is created. Setting it later would leave the
            // cache in the default location.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", Path.Combine(MainWindow.WritableDir, "WebView2Cache"));

            // CoreWebView2 stays null until this await completes, so every CoreWebView2 event
            // hookup below has to come after it.
            await MyWebView.EnsureCoreWebView2Async();
            await ChartWebView.EnsureCoreWebView2Async();

            // MyWebView and ChartWebView share the same core-level handlers. MetarWebView gets
            // only the dialog handler and no core-level NavigationStarting.
            MyWebView.CoreWebView2.ScriptDialogOpening += CoreWebView2_ScriptDialogOpening;
            ChartWebView.CoreWebView2.ScriptDialogOpening += CoreWebView2_ScriptDialogOpening;
            MyWebView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            ChartWebView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            ConfigureWebView(MyWebView);
            ConfigureWebView(ChartWebView);
            ApplyChartShareSetting(MyWebView); // 启动时应用保存的「同步航图与行程图」设置

            // These are control-level events, separate from the core-level NavigationStarting
            // attached above, so both handlers run on each navigation of these two views.
            MyWebView.NavigationStarting += MyWebView_NavigationStarting;
            MyWebView.NavigationCompleted += MyWebView_NavigationCompleted;
            ChartWebView.NavigationStarting += ChartWebView_NavigationStarting;
            ChartWebView.NavigationCompleted += ChartWebView_NavigationCompleted;

            await MetarWebView.EnsureCoreWebView2Async();

            MetarWebView.CoreWebView2.ScriptDialogOpening += CoreWebView2_ScriptDialogOpening;
            ConfigureWebView(MetarWebView);
            MetarWebView.NavigationStarting += MetarWebView_NavigationStarting;
            MetarWebView.NavigationCompleted += MetarWebView_NavigationCompleted;

            LoadSavedCredentials();
            // Session restore depends on isWebLoggedIn as it stands right after
            // LoadSavedCredentials.
            if (isWebLoggedIn)
            {
                // 恢复已保存的登录会话
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Dalreno Ocean\\Navdata_Updater"))
                {
                    // A missing registry key or value gives an empty string, which skips cookie
                    // injection entirely.
                    string session = key?.GetValue("SavedSession")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(session))
                    {
                        // Each view builds its cookie from its own CookieManager with the same
                        // name, value and domain. The path "/" makes the cookie apply to the whole
                        // site.
                        CoreWebView2Cookie myCookie = MyWebView.CoreWebView2.CookieManager.CreateCookie("PHPSESSID", session, "navportal.example", "/");
                        MyWebView.CoreWebView2.CookieManager.AddOrUpdateCookie(myCookie);
                        CoreWebView2Cookie chartCookie = ChartWebView.CoreWebView2.CookieManager.CreateCookie("PHPSESSID", session, "navportal.example", "/");
                        ChartWebView.CoreWebView2.CookieManager.AddOrUpdateCookie(chartCookie);
                    }
                }
            }

            // The flag is set only after all three cores exist and the cookies are added. The
            // Task.Run result is discarded, so exceptions inside RunAfterWebViewReadyAsync are not
            // observed here.
            isWebViewReady = true;
            _ = Task.Run(RunAfterWebViewReadyAsync);
        }
        #endregion

        #region 机模数据删除
        private async void HomePage_DeleteIflyAircraftClick(object sender, RoutedEventArgs e)
        {
            // Returns silently while another operation holds the shared flag.
            if (isOperationRunning) return;

            // If the list view is null, selected becomes null and is handled by the check below.
            List<PmdgAircraftModel> selected = IflyAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
            if (selected == null || selected.Count == 0)
            {
                ShowToast("提示", "请先勾选要删除数据的机模", InfoBarSeverity.Warning);
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "确认删除",
                Content = $"即将删除选中的 {selected.Count} 个 iFly 机模的导航数据和缓存，此操作不可撤销\n\n确定要继续吗？",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.Content.XamlRoot
            };
            // The flag is raised only after confirmation, so cancelling leaves other operations
            // unblocked.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            isOperationRunning = true;
            int deletedCount = 0;
            foreach (PmdgAircraftModel aircraft in selected)
            {
                try
                {
                    // Deletion is recursive. NavDataPath is only tested with Directory.Exists,
                    // while CacheDataPath is also skipped when empty.
                    if (Directory.Exists(aircraft.NavDataPath))
                    {
                        Directory.Delete(aircraft.NavDataPath, true);
                        AddLog("已删除 " + aircraft.DisplayName + " 的导航数据: " + aircraft.NavDataPath);
                    }
                    if (!string.IsNullOrEmpty(aircraft.CacheDataPath) && Directory.Exists(aircraft.CacheDataPath))
                    {
                        Directory.Delete(aircraft.CacheDataPath, true);
                        AddLog("已删除 " + aircraft.DisplayName + " 的缓存: " + aircraft.CacheDataPath);
                    }
                    // Counts every aircraft that raised no exception, including ones whose folders
                    // did not exist. For example, with 3 selected and one throwing, the count is
                    // 2.
                    deletedCount++;
                }
                catch (Exception ex)
                {
                    AddLog("删除 " + aircraft.DisplayName + " 失败: " + ex.Message);
                }
            }
            isOperationRunning = false;

            // This toast is shown whatever the count; per-aircraft failures appear only in the
            // log.
            ShowToast("删除完成", $"已成功删除 {deletedCount} 个机模的数据", InfoBarSeverity.Success);

            string currentPath = IflyPath?.Text ?? "";
            if (!string.IsNullOrEmpty(currentPath))
            {
                // Rescanning rebuilds the list from the path box; it is skipped when the box is
                // empty.
                ScanIflyAircrafts(currentPath);
            }
        }

        /// <summary>
        /// Same flow as the iFly handler, but it reads IniAircraftListView and rescans from
        /// IniCurrentPath.
        /// </summary>
        private async void HomePage_DeleteIniAircraftClick(object sender, RoutedEventArgs e)
        {
            if (isOperationRunning) return;

            List<PmdgAircraftModel> selected = IniAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
            if (selected == null || selected.Count == 0)
            {
                ShowToast("提示", "请先勾选要删除数据的机模", InfoBarSeverity.Warning);
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "确认删除",
                Content = $"即将删除选中的 {selected.Count} 个 iniBuilds 机模的导航数据和缓存，此操作不可撤销\n\n确定要继续吗？",
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.Content.XamlRoot
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            isOperationRunning = true;
            int deletedCount = 0;
            foreach (PmdgAircraftModel aircraft in selected)
            {
                try
                {
                    if (Directory.Exists(aircraft.NavDataPath))
                    {
                        Directory.Delete(aircraft.NavDataPath, true);
                        AddLog("已删除 " + aircraft.DisplayName + " 的导航数据: " + aircraft.NavDataPath);
                    }
                    // The cache folder is removed only when a path is set, the same rule as the
                    // iFly handler.
                    if (!string.IsNullOrEmpty(aircraft.CacheDataPath) && Directory.Exists(aircraft.CacheDataPath))
                    {
                        Directory.Delete(aircraft.CacheDataPath, true);
                        AddLog("已删除 " + aircraft.DisplayName + " 的缓存: " + aircraft.CacheDataPath);
                    }
                    deletedCount++;
                }
                catch (Exception ex)
                {
                    AddLog("删除 " + aircraft.DisplayName + " 失败: " + ex.Message);
                }
            }
            isOperationRunning = false;

            ShowToast("删除完成", $"已成功删除 {deletedCount} 个机模的数据", InfoBarSeverity.Success);

            // IniCurrentPath, not IflyPath, supplies the folder to rescan.
            string currentPath = IniCurrentPath?.Text ?? "";
            if (!string.IsNullOrEmpty(currentPath))
            {
                ScanIniAircrafts(currentPath);
            }
        }
        #endregion
    }
}
