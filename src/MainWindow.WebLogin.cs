/*
 * Handles TLS certificate pinning, password storage and the web account login for the main window.
 * The static constructor builds the shared HTTP clients. The pinned and auth clients send each
 * server certificate through ValidatePinnedCert. That callback checks a per-host SHA-256
 * fingerprint map, which is loaded from a signed local cache and refreshed once in the background
 * from a signed remote copy. Saved usernames and passwords sit in a current-user registry key,
 * with passwords wrapped by DPAPI, and are read back into the login forms. Web login is a two-step
 * POST: a credential check returns a token prefixed "VRFY:", and that token goes into the real
 * login form. Success is handed to ApplyWebLoginSuccess, and bind or unbind actions go to a JSON
 * endpoint before the bind status is queried again.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.ViewManagement;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Windows.AppLifecycle;
using WinRT.Interop;
using Microsoft.UI.Dispatching;
using Velopack;
using Velopack.Sources;
using Microsoft.UI.Text;
using Windows.ApplicationModel.DataTransfer;
using App1;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the cached host-to-fingerprint map. A missing file, a bad signature, a parse
        /// failure or a JSON null all give an empty map, and with an empty map every host falls
        /// back to ordinary chain validation in ValidatePinnedCert.
        /// </summary>
        private static Dictionary<string, string> LoadPinnedCerts()
        {
            // Builds the same directory as GetCertsCacheDir. The two must stay identical, because
            // TryFetchRemoteCertsAsync writes to that helper's path and this method reads what it
            // wrote on the next start.
            var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "RalvoRio", RemoteCertsRelDir);
            // TryLoadSignedFile looks for the detached signature at this path plus ".sig". The
            // null-coalescing also covers a file whose JSON is the literal null.
            return TryLoadSignedFile(Path.Combine(cacheDir, "pinned_certs.json")) ?? new Dictionary<string, string>();
        }
        private static string GetCertsCacheDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvoRio", RemoteCertsRelDir);
        /// <summary>
        /// Returns the parsed dictionary only when both the JSON file and its ".sig" file exist and
        /// the signature verifies over the exact file bytes. Every other outcome, including any
        /// exception, returns null.
        /// </summary>
        private static Dictionary<string, string>? TryLoadSignedFile(string jsonPath)
        {
            var sigPath = jsonPath + ".sig";
            // A JSON file without its signature is ignored, not trusted.
            if (!File.Exists(jsonPath) || !File.Exists(sigPath)) return null;
            try
            {
                // The signature is checked over the raw bytes before any parsing, so any byte
                // change fails verification, even one that leaves the JSON meaning the same.
                var jsonBytes = File.ReadAllBytes(jsonPath);
                var sigBytes = File.ReadAllBytes(sigPath);
                using var rsa = RSA.Create();
                // PinningPublicKey is a DER SubjectPublicKeyInfo blob assigned in the static
                // constructor. It must already be set when this runs, or the import throws and the
                // catch returns null.
                rsa.ImportSubjectPublicKeyInfo(PinningPublicKey, out _);
                // The signer must use RSA PKCS#1 v1.5 over SHA-256. A signature made with PSS or
                // another hash will not verify here.
                if (!rsa.VerifyData(jsonBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
                return JsonSerializer.Deserialize<Dictionary<string, string>>(jsonBytes);
            }
            catch { return null; }
        }
        /// <summary>
        /// Downloads the map and its signature, verifies them, writes both to the cache and swaps
        /// the in-memory map. Any exception is swallowed, so a failed fetch leaves both the cache
        /// and PinnedCerts exactly as they were.
        /// </summary>
        private static async Task TryFetchRemoteCertsAsync()
        {
            try
            {
                // This plain client has no ServerCertificateCustomValidationCallback, so the fetch
                // uses default certificate validation rather than the map it is about to replace.
                using var client = new HttpClient();
                // The tick count goes on both URLs as a query parameter, so a cache along the way
                // does not serve a stale copy. Both requests share one stamp.
                var bust = DateTime.Now.Ticks.ToString();
                var jsonBytes = await client.GetByteArrayAsync(PinnedCertsUrl + "?t=" + bust).ConfigureAwait(false);
                // The signature lives at the map URL plus ".sig", the same layout
                // TryLoadSignedFile expects on disk.
                var sigBytes  = await client.GetByteArrayAsync(PinnedCertsUrl + ".sig?t=" + bust).ConfigureAwait(false);
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(PinningPublicKey, out _);
                // An unverified download is dropped before anything touches the disk or memory.
                if (!rsa.VerifyData(jsonBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return;
                var cacheDir = GetCertsCacheDir();
                Directory.CreateDirectory(cacheDir);
                // Both files are written only after verification, so the cache always holds a pair
                // that verified at fetch time.
                await File.WriteAllBytesAsync(Path.Combine(cacheDir, "pinned_certs.json"), jsonBytes).ConfigureAwait(false);
                await File.WriteAllBytesAsync(Path.Combine(cacheDir, "pinned_certs.json.sig"), sigBytes).ConfigureAwait(false);
                var newCerts = JsonSerializer.Deserialize<Dictionary<string, string>>(jsonBytes);
                // The reference is swapped under the same lock that ValidatePinnedCert uses to
                // take its snapshot, so a reader sees either the whole old map or the whole new
                // one. _remoteFetchSucceeded is set only here, after a non-null parse.
                if (newCerts != null) { lock (_pinnedCertsLock) { PinnedCerts = newCerts; } _remoteFetchSucceeded = true; }
            }
            catch { }
        }

        /// <summary>
        /// Certificate callback for _pinnedHandler and authHandler. A host listed in the map is
        /// accepted only when the leaf certificate's SHA-256 matches its entry, whatever the chain
        /// errors. A host not in the map needs SslPolicyErrors.None.
        /// </summary>
        private static bool ValidatePinnedCert(HttpRequestMessage request, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
        {
            // With no certificate there is nothing to hash or validate, so the connection is
            // refused.
            if (cert == null) return false;
            // The first handshake starts one fire-and-forget refresh, so it is not held up by the
            // download. A fetched map only affects later handshakes, not the one in progress.
            if (!_fetchedRemoteCerts) { _fetchedRemoteCerts = true; _ = TryFetchRemoteCertsAsync(); }
            // The lookup key is the bare host, without port or scheme. It must match exactly, so
            // each subdomain needs its own entry.
            string host = request.RequestUri?.Host ?? "";
            Dictionary<string, string> snap;
            lock (_pinnedCertsLock) { snap = PinnedCerts; }
            if (snap.TryGetValue(host, out string? expectedHash))
            {
                // The hash covers the whole DER certificate, not just its public key, so a renewed
                // certificate needs a new map entry. Map values must be 64-character lowercase
                // hex; for example, a digest starting with byte 0xAB must be stored starting with
                // "ab".
                string actualHash = Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLower();
                // An ordinal comparison, so an entry written in uppercase hex never matches.
                return actualHash == expectedHash;
            }
            // Hosts with no pin get standard validation: any chain, name or availability error
            // rejects the connection.
            return errors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Encrypts with DPAPI in CurrentUser scope, so only the same Windows user on the same
        /// machine can decrypt the value. The result is "DPAPI:" followed by Base64. Null or empty
        /// input, or any failure, returns null.
        /// </summary>
        private static string? ProtectPassword(string plaintext)
        {
            if (string.IsNullOrEmpty(plaintext)) return null;
            try
            {
                var raw = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser);
                return "DPAPI:" + Convert.ToBase64String(raw);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads two formats. A "DPAPI:" prefix means Base64 DPAPI ciphertext. Anything else is
        /// decoded as Base64 of UTF-8 text. Empty input, bad Base64 or a failed decryption all
        /// return null.
        /// </summary>
        private static string? UnprotectPassword(string ciphertext)
        {
            if (string.IsNullOrEmpty(ciphertext)) return null;
            try
            {
                if (ciphertext.StartsWith("DPAPI:"))
                {
                    // 6 is the length of "DPAPI:", so only the Base64 payload is decoded.
                    var raw = Convert.FromBase64String(ciphertext.Substring(6));
                    return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(raw, null, DataProtectionScope.CurrentUser));
                }
                // 旧格式：Base64 明文，兼容读取
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(ciphertext));
            }
            catch { return null; }
        }
        static MainWindow()
        {
            // Must be assigned first, because LoadPinnedCerts on the next line verifies the cached
            // map with this key.
            PinningPublicKey = Convert.FromHexString("30820122300D06092A864886F70D01010105000382010F003082010A0282010100A88E628B8DB6A4D41AFA9AC683B6F1E9E654CA84E168A845E25F444423717912AC76B26BBFE2B3D92D7492700E9254D80FD3DCD82EB0DEA50526C5B771FA88337941870E7A9D95435D9CD42E537159C5BA46A9526D40289451A02FAE3BD27C1D5B8F472F48F02385A3E7F532EAD58A971A835BFF9DB7A6AA6A69D47A02513F9A0564C09A8E1562913909E2FA2D2B57C275DEE86C101372BC0BBFF8734D7CE8F4683332057BC829264833A31BA47B72AA97BF9C3DCA2E9FDC610A1951A71083EC0D3266E32DE8B0D540843838ABE225830489D8ECD5A748261CA6BABAF90947D19483DBF9C40D2D6A143EC4E021558213DE8B634E471F0C63EDD6380BF7537A150203010001");
            // Loads the map from disk once per process. After this, only TryFetchRemoteCertsAsync
            // replaces it.
            PinnedCerts = LoadPinnedCerts();
            PinnedCertsUrl = "https://dl.navdata.example/pinned_certs.json";
            // The lock object is created before any handler below exists, so no handshake can
            // reach ValidatePinnedCert before the lock is set.
            _pinnedCertsLock = new object();
            // Shared by httpClient. Every request through it is pinned by host.
            _pinnedHandler = new HttpClientHandler { ServerCertificateCustomValidationCallback = ValidatePinnedCert };
            // Keeps its own cookie container, so cookies set by responses to authClient are sent
            // again on later authClient requests. It uses the same pinning callback.
            authHandler = new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = new System.Net.CookieContainer(),
                ServerCertificateCustomValidationCallback = ValidatePinnedCert
            };
            httpClient = new HttpClient(_pinnedHandler);
            authClient = new HttpClient(authHandler);
            // Built without a custom handler, so it uses default certificate validation and does
            // not consult the pinned map.
            unpinnedClient = new HttpClient();

            // The same per-user LocalApplicationData base folder that the certificate cache path
            // is built under.
            WritableDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalvoRio");

            // The login client has cookies enabled but no pinning callback, so login requests get
            // default validation. Its cookie jar is separate from authClient's.
            loginHandler = new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = new System.Net.CookieContainer()
            };
            loginClient = new HttpClient(loginHandler);
            FssAircraftFolders = new[] { "fss-aircraft-e19x", "fss-aircraft-e17x", "fss-aircraft-e19xfreighter" };
            System.Net.ServicePointManager.DefaultConnectionLimit = 128;
            System.Net.ServicePointManager.Expect100Continue = false;
            // Every request through this client carries the token header, because it is added to
            // DefaultRequestHeaders once here. It has no pinning callback.
            _mirrorClient = new HttpClient(new HttpClientHandler());
            _mirrorClient.DefaultRequestHeaders.Add("X-Chart-Token", MirrorToken);
        }

        // ==========================================
        // 🎨 动态生成多线程进度条
        // ==========================================
        private ProgressBar[] GenerateThreadBars(StackPanel panel, int count)
        {
            // Clears the panel first, so calling this again replaces the old bars instead of
            // adding to them. A count of 0 gives an empty array and an empty panel.
            panel.Children.Clear();
            var bars = new ProgressBar[count];
            for (int k = 0; k < count; k++)
            {
                // Each bar runs from 0 to 100, so callers set Value as a percentage.
                bars[k] = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 6 };
                panel.Children.Add(bars[k]);
            }
            return bars;
        }

        /// <summary>导航数据更新徽章 - 统一供下载/更新/删除回调调用</summary>
        private void UpdateNavDataBadges()
        {
            // Marshals onto the UI thread, so the method can be called from download or update
            // callbacks running elsewhere.
            DispatcherQueue.TryEnqueue(() =>
            {
                // The badges show when at least one of these flags is set and collapse only when
                // all of them are false.
                var visibility = (isFenixUpdateAvailable || isFenixV3UpdateAvailable || isPmdgUpdateAvailable || isIniUpdateAvailable || isAerosoftUpdateAvailable || isFycycUpdateAvailable || isCssUpdateAvailable || isIflyUpdateAvailable || isTfdiUpdateAvailable || isFslUpdateAvailable || isBlueBirdUpdateAvailable || isFssUpdateAvailable)
                    ? Microsoft.UI.Xaml.Visibility.Visible
                    : Microsoft.UI.Xaml.Visibility.Collapsed;
                if (NavDataSideBadge != null) NavDataSideBadge.Visibility = visibility;
                if (NavDataHomeBadge != null) NavDataHomeBadge.Visibility = visibility;
            });
        }

        public MainWindow()
        {
            InitializeComponent();

            // Keyboard handling is attached to the root content, so it exists only when Content is
            // non-null.
            if (this.Content != null) this.Content.KeyDown += RootContent_KeyDown;
            if (this.Content is FrameworkElement rootElement)
            {
                // Icons are refreshed on every theme change and once right away, so the first
                // render matches the current theme.
                rootElement.ActualThemeChanged += (s, e) => UpdateVendorIcons();
                UpdateVendorIcons();
            }

            var windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            _appWindow = AppWindow.GetFromWindowId(windowId);
            _appWindow.SetIcon("Assets/ron.ico");
            // Closing runs the real shutdown only when _isExitingForReal is already set. Otherwise
            // the close is cancelled, and _closeBehavior chooses between the tray, a direct exit,
            // or a prompt for any other value.
            _appWindow.Closing += (sender, args) =>
            {
                if (_isExitingForReal)
                {
                    ExitApplication();
                    return;
                }
                // Cancel is set before the switch, so even ExitDirectly goes through
                // ExitApplication and not the window's default close.
                args.Cancel = true;
                switch (_closeBehavior)
                {
                    case CloseBehavior.MinimizeToTray:
                        MinimizeToTray();
                        break;
                    case CloseBehavior.ExitDirectly:
                        ExitApplication();
                        break;
                    default:
                        ShowClosePromptAsync();
                        break;
                }
            };
            Closed += Window_Closed;

            // Mica is applied only where the system supports it. Elsewhere the window keeps its
            // default backdrop.
            if (Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported())
            {
                SystemBackdrop = new MicaBackdrop();
            }

            // The first menu item is selected before settings and folders are loaded.
            NavView.SelectedItem = NavView.MenuItems[0];
            LoadSettings();
            AutoDetectFolders();

            // Each tick closes the toast and stops the timer, so the timer fires at most once per
            // start, 3 seconds after it starts.
            toastTimer.Interval = TimeSpan.FromSeconds(3);
            toastTimer.Tick += (s, e) =>
            {
                AppToast.IsOpen = false;
                toastTimer.Stop();
            };
        }


        #region 登录验证核心逻辑
        /// <summary>
        /// async void with a catch that swallows everything. If creating the WebView2 core fails,
        /// none of the settings or handlers below are applied, and no error is shown.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            try
            {
                // 静默初始化 WebView2 多进程内核，消除首次开航图的白屏加载卡顿
                await MyWebView.EnsureCoreWebView2Async();
                // Runs only after EnsureCoreWebView2Async, because CoreWebView2 is not available
                // before that.
                ConfigureWebView(MyWebView);
                ApplyChartShareSetting(MyWebView); // 启动时应用保存的「同步航图与行程图」设置
                // Handlers are attached only after configuration, so the dialog and navigation
                // rules apply to everything loaded afterwards.
                MyWebView.CoreWebView2.ScriptDialogOpening += CoreWebView2_ScriptDialogOpening;
                MyWebView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            }
            catch { }
        }

        private void CoreWebView2_ScriptDialogOpening(object sender, CoreWebView2ScriptDialogOpeningEventArgs args)
        {
            // Accepting at once lets page script continue; for a confirm dialog this counts as OK.
            // The message is then shown as a toast on the UI thread.
            args.Accept();
            this.DispatcherQueue.TryEnqueue(() =>
            {
                ShowToast("系统提示", args.Message, InfoBarSeverity.Warning);
            });
        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Lowercased first, so the substring checks ignore case.
            string url = args.Uri.ToLower();
            // A plain substring match on the full URL, so the target also matches when it appears
            // only in a query string.
            if (url.Contains("home.html") || url.Contains("login.php") || url.Contains("login.html"))
            {
                // The navigation is cancelled in the web view, and the app's own account page
                // opens in MapContainer instead.
                args.Cancel = true;
                this.DispatcherQueue.TryEnqueue(() => { MapContainer.Navigate(typeof(WebAccountPage)); });
            }
        }
        private void ConfigureWebView(WebView2 webView)
        {
            // Turns off dev tools, the default context menus and the built-in error page for this
            // web view.
            var settings = webView.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsBuiltInErrorPageEnabled = false;

            //网页内点击全屏方框后让应用一起进全屏
            webView.CoreWebView2.ContainsFullScreenElementChanged += CoreWebView2_ContainsFullScreenElementChanged;
        }



        /// <summary>
        /// The cast holds because this handler is subscribed only on a CoreWebView2 instance in
        /// ConfigureWebView.
        /// </summary>
        private void CoreWebView2_ContainsFullScreenElementChanged(object sender, object args)
        {
            var coreWebView2 = (CoreWebView2)sender;
            ToggleFullScreen(coreWebView2.ContainsFullScreenElement);
        }

        private void ToggleFullScreen(bool isFullScreen)
        {
            // The AppWindow is looked up again from the window handle on each call, not taken from
            // _appWindow.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);

            if (isFullScreen)
            {
                appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
                // The navigation pane is hidden in full screen. Leaving full screen shows it again
                // but collapsed, even if it was open before.
                NavView.IsPaneVisible = false;
            }
            else
            {
                appWindow.SetPresenter(AppWindowPresenterKind.Default);
                NavView.IsPaneVisible = true;
                NavView.IsPaneOpen = false;
            }
        }
        private void LoadSavedCredentials()
        {
            // Both error labels are cleared even when the registry key is missing.
            if (LoginErrorText != null) LoginErrorText.Text = "";
            if (UcWebLoginErrorText != null) UcWebLoginErrorText.Text = "";

            // A missing key leaves the form fields and the login state untouched.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Dalreno Ocean\Navdata_Updater"))
            {
                if (key != null)
                {
                    // The same saved username fills both the popup form and the account-page form.
                    var savedUsername = key.GetValue("SavedUsername")?.ToString() ?? "";

                    if (UsernameBox != null) UsernameBox.Text = savedUsername;
                    if (UcWebUsernameBox != null) UcWebUsernameBox.Text = savedUsername;

                    var savedPasswordEnc = key.GetValue("SavedPassword")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(savedPasswordEnc))
                    {
                        // When decryption returns null, both password boxes keep whatever they
                        // held.
                        var pwdStr = UnprotectPassword(savedPasswordEnc);
                        if (pwdStr != null)
                        {
                            if (PasswordBox != null) PasswordBox.Password = pwdStr;
                            if (UcWebPasswordBox != null) UcWebPasswordBox.Password = pwdStr;
                        }
                    }

                    // A missing RememberMe value defaults to 1, so the box starts checked.
                    if (RememberMeCheck != null) RememberMeCheck.IsChecked = Convert.ToInt32(key.GetValue("RememberMe", 1)) == 1;

                    // Only a non-empty SavedSession value marks the user as logged in. Its content
                    // is not read or checked here.
                    var savedSessionEnc = key.GetValue("SavedSession")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(savedSessionEnc))
                    {
                        isWebLoggedIn = true;
                        // Without a stored expiry, the account panel shows the fixed "permanent /
                        // unknown" label.
                        var savedExpire = key.GetValue("SavedWebExpire")?.ToString() ?? "永久 / 未知";
                        if (WebUsernameText != null) WebUsernameText.Text = string.IsNullOrEmpty(savedUsername) ? "已保存记录" : savedUsername;
                        if (WebExpireText != null) WebExpireText.Text = savedExpire;
                        if (WebAccountInfoPanel != null) WebAccountInfoPanel.Visibility = Visibility.Visible;
                        if (WebAccountLoginPanel != null) WebAccountLoginPanel.Visibility = Visibility.Collapsed;
                        // 自动登录 — 异步查询绑定状态
                        _ = RefreshBindStatusAsync();
                    }
                    else
                    {
                        isWebLoggedIn = false;
                        if (WebAccountInfoPanel != null) WebAccountInfoPanel.Visibility = Visibility.Collapsed;
                        if (WebAccountLoginPanel != null) WebAccountLoginPanel.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the app account form from the same registry key. AutoLogin defaults to 0 and
        /// RememberMe to 1. Unlike LoadSavedCredentials, these controls are used without null
        /// checks.
        /// </summary>
        private void LoadAppCredentials()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Dalreno Ocean\Navdata_Updater"))
            {
                if (key != null)
                {
                    AppUsernameBox.Text = key.GetValue("AppUsername")?.ToString() ?? "";

                    var savedPasswordEnc = key.GetValue("AppPassword")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(savedPasswordEnc))
                    {
                        var pwdStr = UnprotectPassword(savedPasswordEnc);
                        if (pwdStr != null) AppPasswordBox.Password = pwdStr;
                    }

                    AppRememberMeCheck.IsChecked = Convert.ToInt32(key.GetValue("AppRememberMe", 1)) == 1;
                    AppAutoLoginCheck.IsChecked = Convert.ToInt32(key.GetValue("AppAutoLogin", 0)) == 1;
                }
            }
        }

        /// <summary>
        /// Interactive two-step login. A credential check to the chart domain must reply with
        /// "VRFY:"; the reply, with the prefix and token removed, goes as field c to the auth
        /// domain's login.php. The expiry is then parsed from the page and passed to
        /// ApplyWebLoginSuccess. Any exception is shown in errorText.
        /// </summary>
        private async Task PerformWebLoginAsync(string username, string password, TextBlock errorText, bool isFromPopup)
        {
            // Blank or whitespace-only input stops before any network call and shows the
            // TokenError text.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                if (errorText != null) errorText.Text = LNG.Get("TokenError");
                return;
            }

            if (errorText != null) errorText.Text = LNG.Get("LoggingIn");

            try
            {
                // One Unix-seconds value is used both as t on the check URL and as jstamp on the
                // login URL.
                var loginTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                string encUsername = HttpUtility.UrlEncode(username);
                string encPassword = HttpUtility.UrlEncode(password);


                var checkRequest = new HttpRequestMessage(HttpMethod.Post, $"{ChartDomain}check_login_cred_3.php?t=" + loginTime);
                // This step encodes with HttpUtility.UrlEncode, which writes spaces as "+". The
                // login form uses Uri.EscapeDataString, which writes spaces as "%20".
                checkRequest.Content = new StringContent($"a={encUsername}&b={encPassword}", Encoding.UTF8, "application/x-www-form-urlencoded");
                checkRequest.Headers.Add("X-Alnevex-Token", this.dynamicUpdaterToken);
                checkRequest.Headers.Referrer = new Uri(AuthDomain + "member/login/");

                // Removing first stops User-Agent values from piling up on the shared default
                // headers across repeated logins. The value ends with the day name, for example
                // "NAVDATA UPDATER W 9.Monday".
                loginClient.DefaultRequestHeaders.Remove("User-Agent");
                loginClient.DefaultRequestHeaders.Add("User-Agent", $"NAVDATA UPDATER W 9.{DateTime.Now.DayOfWeek}");

                HttpResponseMessage response = await loginClient.SendAsync(checkRequest);
                string checkReply = await response.Content.ReadAsStringAsync();

                // A reply without the prefix throws. An empty reply gives the ServerTimeout text,
                // and any other reply gives ServerRejected followed by the raw reply. The outer
                // catch turns this into the LoginFailed message.
                if (!checkReply.StartsWith("VRFY:"))
                    throw new Exception(string.IsNullOrWhiteSpace(checkReply) ? LNG.Get("ServerTimeout") : LNG.Get("ServerRejected") + checkReply);

                // Removes every occurrence of the prefix and of the token anywhere in the reply.
                // With a token "T", the reply "VRFY:Tabc" yields "abc".
                string finalCred = checkReply.Replace("VRFY:", "").Replace(dynamicUpdaterToken, "");
                // Set on the default headers because PostAsync takes no per-request headers. It
                // stays on loginClient for all later requests.
                loginClient.DefaultRequestHeaders.Referrer = new Uri(AuthDomain + "member/login/");
                // The credential is appended without escaping, while username and password are
                // escaped.
                var loginForm = new StringContent($"a={Uri.EscapeDataString(username)}&b={Uri.EscapeDataString(password)}&c=" + finalCred, Encoding.UTF8, "application/x-www-form-urlencoded");
                HttpResponseMessage htmlResponse = await loginClient.PostAsync($"{AuthDomain}member/login/login.php?jstamp=" + loginTime, loginForm);

                string loginHtml = await htmlResponse.Content.ReadAsStringAsync();
                // Fails only when all three hold: no status marker, no success text, and a non-2xx
                // status. So any 2xx response counts as success even when the page has neither
                // marker.
                if (!loginHtml.Contains("Current Update Status:") && !loginHtml.Contains("登录成功") && !htmlResponse.IsSuccessStatusCode)
                {
                    if (errorText != null) errorText.Text = await ParseLoginError(loginHtml);
                    return;
                }

                isWebLoggedIn = true;

                // Captures either digits, dashes, colons and spaces, or the literal "permanent"
                // text, after the bold validity label, whose colon is optional.
                var expMatch = Regex.Match(loginHtml, @"<strong>账号有效期:? *</strong> *([\d\-: ]+|永久)");
                // When nothing matches, the expiry falls back to the "permanent / unknown" label.
                string expire = expMatch.Success ? expMatch.Groups[1].Value.Trim() : "永久 / 未知";

                ApplyWebLoginSuccess(username, password, expire);

                // 弹窗登录成功后关闭弹窗
                if (isFromPopup)
                {
                    // Only the popup path hides the native login grid. The account-page form stays
                    // as it is.
                    NativeLoginGrid.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                // Any exception from either request, or the check rejection above, ends here with
                // its message.
                if (errorText != null) errorText.Text = LNG.Format("LoginFailed", ex.Message);
            }
        }

        // 自动登录
        private async Task TryAutoWebLoginAsync(string wpUsername, string wpPassword)
        {
            // Tries to reuse an existing session first. If the session API reply contains this
            // exact username, the two-step login is skipped. Any failure in that probe is ignored
            // and the full login runs.
            try
            {
                try
                {
                    var sessionRequest = new HttpRequestMessage(HttpMethod.Get, "https://www.navdata.example/chart/api.php?action=get_session_user");
                    // The probe goes through httpClient, so the pinned certificate rules apply to
                    // it.
                    var sessionResponse = await httpClient.SendAsync(sessionRequest);
                    if (sessionResponse.IsSuccessStatusCode)
                    {
                        var sessionJson = await sessionResponse.Content.ReadAsStringAsync();
                        // Matches the raw JSON text, so a space after the colon or an escaped
                        // character in the name misses the match and leads to a full login.
                        if (sessionJson.Contains($"\"username\":\"{wpUsername}\""))
                        {
                            isWebLoggedIn = true;
                            ApplyWebLoginSuccess(wpUsername, wpPassword, "聊天系统已在线 (自动续期)");
                            return;
                        }
                    }
                }
                catch { }

                var loginTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                string encUsername = HttpUtility.UrlEncode(wpUsername);
                string encPassword = HttpUtility.UrlEncode(wpPassword);

                // 1. 发送第一步凭据校验
                var checkRequest = new HttpRequestMessage(HttpMethod.Post, $"{ChartDomain}check_login_cred_3.php?t=" + loginTime);
                // The same check request as PerformWebLoginAsync, with the same encoding and token
                // header.
                checkRequest.Content = new StringContent($"a={encUsername}&b={encPassword}", Encoding.UTF8, "application/x-www-form-urlencoded");
                checkRequest.Headers.Add("X-Alnevex-Token", this.dynamicUpdaterToken);
                checkRequest.Headers.Referrer = new Uri(AuthDomain + "member/login/");

                // The same remove-then-add as in PerformWebLoginAsync, so the header never holds
                // two values.
                loginClient.DefaultRequestHeaders.Remove("User-Agent");
                loginClient.DefaultRequestHeaders.Add("User-Agent", $"NAVDATA UPDATER W 9.{DateTime.Now.DayOfWeek}");

                HttpResponseMessage response = await loginClient.SendAsync(checkRequest);
                string checkReply = await response.Content.ReadAsStringAsync();

                if (!checkReply.StartsWith("VRFY:"))
                    throw new Exception(string.IsNullOrWhiteSpace(checkReply) ? LNG.Get("ServerTimeout") : LNG.Get("ServerRejected") + checkReply);

                // ==========================================
                // 剥开外层，提取内部令牌
                // ==========================================
                string finalCred = checkReply.Replace("VRFY:", "").Replace(dynamicUpdaterToken, "");

                // 2. 用内部令牌进行第二步最终验证
                loginClient.DefaultRequestHeaders.Referrer = new Uri(AuthDomain + "member/login/");
                // The same login form layout as the interactive path: escaped credentials, with
                // the inner credential appended as field c.
                var loginForm = new StringContent($"a={Uri.EscapeDataString(wpUsername)}&b={Uri.EscapeDataString(wpPassword)}&c=" + finalCred, Encoding.UTF8, "application/x-www-form-urlencoded");
                HttpResponseMessage htmlResponse = await loginClient.PostAsync($"{AuthDomain}member/login/login.php?jstamp=" + loginTime, loginForm);

                string loginHtml = await htmlResponse.Content.ReadAsStringAsync();
                // Unlike the interactive path, a page without markers is judged by status. A 2xx
                // marks login with a fixed "session renewed" label, while a non-2xx returns
                // silently and leaves state and UI unchanged.
                if (!loginHtml.Contains("Current Update Status:") && !loginHtml.Contains("登录成功"))
                {
                    if (htmlResponse.IsSuccessStatusCode)
                    {
                        isWebLoggedIn = true;
                        ApplyWebLoginSuccess(wpUsername, wpPassword, "自动登录 (会话续期)");
                    }
                    return;
                }

                isWebLoggedIn = true;

                // 从 HTML 提取到期时间
                var expMatch = Regex.Match(loginHtml, @"<strong>账号有效期:? *</strong> *([\d\-: ]+|永久)");
                // The fallback here is the plain "permanent" text, not the "permanent / unknown"
                // label used by the interactive login.
                string expire = expMatch.Success ? expMatch.Groups[1].Value.Trim() : "永久";

                ApplyWebLoginSuccess(wpUsername, wpPassword, expire);
            }
            catch (Exception ex)
            {
                // Any exception, including a check rejection, switches the UI back to the login
                // panel and shows the AutoLoginFailed message.
                isWebLoggedIn = false;
                if (WebAccountInfoPanel != null) WebAccountInfoPanel.Visibility = Visibility.Collapsed;
                if (WebAccountLoginPanel != null) WebAccountLoginPanel.Visibility = Visibility.Visible;
                if (WebUsernameText != null) WebUsernameText.Text = "自动登录已注销";
                if (UcWebLoginErrorText != null) UcWebLoginErrorText.Text = LNG.Format("AutoLoginFailed", ex.Message);
            }
        }
        /// <summary>
        /// The button stays disabled while the login runs, which prevents double submission. It is
        /// always re-enabled, because PerformWebLoginAsync catches its own exceptions.
        /// </summary>
        private async void DoNativeLogin_Click(object sender, RoutedEventArgs e)
        {
            LoginBtn.IsEnabled = false;
            await PerformWebLoginAsync(UsernameBox.Text, PasswordBox.Password, LoginErrorText, true);
            LoginBtn.IsEnabled = true;
        }

        private async void UcWebLogin_Click(object sender, RoutedEventArgs e)
        {
            // This path does not disable its button, so repeated clicks can start overlapping
            // logins.
            await PerformWebLoginAsync(UcWebUsernameBox.Text, UcWebPasswordBox.Password, UcWebLoginErrorText, false);
        }

        private void WebLogout_Click(object sender, RoutedEventArgs e)
        {
            isWebLoggedIn = false;
            // Cookies are cleared in both web views, so neither keeps the chart session.
            MyWebView?.CoreWebView2?.CookieManager?.DeleteAllCookies();
            ChartWebView?.CoreWebView2?.CookieManager?.DeleteAllCookies();
            if (MyWebView != null) MyWebView.Source = new Uri("about:blank");
            if (ChartWebView != null) ChartWebView.Source = new Uri("about:blank");
            // The loaded flags are reset, so the map and chart views reload on their next use.
            isMapLoaded = false;
            isChartLoaded = false;

            // CreateSubKey opens the key, or creates it if absent. Passing false to DeleteValue
            // means a missing value does not throw. The saved username and password are kept.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Dalreno Ocean\Navdata_Updater"))
            {
                key.DeleteValue("SavedSession", false);
                key.DeleteValue("SavedWebExpire", false);
            }

            WebAccountInfoPanel.Visibility = Visibility.Collapsed;
            WebAccountLoginPanel.Visibility = Visibility.Visible;
            UcWebPasswordBox.Password = "";
            UcWebLoginErrorText.Text = "已注销航图系统";
        }

        /// <summary>
        /// Serializes with the source-generated context and posts through the pinned httpClient.
        /// The reply is parsed whatever the HTTP status. Network errors or non-JSON replies return
        /// null, which every caller treats as failure.
        /// </summary>
        private async Task<BindApiResponse?> SendBindApiRequestAsync(BindApiPayload payload)
        {
            try
            {
                var json = JsonSerializer.Serialize(payload, AppJsonSerializerContext.Default.BindApiPayload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = await httpClient.PostAsync("https://www.navdata.example/bind_user.php", content);
                var str = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize(str, AppJsonSerializerContext.Default.BindApiResponse);
            }
            catch { return null; }
        }

        private async Task RefreshBindStatusAsync()
        {
            // Returns without a query when the status text element is absent.
            if (WebBindStatusText == null) return;
            WebBindStatusText.Text = "查询中...";
            // Both buttons are hidden first. On a failed query both stay hidden, and only the
            // failure text shows.
            WebBindBtn.Visibility = Visibility.Collapsed;
            WebUnbindBtn.Visibility = Visibility.Collapsed;
            // A bind or unbind click disabled its button; whichever one is shown below is usable.
            WebBindBtn.IsEnabled = WebUnbindBtn.IsEnabled = true;

            // Sends the current contents of the account-page boxes, not the registry values, so an
            // emptied password box sends an empty password.
            var payload = new BindApiPayload
            {
                action = "query",
                username = UcWebUsernameBox.Text,
                password = UcWebPasswordBox.Password
            };

            var res = await SendBindApiRequestAsync(payload);
            if (res != null && res.success)
            {
                if (res.is_bound)
                {
                    // When bound, the status line shows the linked main-site username from the
                    // reply.
                    WebBindStatusText.Text = res.main_site_user;
                    WebUnbindBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    WebBindStatusText.Text = "未绑定";
                    // Binding needs the main-site password, so the bind button appears only when
                    // both app account fields are filled.
                    if (!string.IsNullOrEmpty(AppUsernameBox.Text) && !string.IsNullOrEmpty(AppPasswordBox.Password))
                    {
                        WebBindBtn.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                WebBindStatusText.Text = "查询失败";
            }
        }

        private async void WebBindBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled until the request finishes, to stop repeated bind requests.
            WebBindBtn.IsEnabled = false;
            WebBindStatusText.Text = "绑定中...";

            // Sends the account-page credentials together with the main-site login and email text
            // and the app password box value.
            var payload = new BindApiPayload
            {
                action = "bind",
                username = UcWebUsernameBox.Text,
                password = UcWebPasswordBox.Password,
                main_user_login = UserLoginText.Text,
                main_user_email = UserEmailText.Text,
                main_password = AppPasswordBox.Password
            };

            var res = await SendBindApiRequestAsync(payload);
            if (res != null && res.success)
            {
                // The success toast is shown before the status refresh completes.
                ShowToast("绑定成功", "Dalreno Ocean Nav账号已成功与当前主站账号绑定！", InfoBarSeverity.Success);
                // On success the refresh re-enables the button and hides it or shows the unbind
                // button depending on the new state.
                await RefreshBindStatusAsync();
            }
            else
            {
                ShowToast("绑定失败", res?.message ?? "网络或服务器错误", InfoBarSeverity.Error);
                // Failure resets the status to unbound and re-enables the button for another
                // attempt.
                WebBindStatusText.Text = "未绑定";
                WebBindBtn.IsEnabled = true;
            }
        }

        private async void WebUnbindBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled until the request finishes. Success hands re-enabling to
            // RefreshBindStatusAsync.
            WebUnbindBtn.IsEnabled = false;
            WebBindStatusText.Text = "解绑中...";

            // Unbinding sends only the account-page credentials, with no main-site fields.
            var payload = new BindApiPayload
            {
                action = "unbind",
                username = UcWebUsernameBox.Text,
                password = UcWebPasswordBox.Password
            };

            var res = await SendBindApiRequestAsync(payload);
            if (res != null && res.success)
            {
                ShowToast("解绑成功", "Dalreno Ocean Nav账号已解除绑定", InfoBarSeverity.Success);
                await RefreshBindStatusAsync();
            }
            else
            {
                // When no reply was parsed, the toast shows a generic unknown-error text.
                ShowToast("解绑失败", res?.message ?? "未知错误", InfoBarSeverity.Error);
                WebUnbindBtn.IsEnabled = true;
            }
        }

        private bool _isLoadingSettings = true;
        private string currentRestoreType = "";
        /// <summary>
        /// A single timer shared by all toasts. Its 3-second interval and self-stopping tick are
        /// set in the constructor.
        /// </summary>
        private DispatcherTimer toastTimer = new DispatcherTimer();
        private string emapDisableMsg = "";
        private string chartDisableMsg = "";
        /// <summary>
        /// Four download threads unless settings set another count.
        /// </summary>
        private int downloadThreadCount = 4; // 多线程默认值
        private string pmdgPath2020 = "";
        private string pmdgPath2024 = "";
        private bool isPmdg2020Store = true;
        private bool isPmdg2024Store = true;

        // ==========================================
        // ✈️ INI Simulation 独立变量
        // ==========================================
        private string iniPath2020 = "";
        private string iniPath2024 = "";
        private bool isIni2020Store = true;
        private bool isIni2024Store = true;

        // ==========================================
        // ✈️ Aerosoft 独立变量
        // ==========================================
        private string aerosoftPath2020 = "";
        private string aerosoftPath2024 = "";
        private bool isAerosoft2020Store = true;
        private bool isAerosoft2024Store = true;

        // ==========================================
        // ✈️ FYCYC (A350 / MD-80) 独立变量
        // ==========================================
        private string fycycPath2020 = "";
        private string fycycPath2024 = "";
        // ==========================================
        // ✈️ CSS (737-600) 独立变量
        // ==========================================
        private string cssPath2020 = "";
        private string cssPath2024 = "";
        private bool isCss2020Store = true;
        private bool isCss2024Store = true;
        private bool isFycyc2020Store = true;
        private bool isFycyc2024Store = true;
        // ==========================================
        // ✈️ BLUE BIRD 独立变量
        // ==========================================
        private string blueBirdPath2020 = "";
        private string blueBirdPath2024 = "";
        // ==========================================
        // ✈️ iFly (737MAX) 独立变量
        // ==========================================
        private string iflyPath2020 = "";
        private string iflyPath2024 = "";
        private bool isIfly2020Store = true;
        private bool isIfly2024Store = true;

        // ==========================================
        // ✈️ TFDi 独立变量
        // ==========================================
        private string tfdiPath2020 = "";
        private string tfdiPath2024 = "";
        private bool isTfdi2020Store = true;
        private bool isTfdi2024Store = true;

        // ==========================================
        // ✈️ FSLabs 独立变量
        // ==========================================
        private string fslPath2020 = "";
        // ==========================================
        // ✈️ FlightSimulations 独立变量 (拆分存储与盘符)
        // ==========================================

        private string fssPath2020 = "";
        private string fssPath2024 = "";
        private bool isFss2020Store = true;
        private bool isFss2024Store = true;

        // 备份管理：机型类型 → 对应的网格名称
        private readonly Dictionary<string, string> _backupManageGrids = new Dictionary<string, string> {
            { "Fenix",   "FenixGrid" },   { "PMDG",    "PMDGGrid" },
            { "Ini",     "IniGrid" },     { "Aerosoft", "AerosoftGrid" },
            { "Fycyc",   "FYCYCGrid" },   { "CSS",     "CSSGrid" },
            { "Ifly",    "IflyGrid" },    { "Tfdi",    "TfdiGrid" },
            { "Fsl",     "FslGrid" },     { "Fss",     "FssGrid" },
            { "BlueBird", "BlueBirdGrid" }
        };
        private string _lastBackupDeleteError = "";

        #endregion
    }
}
