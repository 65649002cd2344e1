/*
 * Declares MainWindow's site roots, JSON options and window state, plus the small nested types
 * other parts of the window use. The three _ini properties read the INI page's controls afresh on
 * every access and keep no copies, so they always match the current folder text, list and
 * selection. UpdateLinkRun and UpdateLogLinkRun are inline spans for update text, and only an
 * "active" UpdateLinkRun becomes clickable.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RalvoRio
{
    public sealed partial class MainWindow
    {
        // ==================== 网站登录 ====================
        // 会员登录站点根（退出登录时按此站点清理服务器登录 Cookie）
        private const string AuthDomain = "https://naip.oceannav.example/";
        // 航图系统根（与 chart/api.php 会话查询同一目录）
        private const string ChartDomain = "https://www.navdata.example/chart/";
        // 登录校验请求头 X-Alnevex-Token，与 MirrorToken 一样由部署时填写
        private readonly string dynamicUpdaterToken = "YOUR_UPDATER_TOKEN";

        // 清单 JSON 解析选项（字段名不区分大小写）
        private static readonly JsonSerializerOptions JsonLowerCaseOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            TypeInfoResolver = AppJsonSerializerContext.Default
        };

        // Banner 点击的备用链接
        private string _targetUrl;
        private WebView2 _bannerWebView;

        // BlueBird 自定义下载目录（不存在时下载到模拟器目录）
        private string customInstallPath;

        // 窗口当前的真实缩放值
        private double dynamicScale => Content?.XamlRoot?.RasterizationScale ?? 1.0;

        // ==================== INI 备份 ====================
        // BackupIni_Click reads the iniBuilds page's own state: its Community folder (null when
        // empty), the rows ScanIniAircrafts lists and the FolderNames of the rows selected there.
        private string _iniCommunityPath => string.IsNullOrEmpty(IniCurrentPath?.Text) ? null : IniCurrentPath.Text;
        /// <summary>
        /// When ItemsSource is not a List&lt;PmdgAircraftModel&gt;, for example while still unset,
        /// a new empty list is returned, so items added to the result are lost.
        /// </summary>
        private List<PmdgAircraftModel> _iniAircrafts => IniAircraftListView?.ItemsSource as List<PmdgAircraftModel> ?? new List<PmdgAircraftModel>();
        /// <summary>
        /// A null list view short-circuits the whole chain to an empty set, and duplicate
        /// FolderNames among selected rows collapse into one entry.
        /// </summary>
        private HashSet<string> _selectedIniFolders => IniAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().Select(a => a.FolderName).ToHashSet() ?? new HashSet<string>();

        // 关闭窗口时的行为（注册表中按 0–2 存储）
        private enum CloseBehavior
        {
            /// <summary>
            /// These numbers are what gets stored, so renumbering the members would make stored
            /// choices map to a different behavior.
            /// </summary>
            ShowPrompt = 0,
            MinimizeToTray = 1,
            ExitDirectly = 2
        }

        // SHBrowseForFolder 参数（Win32 BROWSEINFOW 字段顺序）
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BROWSEINFO
        {
            /// <summary>
            /// Sequential layout with Unicode marshalling keeps the fields in BROWSEINFOW order, so
            /// they must not be reordered; pszDisplayName is a raw pointer, so the caller supplies
            /// a writable character buffer for it.
            /// </summary>
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            public IntPtr pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public IntPtr lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        public class RevItem
        {
            public App1.Revision Revision { get; set; }
        }

        public class AircraftModel
        {
            public string Name { get; set; }
        }

        // BlueBird 安装前备份的闭包状态
        private sealed class BlueBirdBackupState
        {
            /// <summary>
            /// All three fields must be set before BackupSelected runs, because it only forwards
            /// baseDir and the list to BackupBlueBirdData.
            /// </summary>
            public MainWindow window;
            public List<PmdgAircraftModel> selectedAircrafts;
            public string baseDir;

            internal void BackupSelected() => window.BackupBlueBirdData(baseDir, selectedAircrafts);
        }
    }

    /// <summary>
    /// 更新提示条中的一段文字；"active" 段为可点击链接，点击后打开 DownloadUrl。
    /// </summary>
    public class UpdateLinkRun : Span
    {
        /// <summary>
        /// The Text property reads and writes this one Run, so changing Text later updates the
        /// shown text whether the run sits in the span or inside the Hyperlink.
        /// </summary>
        private readonly Run _run = new Run();

        public string Kind { get; }
        public string Text { get => _run.Text; set => _run.Text = value; }
        public string DownloadUrl { get; set; }

        public UpdateLinkRun(string text, string kind, string downloadUrl = null)
        {
            Kind = kind;
            DownloadUrl = downloadUrl;
            _run.Text = text;
            // Only the exact, case-sensitive kind "active" gets a link; any other kind, null
            // included, is added as plain text.
            if (kind != "active")
            {
                Inlines.Add(_run);
                return;
            }
            var link = new Hyperlink();
            link.Inlines.Add(_run);
            link.Click += (s, e) =>
            {
                // DownloadUrl is read at click time, so a URL set after construction is used; a
                // null or relative URL fails TryCreate and the click does nothing.
                if (Uri.TryCreate(DownloadUrl, UriKind.Absolute, out var uri))
                    _ = Windows.System.Launcher.LaunchUriAsync(uri);
            };
            Inlines.Add(link);
        }
    }

    /// <summary>
    /// 更新日志/通告的一段文字。
    /// </summary>
    public class UpdateLogLinkRun : Span
    {
        public UpdateLogLinkRun(string text)
        {
            Inlines.Add(new Run { Text = text });
        }
    }
}
