/*
 * Holds the shared state of the main window: HTTP clients, remote endpoints, per-product manifest
 * caches, cancel and pause handles, panel and update flags, tray and close state, and Win32
 * imports. httpClient, authClient and loginClient all sit on the one _pinnedHandler, so every
 * request they send goes through the same public-key validation callback; loginClient is the same
 * object as authClient, and loginHandler is the same object as _pinnedHandler. The callback reads
 * PinnedCerts inside _pinnedCertsLock, so any code that writes that dictionary has to take the
 * same lock. unpinnedClient and _mirrorClient are built on plain handlers and never reach that
 * callback.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI;
using System;
using System.Runtime.InteropServices;
using System.IO.Compression;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Windows.Storage;
using Windows.UI.Core;
using Microsoft.UI.Xaml.Media.Animation;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WinRT.Interop;
using App1;
using System.Threading;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RalvoRio
{
    /// <summary>
    /// 主窗口 (RalvoRio 版)
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        #region 证书固定 (Certificate Pinning)
        // 您库 HTTPS 站点的 SubjectPublicKeyInfo RAW 的 SHA-256（Base64 格式）。
        // 提取方式：openssl s_client + openssl x509 -pubkey + openssl pkey -pubin -inform PEM -outform DER | openssl dgst -sha256 -binary | openssl base64
        //
        // 重要：固定公钥（Public Key），而非整个证书！
        // 证书续期（换 Let's Encrypt 等 90 天证书）时，只要私钥不变，公钥就不变，无需更新。
        // 必须注意保留旧公钥在固定列表中直至新证书完全部署并正常运行至少 30-60天，以保证无缝切换。
        private static readonly byte[] PinningPublicKey = Convert.FromBase64String(
            "FGahX0ftgNOwCality+Mvi+4MO5RzlLzZAk18PViMqM=");

        // 远端拉取的证书 SHA256 指纹字典 (Host -> SHA256 Base64)
        private static Dictionary<string, string> PinnedCerts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// RootLatestUrl is cut just before its last '/', which drops latest.json, and then
        /// certs/pinned_certs.json is appended to the same directory. Both RootLatestUrl and
        /// RemoteCertsRelDir are constants, so it does not matter that they are declared below this
        /// static field.
        /// </summary>
        private static readonly string PinnedCertsUrl = $"{RootLatestUrl[..RootLatestUrl.LastIndexOf('/')]}/{RemoteCertsRelDir}/pinned_certs.json";
        private const string RemoteCertsRelDir = "certs";
        /// <summary>
        /// These flags are static, so every MainWindow instance shares them, just as it shares
        /// PinnedCerts.
        /// </summary>
        private static bool _fetchedRemoteCerts = false;
        private static bool _remoteFetchSucceeded = false;
        /// <summary>
        /// Guards PinnedCerts: the validation callback can run on any thread that HttpClient uses,
        /// so reads and writes of the dictionary must hold this lock.
        /// </summary>
        private static readonly object _pinnedCertsLock = new object();

        // 原生 /API/login 验证用的专属 Pinned Handler（TLS1.2 / TLS1.3）
        private static readonly HttpClientHandler _pinnedHandler = new()
        {
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,            
            ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
            {
                // If the platform's default validation reports no errors, the connection is
                // accepted here and no public-key comparison is made.
                if (errors == System.Net.Security.SslPolicyErrors.None) return true;
                if (cert == null) return false;
                // This is a second path to acceptance: the host name must match, the certificate
                // must pass Verify() on its own, and every status in the chain must be
                // PartialChain. Enumerable.All also returns true when ChainStatus is empty.
                if ((errors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == 0 &&
                    new X509Certificate2(cert.Export(X509ContentType.Cert))
                    .Verify() && chain!.ChainStatus.All(s => s.Status == X509ChainStatusFlags.PartialChain))   
                {                                                                                                 
                    return true;
                }

                // 1. 收集所有合法证书（含中间证书与根证书）的公钥哈希（强制断链权限）
                var trustedPublicKeys = new HashSet<string>();
                
                // These flags widen the policy of the chain that was passed in. The rebuild below
                // then tolerates an unknown CA, unknown revocation, invalid policy, name or basic
                // constraints, and expired or not-yet-valid certificates.
                chain!.ChainPolicy.VerificationFlags |= X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain!.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreEndRevocationUnknown;
                chain!.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
                chain!.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreRootRevocationUnknown;
                chain!.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreInvalidPolicy;
                chain!.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreInvalidName;
                chain!.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreInvalidBasicConstraints;
                chain!.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreNotTimeValid;
                
                // If the chain still cannot be built under the relaxed policy, the connection is
                // rejected before any hash is compared.
                if (!chain!.Build(new X509Certificate2(cert))) return false;
                
                foreach (var element in chain.ChainElements)
                {
                    // Each element in the chain, from the leaf up to the root, has its DER
                    // SubjectPublicKeyInfo hashed. The 32-byte SHA-256 result becomes a
                    // 44-character Base64 string, the same form used by PinnedCerts values and by
                    // PinningPublicKey.
                    byte[] pubKeyBytes = SHA256.HashData(element.Certificate.PublicKey.ExportSubjectPublicKeyInfo());
                    trustedPublicKeys.Add(Convert.ToBase64String(pubKeyBytes));
                }

                // 允许服务端证书（如绑定域名的 DV/OV 匹配等）因链不完整缺失根证书引发的 NotTimeValid / RevocationStatusUnknown 问题
                bool onlyAllowedErrors = (errors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) == 0;


                // 2. 比对白名单中的公钥哈希（匹配链中任意证书即放行）
                lock (_pinnedCertsLock)
                {
                    // 优先比对远端拉取的指纹字典（支持动态多域名认证以及所有公钥比对）
                    if (PinnedCerts.Count > 0)
                    {
                        // Only the dictionary values are used and the host keys are never looked
                        // up, so a listed hash for any host accepts a connection to any host.
                        foreach (var hash in PinnedCerts.Values)
                        {
                            // onlyAllowedErrors is also required here. For example, errors of
                            // RemoteCertificateChainErrors | RemoteCertificateNameMismatch leave
                            // NameMismatch once the chain bit is masked off, so even a pinned key
                            // is refused.
                            if (trustedPublicKeys.Contains(hash) && onlyAllowedErrors) return true;
                        }
                    }

                    // Fallback 硬编码指纹
                    if (trustedPublicKeys.Contains(Convert.ToBase64String(PinningPublicKey)) && onlyAllowedErrors) return true;
                }

                // Reached when no chain key matches either the remote list or the built-in key, or
                // when errors other than chain errors are present.
                return false; // 公钥不在信任链中，拒绝连接
            }
        };
        #endregion

        // 用于登录的认证专属 Client
        private static readonly HttpClientHandler authHandler = _pinnedHandler;

        // 全局调用的 HttpClient 替换为 Pinned Client
        private static readonly HttpClient httpClient = new HttpClient(_pinnedHandler)
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        // 专用于登录调用的 HttpClient
        private static readonly HttpClient authClient = new HttpClient(authHandler)
        {
            Timeout = TimeSpan.FromSeconds(30) // 30秒超时
        };

        // 第三次备用请求：不走动态证书解析的 Client，仅由系统证书链自身验证
        private static readonly HttpClient unpinnedClient = new HttpClient(new HttpClientHandler())
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        // 镜像站 API Base URL
        private const string MirrorBaseUrl = "https://203.0.113.10:3001/navdata_sep";
        /// <summary>
        /// Sent as the mirror-token default header on every _mirrorClient request, together with
        /// mirror-make-by. That client uses a plain handler, so its TLS checks come from the system
        /// alone.
        /// </summary>
        private const string MirrorToken = "YOUR_MIRROR_TOKEN";

        // 第四次备用镜像请求的 HttpClient（固定 IP + mirror-token 认证）
        private static readonly HttpClient _mirrorClient = new HttpClient(new HttpClientHandler())
        {
            Timeout = TimeSpan.FromMinutes(30),
            DefaultRequestHeaders =
            {
                { "mirror-token", MirrorToken },
                { "mirror-make-by", "RalvoRio" }
            }
        };

        // ==================== 动态 API 路由状态 ====================
        private bool _useMirror = false; // 是否使用镜像站

        // 镜像相关
        private const string RootLatestUrl = "https://dl.navhost.example/navdata_sep/latest.json";
        /// <summary>
        /// The $ prefix has no placeholders, so this remains an ordinary compile-time constant.
        /// </summary>
        private const string FssManifestUrl = $"https://dl.navhost.example/navdata_sep/fss/manifest.json";
        
        // App配置文件，包含队列号、限速等高可变参数
        private const string AppCfgUrl = $"https://www.navhost.example/app_cfg.json";

        // 各 Tab 的 manifest 缓存
        private App1.ProductManifest fenixManifest;
        /// <summary>
        /// Each product tab keeps its own ProductManifest field. They all start out null until
        /// something assigns them.
        /// </summary>
        private App1.ProductManifest pmdgManifest;
        private App1.ProductManifest iniManifest;
        private App1.ProductManifest aerosoftManifest;
        private App1.ProductManifest fycycManifest;
        private App1.ProductManifest cssManifest;
        private App1.ProductManifest iflyManifest;
        private App1.ProductManifest tfdiManifest;
        private App1.ProductManifest fslManifest;
        private App1.ProductManifest ascrjManifest;
        // FSS 整合包 manifest（来自 navdata_sep/fss/manifest.json）
        private App1.FssManifest fssManifest;

        private Microsoft.UI.Xaml.UIElement previousGrid;

        private bool isOperationRunning = false;

        // ==================== Web 面板状态 ====================
        private bool isWebLoggedIn = false;     // 是否已登录网站账户
        private int webNavCounter = 0;          // 防止多次加载竞态

        // ==================== Chart (Navigraph) 面板状态 ====================
        private int chartNavCounter = 0;        // Navigraph 加载竞态计数器

        private bool isMapLoaded = false;       // Web WebView 是否已加载完成（2s delay 后）
        private bool isChartLoaded = false;    // Chart WebView 是否已加载完成（2s delay 后）
        private bool isMetarLoaded = false;     // METAR WebView 是否已加载完成（5s delay 后）
        private int metarNavCounter = 0;        // METAR 导航计数器
        private bool isWebViewReady = false;   // WebView2（Web + Chart）是否已初始化完成
        private bool isEmapDisabled = false;    // Web 面板是否被管理员禁用
        private bool isChartDisabled = false;    // Chart 面板是否被管理员禁用
        private bool isConfigLoaded = false;   // 配置（公告/禁用状态）是否已加载完成

        // ==================== 页面更新检查状态 ====================
        private CancellationTokenSource? _fenixCts;
        /// <summary>
        /// Each product has a CancellationTokenSource paired with a ManualResetEventSlim. Wait
        /// blocks while the event is reset and passes once it is set, so the event can pause work
        /// without cancelling it.
        /// </summary>
        private CancellationTokenSource? _fenixV3Cts;
        private CancellationTokenSource? _pmdgCts;
        private CancellationTokenSource? _iniCts;
        private CancellationTokenSource? _aerosoftCts;
        private ManualResetEventSlim? _fenixPauseEvent; // 专属暂停控制
        private ManualResetEventSlim? _fenixV3PauseEvent;
        private ManualResetEventSlim? _pmdgPauseEvent;
        private ManualResetEventSlim? _iniPauseEvent;
        private ManualResetEventSlim? _aerosoftPauseEvent;
        private CancellationTokenSource? _aerosoftCrjCts;
        private ManualResetEventSlim? _aerosoftCrjPauseEvent;
        private CancellationTokenSource? _fycycCts;
        private ManualResetEventSlim? _fycycPauseEvent;
        private CancellationTokenSource? _cssCts;
        private ManualResetEventSlim? _cssPauseEvent;
        private CancellationTokenSource? _iflyCts;
        private ManualResetEventSlim? _iflyPauseEvent;
        private CancellationTokenSource? _tfdiCts;
        private ManualResetEventSlim? _tfdiPauseEvent;
        private CancellationTokenSource? _fslCts;
        private ManualResetEventSlim? _fslPauseEvent;

        // ==================== 文件锁 & 应用版本更新状态机 ====================
        // 【单例保护】全局互斥量，跨进程检测：若另一个 WinUI 3 实例正在运行，则拒绝启动第二个实例。
        // 使用命名互斥量（Local\RalvoRio_Setup_Mutex）而不是文件锁，
        // 把“单例检测”与“安装包文件锁”拆开，避免 CleanupOldSetupFiles();
        // 尝试删除同名安装包时误判为“另一个实例正在运行”。
        private const string AppMutexName = "RalvoRio_Setup_Mutex";
        /// <summary>
        /// This file name is distinct from AppMutexName, so the single-instance check and the
        /// installer file are separate resources.
        /// </summary>
        private const string AppSetupFileName = "RalvoRio_Setup.exe";
        private bool IsAppUpdatePreparing = false;       // 是否正在准备应用更新（清理旧文件，准备下载）
        /// <summary>
        /// Cancelling this source stops the app-update download, while _appUpdateDialog,
        /// _appUpdateProgressBar and _appUpdateStatusText hold the controls that show its progress.
        /// </summary>
        private CancellationTokenSource? _appUpdateCts; // 应用更新取消令牌
        private ContentDialog? _appUpdateDialog;         // 更新下载进度弹窗
        private ProgressBar? _appUpdateProgressBar;
        private TextBlock? _appUpdateStatusText;
        /// <summary>
        /// Static and shared by all windows, unlike the other update fields, which are per
        /// instance.
        /// </summary>
        private static string _appUpdateCacheDir = "";   // WinUI 3 默认缓存下载目录

        // ==================== BLUEBIRD 状态 ====================
        private CancellationTokenSource _blueBirdCts;
        /// <summary>
        /// BlueBird uses the same cancel-plus-pause pairing as the product tabs, with its own
        /// availability flag.
        /// </summary>
        private ManualResetEventSlim _blueBirdPauseEvent;
        private bool isBlueBirdUpdateAvailable = false;

        private CancellationTokenSource? _fssCts;
        private ManualResetEventSlim? _fssPauseEvent;
        private bool isFssUpdateAvailable = false;  // FSS 是否有密钥匹配的磁盘数据可更新

        // ==================== 托盘 & 关闭行为 ====================
        private CloseBehavior _closeBehavior = CloseBehavior.ShowPrompt;
        /// <summary>
        /// Stays null until a tray icon is created, so code that uses it must check for null first.
        /// </summary>
        private TrayIcon? _trayIcon;
        private bool _isExitingForReal = false;  // 是否为真正的退出（用于区分 X 按钮）
        /// <summary>
        /// The AppWindow is where WinUI 3 lets the window intercept closing. _isExitingForReal
        /// tells a genuine exit apart from a close request that _closeBehavior should handle.
        /// </summary>
        private AppWindow? _appWindow;           // AppWindow API（WinUI 3 关闭拦截入口）

        // 图标版本状态
        private bool isFenixUpdateAvailable;
        /// <summary>
        /// These are bool fields, so each product's update indicator starts out false.
        /// </summary>
        private bool isFenixV3UpdateAvailable;
        private bool isPmdgUpdateAvailable;
        private bool isIniUpdateAvailable;
        private bool isAerosoftUpdateAvailable;
        private bool isFycycUpdateAvailable;
        private bool isCssUpdateAvailable;
        private bool isIflyUpdateAvailable;
        private bool isTfdiUpdateAvailable;
        private bool isFslUpdateAvailable;

        // 【私有成员变量】可写数据根目录（设置、日志等）

        private static readonly string WritableDir;

        // Tab 切换防重入锁：防止用户快速连续点击导致 UI 状态竞争
        private bool isUpdatingSelection = false;

        // 登录客户端的 HttpClientHandler（静态构造函数换成带 Cookie 容器的处理器，保存登录会话）
        private static readonly HttpClientHandler loginHandler = authHandler;

        // 普通账户登录专用 HttpClient
        private static readonly HttpClient loginClient = authClient;

        private bool isSimBriefLoaded = false; // SimBrief 是否已加载

        // FSS 可安装的飞机资产文件夹
        private static readonly string[] FssAircraftFolders = new[]
        {
            "FanToPlay", "BridgetoPlay", "Boom"
        };

        /// <summary>
        /// 20 (0x14) is the Windows virtual-key code for Caps Lock, meant for GetKeyState. In
        /// GetKeyState's result, the low-order bit is set when the key is toggled on.
        /// </summary>
        private const int VK_CAPITAL = 20;
        /// <summary>
        /// This is also 20, but it is unrelated to VK_CAPITAL: it is the DWM attribute id that
        /// DwmSetWindowAttribute uses for the dark title bar.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        #region WindowsAPI
        /// <summary>
        /// attrValue is passed by reference and attrSize gives its length in bytes, which is 4 for
        /// an int. The return value is an HRESULT, where 0 means success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int attrValue, int attrSize);


        /// <summary>
        /// Returns a PIDL for the chosen folder, or IntPtr.Zero if the user cancels the dialog. A
        /// non-zero PIDL has to be released with CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

        /// <summary>
        /// pszPath must point to a buffer the caller allocates, large enough for a full path in
        /// Unicode characters. The function returns false if the PIDL is not a file-system folder.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SHGetPathFromIDList(IntPtr pidl, IntPtr pszPath);

        /// <summary>
        /// Frees memory allocated by COM, such as the PIDL returned by SHBrowseForFolder. Skipping
        /// this call leaks that memory on every folder pick.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern void CoTaskMemFree(IntPtr pv);


        /// <summary>
        /// The high-order bit of the returned short is set while the key is held down, which makes
        /// the value negative. The low-order bit reports the toggle state.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetKeyState(int nVirtKey);


        #endregion
    }
}
