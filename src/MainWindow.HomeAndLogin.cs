/*
 * Handles moving from the home page to the map, chart, weather and nav-data panels, the app-level
 * login and logout, and the theme, layout and mirror settings of the main window. NavigateFromHome
 * checks that the server config is loaded and the feature isn't disabled. It then hides the home
 * grid and either shows the web-login overlay or resumes the target WebView and suspends the
 * others before loading the page once through LoadWebPageIfNeeded. DoAppLogin_Click admits only
 * accounts whose VIP level parses to 2 or more, writes login choices to the current user's
 * registry key, fills the profile panel and starts web login and config fetch. AppLogout_Click
 * undoes that state and clears the loaded flags so pages reload after the next login.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage;
using WinRT.Interop;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The checks run in a fixed order: config loaded, then feature disabled, then menu
        /// selection, then web login. A refused map or chart request returns before HomeGrid is
        /// collapsed, so the home page stays put. For example, tag "Chart" with isConfigLoaded true
        /// and isChartDisabled true only shows the warning toast with chartDisableMsg.
        /// </summary>
        private void NavigateFromHome(string tag)
        {
            if (tag == "Web" || tag == "Chart")
            {
                if (!isConfigLoaded)
                {
                    ShowToast("请稍候", "正在同步服务器状态，请稍后再试", InfoBarSeverity.Informational);
                    return;
                }
                if (tag == "Web" && isEmapDisabled)
                {
                    ShowToast("eMAP 暂不可用", emapDisableMsg, InfoBarSeverity.Warning);
                    return;
                }
                if (tag == "Chart" && isChartDisabled)
                {
                    ShowToast("航图暂不可用", chartDisableMsg, InfoBarSeverity.Warning);
                    return;
                }
            }

            if (HomeGrid != null) HomeGrid.Visibility = Visibility.Collapsed;

            // Only top-level MenuItems are searched by their Tag string. For a tag with no
            // matching item, FirstOrDefault returns null and the current selection is left
            // unchanged.
            var item = NavView.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(i => i.Tag?.ToString() == tag);
            if (item != null) NavView.SelectedItem = item;

            // 网页账号校验
            if (tag == "Web" || tag == "Chart")
            {
                // Returning here skips the WebView resume and the page load, so the target grid
                // stays collapsed behind the overlay. HomeGrid is already hidden and the menu item
                // already selected at this point, which is why CancelWebLogin_Click restores both.
                if (!isWebLoggedIn)
                {
                    if (NativeLoginGrid != null) NativeLoginGrid.Visibility = Visibility.Visible;
                    return;
                }
            }

            // --- 挂起非当前页面的 WebView 引擎 ---
            try
            {
                // Only the WebView that belongs to the target tag is resumed and the other two are
                // asked to suspend. Any other tag, such as "NavData", suspends all three. The
                // empty catch keeps a throwing resume or suspend call from stopping the panel
                // switch below.
                if (tag == "Web")
                {
                    if (MyWebView?.CoreWebView2 != null) MyWebView.CoreWebView2.Resume();
                    if (ChartWebView?.CoreWebView2 != null) ChartWebView.CoreWebView2.TrySuspendAsync();
                    if (MetarWebView?.CoreWebView2 != null) MetarWebView.CoreWebView2.TrySuspendAsync();
                }
                else if (tag == "Chart")
                {
                    if (ChartWebView?.CoreWebView2 != null) ChartWebView.CoreWebView2.Resume();
                    if (MyWebView?.CoreWebView2 != null) MyWebView.CoreWebView2.TrySuspendAsync();
                    if (MetarWebView?.CoreWebView2 != null) MetarWebView.CoreWebView2.TrySuspendAsync();
                }
                else if (tag == "Metar")
                {
                    if (MetarWebView?.CoreWebView2 != null) MetarWebView.CoreWebView2.Resume();
                    if (MyWebView?.CoreWebView2 != null) MyWebView.CoreWebView2.TrySuspendAsync();
                    if (ChartWebView?.CoreWebView2 != null) ChartWebView.CoreWebView2.TrySuspendAsync();
                }
                else
                {
                    if (MyWebView?.CoreWebView2 != null) MyWebView.CoreWebView2.TrySuspendAsync();
                    if (ChartWebView?.CoreWebView2 != null) ChartWebView.CoreWebView2.TrySuspendAsync();
                    if (MetarWebView?.CoreWebView2 != null) MetarWebView.CoreWebView2.TrySuspendAsync();
                }
            }
            catch { }

            // 切换面板可见性与懒加载
            if (tag == "Web" && WebGrid != null)
            {
                // This method only makes the target grid visible. The only grid it collapses is
                // HomeGrid.
                WebGrid.Visibility = Visibility.Visible;
                LoadWebPageIfNeeded("Web");
            }
            if (tag == "Chart" && ChartGrid != null)
            {
                ChartGrid.Visibility = Visibility.Visible;
                LoadWebPageIfNeeded("Chart");
            }
            if (tag == "Metar" && MetarGrid != null)
            {
                MetarGrid.Visibility = Visibility.Visible;
                LoadWebPageIfNeeded("Metar");
            }
            // The nav-data panel has no WebView, so it is only shown and nothing is lazily loaded.
            if (tag == "NavData" && NavDataGrid != null) NavDataGrid.Visibility = Visibility.Visible;

            NavView.IsPaneOpen = false;

            // 稍后再收起一次侧边栏，避免布局刷新后重新展开
            Task.Run(async () =>
            {
                // The delay runs on a thread-pool thread, so the second close is queued back
                // through DispatcherQueue because UI properties can only be set on the UI thread.
                await Task.Delay(50);
                DispatcherQueue.TryEnqueue(() => NavView.IsPaneOpen = false);
            });
        }

        /// <summary>
        /// Declared async void, so callers can't await it or see its exceptions; failures inside
        /// the try are only logged. The scale stays at 3.0 for 100 ms before dynamicScale is
        /// restored, and the JavaScript then fires a window resize event 50 ms later inside the
        /// page.
        /// </summary>
        private async void FixWebViewRenderIssue(WebView2 webView)
        {
            // 通过先改 3.0 再改回真实值，强制触发重新绘制
            try
            {
                // Step 1: 暂时设为与渲染线程不一致的缩放值，强制触发渲染刷新
                webView.RasterizationScale = 3.0;
                await Task.Delay(100);
                // Step 2: 恢复真实缩放值，强制重建合成层
                webView.RasterizationScale = this.dynamicScale;

                // Step 3: 双重保险，补发 CSS 复位指令
                if (webView.CoreWebView2 != null)
                {
                    // ExecuteScriptAsync completes once the script has run, which only schedules
                    // the timer, so the resize event itself happens after this await returns.
                    await webView.CoreWebView2.ExecuteScriptAsync("setTimeout(() => { window.dispatchEvent(new Event('resize')); }, 50);");
                }
            }
            catch (Exception ex)
            {
                AddLog("WebView2 渲染刷新失败：" + ex.Message);
            }
        }

        // 通用的加载判断逻辑
        private void LoadWebPageIfNeeded(string tag)
        {
            // Each page has its own flag, so Source is set at most once until the flag is cleared.
            // AppLogout_Click resets isMapLoaded and isChartLoaded. Tag "Web" uses isMapLoaded,
            // and a tag that matches no branch does nothing.
            if (tag == "Web" && !isMapLoaded)
            {
                MyWebView.Source = new Uri("https://naip.oceannav.example/map/index.php");
                isMapLoaded = true;
            }
            else if (tag == "Chart" && !isChartLoaded)
            {
                ChartWebView.Source = new Uri("https://naip.oceannav.example/efbcharts.php");
                isChartLoaded = true;
            }
            else if (tag == "SimBrief" && !isSimBriefLoaded)
            {
                SimBriefWebView.Source = new Uri("https://dispatch.simbrief.com/");
                isSimBriefLoaded = true;
            }
            else if (tag == "Metar" && !isMetarLoaded)
            {
                MetarWebView.Source = new Uri("https://naip.oceannav.example/weather/weather_online.html");
                isMetarLoaded = true;
            }
        }

        // --- 厂商图标控制逻辑 ---
        private void UpdateVendorIcons()
        {
            // 判定当前是否处于夜间模式
            bool isDarkMode = (this.Content as FrameworkElement)?.ActualTheme == ElementTheme.Dark;

            // 映射路径
            string iniPath = isDarkMode ? "ms-appx:///Assets/inibuilds_night.png" : "ms-appx:///Assets/inibuilds_day.png";
            // ActualTheme resolves a Default request to the theme actually in effect. If Content
            // isn't a FrameworkElement, the comparison is false and the day images are used.
            string aerosoftPath = isDarkMode ? "ms-appx:///Assets/aerosoft_night.png" : "ms-appx:///Assets/aerosoft_day.png";

            // 更新左侧导航栏
            if (IniNavIcon != null) IniNavIcon.Source = new BitmapImage(new Uri(iniPath));
            // The navigation icons and the card icons each get their own BitmapImage. The null
            // checks let this run before any of these elements exist.
            if (AerosoftNavIcon != null) AerosoftNavIcon.Source = new BitmapImage(new Uri(aerosoftPath));

            // 更新首页卡片图标
            if (IniCardIcon != null) IniCardIcon.Source = new BitmapImage(new Uri(iniPath));
            if (AerosoftCardIcon != null) AerosoftCardIcon.Source = new BitmapImage(new Uri(aerosoftPath));
        }

        /// <summary>
        /// "Light" and "Dark" force a theme, and any other value, including null, follows the app
        /// default. Nothing happens if the window content isn't a FrameworkElement. The element
        /// theme is set first, then the title bar is switched separately through the DWM attribute,
        /// because RequestedTheme doesn't recolour the native caption.
        /// </summary>
        private void ApplyTheme(string theme)
        {
            if (this.Content is FrameworkElement fe)
            {
                ElementTheme newTheme = ElementTheme.Default;
                bool useDarkTitleBar = false;

                if (theme == "Light")
                {
                    newTheme = ElementTheme.Light;
                    useDarkTitleBar = false;
                }
                else if (theme == "Dark")
                {
                    newTheme = ElementTheme.Dark;
                    useDarkTitleBar = true;
                }
                else
                {
                    newTheme = ElementTheme.Default;
                    // In the follow-default case, the title bar matches
                    // Application.Current.RequestedTheme as read at this call. Nothing here
                    // updates it if that theme changes later.
                    useDarkTitleBar = Microsoft.UI.Xaml.Application.Current.RequestedTheme == ApplicationTheme.Dark;
                }

                fe.RequestedTheme = newTheme;

                try
                {
                    IntPtr hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                    int useImmersiveDarkModeValue = useDarkTitleBar ? 1 : 0;
                    // The size argument 4 is the byte size of the int passed by ref, holding 1 for
                    // a dark title bar and 0 for light. A failure in the interop call is
                    // swallowed, so the element theme set above still applies.
                    DwmSetWindowAttribute(hWnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useImmersiveDarkModeValue, 4);
                }
                catch { }
            }
        }

        /// <summary>
        /// The settings are saved even when the selected item has no Tag and no theme was applied.
        /// </summary>
        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = ThemeComboBox.SelectedItem as ComboBoxItem;
            if (item != null && item.Tag != null)
            {
                ApplyTheme(item.Tag.ToString());
            }
            SaveAllSettings(false);
        }

        /// <summary>
        /// The button stays disabled for the whole request, and the finally block re-enables it on
        /// every path, including exceptions.
        /// </summary>
        private async void DoAppLogin_Click(object sender, RoutedEventArgs e)
        {
            AppLoginBtn.IsEnabled = false;
            AppLoginErrorText.Text = "正在登录";
            try
            {
                var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("username", AppUsernameBox.Text), new KeyValuePair<string, string>("password", AppPasswordBox.Password) });
                var response = await httpClient.PostAsync("https://www.oceannav.example/login-api.php", content);
                var json = await response.Content.ReadAsStringAsync();
                // A body that isn't valid JSON throws here and is reported by the general catch as
                // a network error.
                var result = System.Text.Json.JsonSerializer.Deserialize(json, AppJsonSerializerContext.Default.WpLoginResponse);

                // A login only counts when the success flag is true and data is present. Otherwise
                // the server's error text is shown, or the parse-failure text if that is null.
                if (result != null && result.success && result.data != null)
                {
                    // 1. 先判断权限等级（前置判断）
                    bool isVipOk = int.TryParse(result.data.vip_level, out int vipNum) && vipNum >= 2;

                    // vip_level must parse as an integer of at least 2. "2" passes and "1" fails.
                    // A non-numeric value fails TryParse, leaving vipNum at 0, so the denial
                    // message names it as the level-0 identity.
                    if (isVipOk)
                    { 
                        // --- 权限合法：一次性完成所有操作 ---

                        // A. 保存账户信息到安全存储
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Dalreno Ocean\Navdata_Updater"))
                        {
                            // With remember-me on, the username, the protected password (an empty
                            // string if ProtectPassword returns null) and the flag 1 are stored.
                            // With it off, both values are deleted without throwing if absent and
                            // the flag becomes 0. CreateSubKey opens the key or creates it, and
                            // the auto-login flag is written in both cases.
                            if (AppRememberMeCheck.IsChecked == true)
                            {
                                key.SetValue("AppUsername", AppUsernameBox.Text);
                                key.SetValue("AppPassword", ProtectPassword(AppPasswordBox.Password) ?? "");
                                key.SetValue("AppRememberMe", 1);
                            }
                            else
                            {
                                key.DeleteValue("AppUsername", false);
                                key.DeleteValue("AppPassword", false);
                                key.SetValue("AppRememberMe", 0);
                            }
                            key.SetValue("AppAutoLogin", (AppAutoLoginCheck.IsChecked == true ? 1 : 0));
                        }

                        // B. 切换界面显示
                        AppLoginErrorText.Text = "";
                        // The login grid is hidden before NavView is shown, so the two never
                        // appear together.
                        AppLoginGrid.Visibility = Visibility.Collapsed;
                        NavView.Visibility = Visibility.Visible;

                        // Closing the pane is queued rather than done inline, so it runs on a
                        // later dispatcher pass after NavView has become visible. It only applies
                        // in Left mode.
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            if (NavView.PaneDisplayMode == NavigationViewPaneDisplayMode.Left)
                                NavView.IsPaneOpen = false;
                        });

                        // C. 填充 UI 个人信息
                        UserNicknameText.Text = result.data.nickname ?? "未知用户";
                        // This name table is separate from the gate above, so an admitted level
                        // such as "3" still shows the unknown label.
                        string levelName = result.data.vip_level switch { "0" => "普通用户", "1" => "黄金会员", "2" => "钻石会员", _ => "未知身份" };
                        UserVipText.Text = "当前身份: " + levelName;

                        // When both names are null, " " trims to empty and the row is hidden. When
                        // only one is present, the trim leaves just that name.
                        string fullName = (result.data.first_name + " " + result.data.last_name).Trim();
                        if (!string.IsNullOrWhiteSpace(fullName)) { UserFullNameText.Text = fullName; UserFullNameRow.Visibility = Visibility.Visible; }
                        else { UserFullNameRow.Visibility = Visibility.Collapsed; }

                        // Each optional profile field shows its row only for non-blank values and
                        // collapses it otherwise, so a row filled by an earlier login doesn't stay
                        // visible.
                        if (!string.IsNullOrWhiteSpace(result.data.level)) { UserLevelText.Text = result.data.level; UserLevelRow.Visibility = Visibility.Visible; }
                        else { UserLevelRow.Visibility = Visibility.Collapsed; }

                        if (!string.IsNullOrWhiteSpace(result.data.vip_exp_date)) { UserVipExpText.Text = result.data.vip_exp_date; UserVipExpRow.Visibility = Visibility.Visible; }
                        else { UserVipExpRow.Visibility = Visibility.Collapsed; }

                        if (!string.IsNullOrWhiteSpace(result.data.description)) { UserDescText.Text = result.data.description; UserDescRow.Visibility = Visibility.Visible; }
                        else { UserDescRow.Visibility = Visibility.Collapsed; }

                        if (!string.IsNullOrWhiteSpace(result.data.custom_avatar))
                        {
                            // A malformed avatar URI throws from the Uri constructor and is
                            // ignored. A blank avatar value leaves the previous picture in place.
                            try { UserAvatar.ProfilePicture = new BitmapImage(new Uri(result.data.custom_avatar)); } catch { }
                        }

                        if (!string.IsNullOrWhiteSpace(result.data.user_login)) { UserLoginText.Text = result.data.user_login; UserLoginRow.Visibility = Visibility.Visible; }
                        else { UserLoginRow.Visibility = Visibility.Collapsed; }

                        if (!string.IsNullOrWhiteSpace(result.data.user_email)) { UserEmailText.Text = result.data.user_email; UserEmailRow.Visibility = Visibility.Visible; }
                        else { UserEmailRow.Visibility = Visibility.Collapsed; }

                        if (!string.IsNullOrWhiteSpace(result.data.user_registered)) { UserRegDateText.Text = result.data.user_registered; UserRegDateRow.Visibility = Visibility.Visible; }
                        else { UserRegDateRow.Visibility = Visibility.Collapsed; }

                        // D. 同步网页账号
                        // 优先使用后端返回的邮箱，如果没有则退化到使用登录框输入的内容
                        string wpMail = result.data.user_email ?? AppUsernameBox.Text;
                        // The null-coalescing fallback only applies when user_email is null; an
                        // empty string is passed as is. This call and FetchAppConfigAsync are
                        // started without await, so the toast appears before either finishes.
                        // Until isConfigLoaded is true, NavigateFromHome refuses the map and chart
                        // pages.
                        TryAutoWebLoginAsync(wpMail, AppPasswordBox.Password);

                        ShowToast("登录成功", $"欢迎回来，{result.data.nickname ?? "未知用户"}！", InfoBarSeverity.Success);

                        // E. 获取 eMAP 等系统的可用性闸门状态
                        FetchAppConfigAsync();
                    }
                    else
                    {
                        // 权限不足：不修改登录界面的任何状态
                        string levelName = vipNum switch { 0 => "普通用户", 1 => "黄金会员", _ => $"未知等级 ({vipNum})" };
                        // A denied account gets nothing saved and no interface change except this
                        // message. Levels 0 and 1 are named, and any other value is shown with its
                        // number, for example "(5)" when the level is 5.
                        AppLoginErrorText.Text = $"权限不足：当前账号身份为{levelName}，需要钻石会员及以上才能使用本程序";
                    }
                }
                else
                {
                    AppLoginErrorText.Text = result?.error ?? "数据解析失败";
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.InnerException is System.Security.Authentication.AuthenticationException)
            {
                // The filter sends only failures whose inner exception is an
                // AuthenticationException, that is a failed TLS certificate check, to this branch.
                // Other HttpRequestExceptions fall through to the general catch.
                AppLoginErrorText.Text = "安全警告：检测到证书异常，请关闭代理软件后重试";
                AddLog("拦截了一次连接: " + httpEx.Message);
            }
            catch (Exception ex)
            {
                AppLoginErrorText.Text = "网络连接异常: " + ex.Message;
            }
            finally
            {
                AppLoginBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// This reverses what NavigateFromHome did before it showed the overlay. It requires
        /// NavView.MenuItems to have at least one item, because indexing an empty collection
        /// throws.
        /// </summary>
        private void CancelWebLogin_Click(object sender, RoutedEventArgs e)
        {
            // 隐藏登录界面
            if (NativeLoginGrid != null) NativeLoginGrid.Visibility = Visibility.Collapsed;

            // 切回首页
            if (HomeGrid != null)
            {
                HomeGrid.Visibility = Visibility.Visible;
            }
            NavView.SelectedItem = NavView.MenuItems[0];
        }

        /// <summary>
        /// Logout only turns off auto-login and removes SavedSession. The remembered username and
        /// password values stay in the registry.
        /// </summary>
        private void AppLogout_Click(object sender, RoutedEventArgs e)
        {
            // 1. 界面切换
            NavView.Visibility = Visibility.Collapsed;
            AppLoginGrid.Visibility = Visibility.Visible;
            AppLoginErrorText.Text = "已退出登录";
            AppAutoLoginCheck.IsChecked = false;

            // 2. 清理自动登录配置
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Dalreno Ocean\Navdata_Updater"))
            {
                key.SetValue("AppAutoLogin", 0);
                key.DeleteValue("SavedSession", false); // 退出时清理掉下载凭证
            }

            // 3. WebView2 网页账户状态清理
            isWebLoggedIn = false;
            // Only the map and chart WebViews lose their cookies, and the null-conditional calls
            // skip any WebView whose CoreWebView2 isn't created yet.
            MyWebView?.CoreWebView2?.CookieManager?.DeleteAllCookies();
            ChartWebView?.CoreWebView2?.CookieManager?.DeleteAllCookies();

            // --- 清理 HttpClientHandler 中的服务器登录 Cookie ---
            try
            {
                var uri = new Uri("https://naip.oceannav.example");
                // Setting Expired on each cookie returned for this host makes the container drop
                // it. Because the handler is shared with httpClient, later requests go out without
                // the server session.
                var cookies = authHandler.CookieContainer.GetCookies(uri);
                foreach (Cookie cookie in cookies) { cookie.Expired = true; }
            }
            catch (Exception ex) { AddLog("清理 Cookie 失败: " + ex.Message); }

            // 清空网页地址
            if (MyWebView != null) MyWebView.Source = new Uri("about:blank");
            // Blanking the sources and resetting both flags makes LoadWebPageIfNeeded set the real
            // addresses again on the next visit after a new login.
            if (ChartWebView != null) ChartWebView.Source = new Uri("about:blank");
            isMapLoaded = false;
            isChartLoaded = false;

            // 恢复左侧下载区网页账户登录面板状态
            if (WebAccountInfoPanel != null) WebAccountInfoPanel.Visibility = Visibility.Collapsed;
            if (WebAccountLoginPanel != null) WebAccountLoginPanel.Visibility = Visibility.Visible;
            // The download-side web account panel goes back to its login form, so it matches the
            // logged-out client.
            if (UcWebLoginErrorText != null) UcWebLoginErrorText.Text = "已随客户端同步退出登录";
        }

        private void CheckCapsLockState(TextBlock warningBlock)
        {
            // Only the low bit, the toggle state, is tested; the high bit, which means the key is
            // held down, is ignored. A value of 1 means Caps Lock is on, while a negative value
            // with the low bit clear means the key is pressed but Caps Lock is off.
            short capsLockState = GetKeyState(VK_CAPITAL);
            bool isCapsLockOn = (capsLockState & 0x0001) != 0;
            warningBlock.Visibility = isCapsLockOn ? Visibility.Visible : Visibility.Collapsed;
        }

        // App登录框的大写锁定检测
        private void AppPasswordBox_GotFocus(object sender, RoutedEventArgs e) { CheckCapsLockState(AppCapsLockWarning); }
        /// <summary>
        /// Losing focus always hides the warning, and every KeyUp checks the state again, so
        /// pressing Caps Lock while the box has focus updates the warning at once.
        /// </summary>
        private void AppPasswordBox_LostFocus(object sender, RoutedEventArgs e) { AppCapsLockWarning.Visibility = Visibility.Collapsed; }
        private void AppPasswordBox_KeyUp(object sender, KeyRoutedEventArgs e) { CheckCapsLockState(AppCapsLockWarning); }

        // 官网会员登录的大写锁定检测
        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e) { CheckCapsLockState(WebCapsLockWarning); }
        /// <summary>
        /// The web login box uses the same show-on-focus, recheck-on-key-up and hide-on-blur
        /// pattern with its own warning block.
        /// </summary>
        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e) { WebCapsLockWarning.Visibility = Visibility.Collapsed; }
        private void PasswordBox_KeyUp(object sender, KeyRoutedEventArgs e) { CheckCapsLockState(WebCapsLockWarning); }

        /// <summary>
        /// "Top" and "LeftCompact" are recognised, and any other value, including null, falls back
        /// to Left. The mode is only assigned when it differs. In Left mode, the pane close is
        /// queued after a mode change so it runs after the change is processed, and it is set
        /// directly when the mode is unchanged. Top mode doesn't touch IsPaneOpen.
        /// </summary>
        private void ApplyLayout(string layout)
        {
            if (layout == "Top")
            {
                if (NavView.PaneDisplayMode != NavigationViewPaneDisplayMode.Top)
                {
                    NavView.PaneDisplayMode = NavigationViewPaneDisplayMode.Top;
                }
            }
            else if (layout == "LeftCompact")
            {
                if (NavView.PaneDisplayMode != NavigationViewPaneDisplayMode.LeftCompact)
                {
                    NavView.PaneDisplayMode = NavigationViewPaneDisplayMode.LeftCompact;
                }
                NavView.IsPaneOpen = false;
            }
            else
            {
                if (NavView.PaneDisplayMode != NavigationViewPaneDisplayMode.Left)
                {
                    NavView.PaneDisplayMode = NavigationViewPaneDisplayMode.Left;
                    DispatcherQueue.TryEnqueue(() => NavView.IsPaneOpen = false);
                }
                else
                {
                    NavView.IsPaneOpen = false;
                }
            }
        }

        // 镜像下载服务器切换时，强制重载所有厂商 Manifest 并刷新 UI
        private async void MirrorToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // The guard stops a Toggled event raised while settings are being loaded into the
            // switch from logging, saving and fetching manifests again.
            if (_isLoadingSettings) return;

            // 1. 同步更新标志位
            _useMirror = MirrorToggle.IsOn;
            // _useMirror is set before the caches are cleared and the fetch starts, so the new
            // manifests come from the chosen server.
            if (_useMirror)
                AddLog("[镜像] 已切换至备用下载服务器");
            else
                AddLog("[镜像] 已切换回主站下载");

            // 2. 强制废弃所有旧 manifest 缓存，迫使后续操作重新请求
            fenixManifest = null;
            pmdgManifest = null;
            iniManifest = null;
            fycycManifest = null;

            // 3. 立刻清空周期 Combo 并显示加载中提示
            if (FenixCycleCombo != null) { FenixCycleCombo.Items.Clear(); FenixCycleCombo.PlaceholderText = "正在加载..."; }
            // The cycle lists show a loading placeholder, while the revision lists below get an
            // empty one because their values depend on the cycle chosen.
            if (FenixV3CycleCombo != null) { FenixV3CycleCombo.Items.Clear(); FenixV3CycleCombo.PlaceholderText = "正在加载..."; }
            if (PMDGCycleCombo != null) { PMDGCycleCombo.Items.Clear(); PMDGCycleCombo.PlaceholderText = "正在加载..."; }
            if (IniCycleCombo != null) { IniCycleCombo.Items.Clear(); IniCycleCombo.PlaceholderText = "正在加载..."; }
            if (BlueBirdCycleCombo != null) { BlueBirdCycleCombo.Items.Clear(); BlueBirdCycleCombo.PlaceholderText = "正在加载..."; }
            if (FYCYCCycleCombo != null) { FYCYCCycleCombo.Items.Clear(); FYCYCCycleCombo.PlaceholderText = "正在加载..."; }

            // 4. 同步清空版本号 Combo（避免显示旧数据）
            if (FenixRevCombo != null) { FenixRevCombo.Items.Clear(); FenixRevCombo.PlaceholderText = ""; }
            if (FenixV3RevCombo != null) { FenixV3RevCombo.Items.Clear(); FenixV3RevCombo.PlaceholderText = ""; }
            if (PMDGRevCombo != null) { PMDGRevCombo.Items.Clear(); PMDGRevCombo.PlaceholderText = ""; }
            if (IniRevCombo != null) { IniRevCombo.Items.Clear(); IniRevCombo.PlaceholderText = ""; }
            if (BlueBirdRevCombo != null) { BlueBirdRevCombo.Items.Clear(); BlueBirdRevCombo.PlaceholderText = ""; }
            // The settings are saved before the awaited manifest fetch, so the mirror choice is
            // already stored even if the fetch fails or takes a long time.
            if (FYCYCRevCombo != null) { FYCYCRevCombo.Items.Clear(); FYCYCRevCombo.PlaceholderText = ""; }

            // 5. 保存配置（镜像立即生效）
            SaveAllSettings(false);

            // 6. 后台异步重新拉取所有厂商 manifest，刷新版本列表
            await FetchAllManifestsAsync();
        }

        /// <summary>
        /// This follows the same pattern as the theme handler: the layout is applied only when the
        /// selected item has a Tag, and the settings are saved in every case.
        /// </summary>
        private void LayoutComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = LayoutComboBox.SelectedItem as ComboBoxItem;
            if (item != null && item.Tag != null)
            {
                ApplyLayout(item.Tag.ToString());
            }

            SaveAllSettings(false);
        }

    }
}
