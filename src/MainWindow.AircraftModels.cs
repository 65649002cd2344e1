/*
 * Builds display rows for installed aircraft add-ons and their navigation data versions, and hosts
 * a Win32 notification-area icon for the main window. Each scan method takes a package folder, a
 * label prefix and a simulator version, and looks for its known aircraft folders. It then works
 * out where the simulator keeps the writable work copy for a Store or standard install of 2020 or
 * 2024, reads a cycle plus revision from a JSON, SQLite or VFS file, and compares it with the
 * latest known version to choose a suffix and brush colour. Read failures are logged through
 * AddLog and shown in the row rather than thrown. TrayIcon adds the icon, subclasses the window to
 * receive its clicks and raises RestoreRequested or ExitRequested.
 */
namespace RalvoRio;

using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using WinRT.Interop;
using Colors = Microsoft.UI.Colors;
using System.Runtime.InteropServices;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// One row in the aircraft list; reused by every scan method here, including the CSS row, which
    /// sets only the display fields.
    /// </summary>
    public class PmdgAircraftModel
    {
        public string FolderName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// Data folder inside the installed package.
        /// </summary>
        public string NavDataPath { get; set; } = "";
        /// <summary>
        /// Writable work copy of the data under the simulator's WASM or Packages area; it is an
        /// empty string when a Store install has no package root.
        /// </summary>
        public string CacheDataPath { get; set; } = "";
        /// <summary>
        /// Stays at this default when a source exists but yields no version, such as an empty
        /// SQLite header table or a JSON root that is not an object.
        /// </summary>
        public string VersionInfo { get; set; } = "未知版本";
        /// <summary>
        /// Gray is neutral or unknown, OrangeRed marks an update or a read error, and Green marks a
        /// match with the latest version.
        /// </summary>
        public SolidColorBrush VersionColor { get; set; } = new SolidColorBrush(Colors.Gray);
    }

    /// <summary>
    /// Status text and brush pair; nothing in this file fills it.
    /// </summary>
    public class FenixStatusItem
    {
        public string StatusText { get; set; } = "";
        public SolidColorBrush StatusColor { get; set; } = new SolidColorBrush(Colors.Gray);
    }

    /// <summary>
    /// Returns one row if the aerosoft-crj folder exists under path, otherwise an empty list; a
    /// blank or missing path also gives an empty list.
    /// </summary>
    private List<PmdgAircraftModel> ScanAerosoftCrjModels(string path, string prefix, string version, ref string latestVersionCrj)
    {
        var list = new List<PmdgAircraftModel>();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return list;
        // Any version string other than "2024" is treated as the 2020 layout.
        var isV24 = version == "2024";
        // The Store flags are fields set elsewhere; they choose between the Store package
        // LocalState tree and the roaming AppData tree below.
        var isStore = isV24 ? isAerosoft2024Store : isAerosoft2020Store;
        // May be null; for a Store install that leaves workPath empty.
        var storeRoot = FindStorePackageRoot(isV24);
        var aerosoftFolders = new[] { "aerosoft-crj" }.Select(f => Path.Combine(path, f)).Where(Directory.Exists).ToArray();
        foreach (var acDir in aerosoftFolders)
        {
            var folderName = Path.GetFileName(acDir);
            var navPath = Path.Combine(acDir, "Data", "NavData");
            var workPath = "";
            if (isV24)
            {
                // The 2024 layout keeps work data under WASM\MSFS2020\<folder>, and the 2020
                // layout keeps it under packages\<folder>.
                if (isStore && storeRoot != null) workPath = Path.Combine(storeRoot, "LocalState", "WASM", "MSFS2020", folderName, "work", "Data", "NavData");
                else if (!isStore) workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2020", folderName, "work", "Data", "NavData");
            }
            else
            {
                if (isStore && storeRoot != null) workPath = Path.Combine(storeRoot, "LocalState", "packages", folderName, "work", "Data", "NavData");
                else if (!isStore) workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "Data", "NavData");
            }

            var item = new PmdgAircraftModel { FolderName = folderName, DisplayName = prefix + "Aerosoft CRJ", NavDataPath = navPath, CacheDataPath = workPath };
            // With an empty workPath this is the bare relative name "cycle.json", so the fallback
            // below normally takes over.
            var cycleFile = Path.Combine(workPath, "cycle.json");
            if (!File.Exists(cycleFile))
            {
                // Falls back to the copy shipped in the package when the work copy is absent.
                cycleFile = Path.Combine(navPath, "cycle.json");
            }

            if (File.Exists(cycleFile))
            {
                try
                {
                    var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(cycleFile));
                    var val = "";
                    if (root is System.Text.Json.Nodes.JsonObject obj)
                    {
                        // The version key is cycle and revision joined as text, for example cycle
                        // "2401" and revision "1" give "24011"; a missing key adds nothing.
                        val = (obj["cycle"]?.ToString() ?? "") + (obj["revision"]?.ToString() ?? "");
                    }
                    if (!string.IsNullOrEmpty(val))
                    {
                        // An empty latest version means no comparison is possible, so the value is
                        // shown plain in gray.
                        if (!string.IsNullOrEmpty(latestVersionCrj))
                        {
                            // The comparison is exact and ordinal, so any difference, including an
                            // older or newer value, is reported as updatable.
                            if (val != latestVersionCrj) { item.VersionInfo = val + " (可更新)"; item.VersionColor = new SolidColorBrush(Colors.OrangeRed); }
                            else { item.VersionInfo = val + " (最新)"; item.VersionColor = new SolidColorBrush(Colors.Green); }
                        }
                        else
                        {
                            item.VersionInfo = val;
                            item.VersionColor = new SolidColorBrush(Colors.Gray);
                        }
                    }
                    else
                    {
                        item.VersionInfo = "无数据";
                        item.VersionColor = new SolidColorBrush(Colors.Gray);
                    }
                }
                catch (Exception ex)
                {
                    // Invalid JSON or an I/O error lands here; the row is still added so the
                    // aircraft stays visible.
                    AddLog($"读取 CRJ cycle.json 失败 ({folderName}): {ex.Message}");
                    item.VersionInfo = "读取异常";
                    item.VersionColor = new SolidColorBrush(Colors.OrangeRed);
                }
            }
            else { item.VersionInfo = "无数据"; item.VersionColor = new SolidColorBrush(Colors.Gray); }
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Same flow as the CRJ scan, but the version comes from the header table of a SQLite database
    /// in the work folder, with no fallback to the package folder.
    /// </summary>
    private List<PmdgAircraftModel> ScanFYCYCModels(string path, string prefix, string version, ref string latestVersion)
    {
        var list = new List<PmdgAircraftModel>();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return list;
        var isV24 = version == "2024";
        var isStore = isV24 ? isFycyc2024Store : isFycyc2020Store;
        var storeRoot = FindStorePackageRoot(isV24);
        var fycycFolders = new[] { "fycyc-aircraft-c919x" }.Select(f => Path.Combine(path, f)).Where(Directory.Exists).ToArray();
        foreach (var acDir in fycycFolders)
        {
            var folderName = Path.GetFileName(acDir);
            // This package path is stored on the row but not read here.
            var navPath = Path.Combine(acDir, "work", "NavigationData");
            var workPath = "";
            if (isV24)
            {
                if (isStore && storeRoot != null) workPath = Path.Combine(storeRoot, "LocalState", "WASM", "MSFS2020", folderName, "work", "NavigationData");
                else if (!isStore) workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2020", folderName, "work", "NavigationData");
            }
            else
            {
                if (isStore && storeRoot != null) workPath = Path.Combine(storeRoot, "LocalState", "packages", folderName, "work", "NavigationData");
                else if (!isStore) workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "NavigationData");
            }

            // Derives the type label from the folder name, so "fycyc-aircraft-c919x" shows as
            // "C919X".
            var acType = folderName.Replace("fycyc-aircraft-", "").ToUpper();
            var item = new PmdgAircraftModel { FolderName = folderName, DisplayName = prefix + "FYCYC " + acType, NavDataPath = navPath, CacheDataPath = workPath };
            var s3db = Path.Combine(workPath, "db.s3db");
            // When db.s3db is missing, a lone *.s3db file in the work folder is used; zero or
            // several matches leave the missing path, so the row reads "无数据".
            if (!File.Exists(s3db) && Directory.Exists(workPath))
            {
                var s3dbs = Directory.GetFiles(workPath, "*.s3db");
                if (s3dbs.Length == 1) s3db = s3dbs[0];
            }
            if (File.Exists(s3db))
            {
                try
                {
                    // Opens read-only with pooling off, so the file is not locked after the using
                    // scope ends.
                    using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={s3db};Mode=ReadOnly;Pooling=False;");
                    conn.Open();
                    // Reads only the first header row; an empty table leaves VersionInfo at its
                    // default.
                    var cmd = conn.CreateCommand(); cmd.CommandText = "SELECT cycle, revision FROM tbl_hdr_header LIMIT 1";
                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        // Null columns read through the reader's ToString, and the two parts are
                        // joined the same way as the JSON case.
                        var val = (r["cycle"]?.ToString() ?? "") + (r["revision"]?.ToString() ?? "");
                        if (!string.IsNullOrEmpty(latestVersion)) { if (val != latestVersion) { item.VersionInfo = val + " (可更新)"; item.VersionColor = new SolidColorBrush(Colors.OrangeRed); } else { item.VersionInfo = val + " (最新)"; item.VersionColor = new SolidColorBrush(Colors.Green); } }
                        else { item.VersionInfo = val; item.VersionColor = new SolidColorBrush(Colors.Gray); }
                    }
                }
                catch (Exception ex)
                {
                    AddLog($"读取 FYCYC 数据库失败 ({folderName}): {ex.Message}");
                    item.VersionInfo = "读取异常";
                    item.VersionColor = new SolidColorBrush(Colors.OrangeRed);
                }
            } else { item.VersionInfo = "无数据"; item.VersionColor = new SolidColorBrush(Colors.Gray); }
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Four cases: no installed version gives "未检测到 css-core" in gray; a known latest that differs
    /// gives updatable; a known latest that matches gives latest; an unknown latest gives the plain
    /// version in gray.
    /// </summary>
    private PmdgAircraftModel CreateCssModel(string label, string version, string latestVersionCss)
    {
        string ver;
        SolidColorBrush col;
        if (string.IsNullOrEmpty(version))
        {
            ver = "未检测到 css-core";
            col = new SolidColorBrush(Colors.Gray);
        }
        else if (!string.IsNullOrEmpty(latestVersionCss) && version != latestVersionCss)
        {
            ver = version + " (可更新)";
            col = new SolidColorBrush(Colors.OrangeRed);
        }
        else if (!string.IsNullOrEmpty(latestVersionCss))
        {
            ver = version + " (最新)";
            col = new SolidColorBrush(Colors.Green);
        }
        else
        {
            ver = version;
            col = new SolidColorBrush(Colors.Gray);
        }
        // FolderName and both paths stay empty, so this row carries only display data.
        return new PmdgAircraftModel
        {
            DisplayName = "MSFS " + label,
            VersionInfo = ver,
            VersionColor = col,
        };
    }

    /// <summary>
    /// Same flow as the CRJ scan, except that only the work copy's cycle.json is read and the
    /// package copy is never tried.
    /// </summary>
    private List<PmdgAircraftModel> ScanIflyModels(string path, string prefix, string version, ref string latestVersion)
    {
        var list = new List<PmdgAircraftModel>();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return list;
        var isV24 = version == "2024";
        var isStore = isV24 ? isIfly2024Store : isIfly2020Store;
        var storeRoot = FindStorePackageRoot(isV24);
        var iflyFolders = new[] { "ifly-aircraft-737max8" }.Select(f => Path.Combine(path, f)).Where(Directory.Exists).ToArray();
        foreach (var acDir in iflyFolders)
        {
            var folderName = Path.GetFileName(acDir);
            var navPath = Path.Combine(acDir, "Data", "navdata", "Permanent");
            var workPath = "";
            if (isV24)
            {
                if (isStore && storeRoot != null) workPath = Path.Combine(storeRoot, "LocalState", "WASM", "MSFS2020", folderName, "work", "navdata", "Permanent");
                else if (!isStore) workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2020", folderName, "work", "navdata", "Permanent");
            }
            else
            {
                if (isStore && storeRoot != null) workPath = Path.Combine(storeRoot, "LocalState", "packages", folderName, "work", "navdata", "Permanent");
                else if (!isStore) workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "navdata", "Permanent");
            }

            var item = new PmdgAircraftModel { FolderName = folderName, DisplayName = prefix + "iFly 737 MAX8", NavDataPath = navPath, CacheDataPath = workPath };
            var cycleFile = Path.Combine(workPath, "cycle.json");
            if (File.Exists(cycleFile))
            {
                try
                {
                    var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(cycleFile));
                    // A JSON root that is not an object leaves the default "未知版本" rather than
                    // "无数据".
                    if (root is System.Text.Json.Nodes.JsonObject obj)
                    {
                        var val = (obj["cycle"]?.ToString() ?? "") + (obj["revision"]?.ToString() ?? "");
                        if (!string.IsNullOrEmpty(latestVersion)) { if (val != latestVersion) { item.VersionInfo = val + " (可更新)"; item.VersionColor = new SolidColorBrush(Colors.OrangeRed); } else { item.VersionInfo = val + " (最新)"; item.VersionColor = new SolidColorBrush(Colors.Green); } }
                        else { item.VersionInfo = val; item.VersionColor = new SolidColorBrush(Colors.Gray); }
                    }
                }
                catch (Exception ex)
                {
                    AddLog($"读取 iFly cycle.json 失败 ({folderName}): {ex.Message}");
                    item.VersionInfo = "读取异常";
                    item.VersionColor = new SolidColorBrush(Colors.OrangeRed);
                }
            } else { item.VersionInfo = "无数据"; item.VersionColor = new SolidColorBrush(Colors.Gray); }
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Unlike the other scans, latestVersion is passed by value and the Store flags are resolved
    /// inside the loop.
    /// </summary>
    private List<PmdgAircraftModel> ScanAircraftsForTfdi(string path, string prefix, string version, string latestVersion)
    {
        var list = new List<PmdgAircraftModel>();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return list;
        var tfdiFolders = new[] { "tfdidesign-aircraft-md11" }.Select(f => Path.Combine(path, f)).Where(Directory.Exists).ToArray();
        foreach (var acDir in tfdiFolders)
        {
            var folderName = Path.GetFileName(acDir);
            var navPath = Path.Combine(acDir, "Data", "Primary");
            var isV24 = version == "2024";
            var isStore = isV24 ? isTfdi2024Store : isTfdi2020Store;
            var storeRoot = FindStorePackageRoot(isV24);
            var workPath = "";
            if (isV24)
            {
                // For 2024 this path uses the WASM\MSFS2024 subfolder, while the other scans here
                // use WASM\MSFS2020.
                if (isStore && storeRoot != null) workPath = Path.Combine(storeRoot, "LocalState", "WASM", "MSFS2024", folderName, "work", "Nav-Primary");
                else if (!isStore) workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2024", folderName, "work", "Nav-Primary");
            }
            else
            {
                if (isStore && storeRoot != null) workPath = Path.Combine(storeRoot, "LocalState", "packages", folderName, "work", "Nav-Primary");
                else if (!isStore) workPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "Nav-Primary");
            }

            var item = new PmdgAircraftModel { FolderName = folderName, DisplayName = prefix + "TFDi Design MD-11", NavDataPath = navPath, CacheDataPath = workPath };
            var cycleFile = Path.Combine(workPath, "cycle.json");
            // The package copy is used only when no work path could be formed (a Store install
            // with no root); a formed work path whose file is missing gives "无数据".
            if (string.IsNullOrEmpty(workPath))
            {
                cycleFile = Path.Combine(navPath, "cycle.json");
            }
            if (File.Exists(cycleFile))
            {
                try
                {
                    var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(cycleFile));
                    if (root is System.Text.Json.Nodes.JsonObject obj)
                    {
                        var val = (obj["cycle"]?.ToString() ?? "") + (obj["revision"]?.ToString() ?? "");
                        if (!string.IsNullOrEmpty(latestVersion)) { if (val != latestVersion) { item.VersionInfo = val + " (可更新)"; item.VersionColor = new SolidColorBrush(Colors.OrangeRed); } else { item.VersionInfo = val + " (最新)"; item.VersionColor = new SolidColorBrush(Colors.Green); } }
                        else { item.VersionInfo = val; item.VersionColor = new SolidColorBrush(Colors.Gray); }
                    }
                }
                catch (Exception ex)
                {
                    AddLog($"读取 TFDi cycle.json 失败 ({folderName}): {ex.Message}");
                    item.VersionInfo = "读取异常";
                    item.VersionColor = new SolidColorBrush(Colors.OrangeRed);
                }
            } else { item.VersionInfo = "无数据"; item.VersionColor = new SolidColorBrush(Colors.Gray); }
            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Walks every folder in FssAircraftFolders instead of one fixed name and skips the ones that
    /// are not installed.
    /// </summary>
    private List<PmdgAircraftModel> ScanAircraftsForFss(string path, string prefix, string version, string latestVersionFss)
    {
        var list = new List<PmdgAircraftModel>();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return list;

        var isV24 = version == "2024";
        var isStore = isV24 ? isFss2024Store : isFss2020Store;

        foreach (var folder in FssAircraftFolders)
        {
            var acDir = Path.Combine(path, folder);
            if (!Directory.Exists(acDir)) continue;

            var navPath = Path.Combine(acDir, "fss-wasm-data", "navdata.vfs");
            // Resolving the cache folder is left to a helper, which takes the same version and
            // Store choices the other scans make inline.
            var cacheDir = ResolveFssWorkPath(isV24, isStore, folder);

            var item = new PmdgAircraftModel
            {
                FolderName = folder,
                DisplayName = prefix + FolderDisplayName(folder),
                NavDataPath = navPath,
                CacheDataPath = cacheDir,
            };

            // Tries the work copy first and then the packaged navdata.vfs; a null result from both
            // means no readable cycle.
            var cycleInfo = FssVfs.TryReadCycle(Path.Combine(cacheDir, "navdata.vfs"))
                ?? FssVfs.TryReadCycle(navPath);
            if (cycleInfo is null)
            {
                item.VersionInfo = "无数据";
                item.VersionColor = new SolidColorBrush(Colors.Gray);
            }
            else
            {
                // VersionKey is compared as a string, the same way as the cycle plus revision keys
                // above.
                var ver = cycleInfo.Value.VersionKey;
                if (!string.IsNullOrEmpty(latestVersionFss))
                {
                    if (ver != latestVersionFss) { item.VersionInfo = ver + " (可更新)"; item.VersionColor = new SolidColorBrush(Colors.OrangeRed); }
                    else { item.VersionInfo = ver + " (最新)"; item.VersionColor = new SolidColorBrush(Colors.Green); }
                }
                else
                {
                    item.VersionInfo = ver;
                    item.VersionColor = new SolidColorBrush(Colors.Gray);
                }
            }

            list.Add(item);
        }
        return list;
    }

    /// <summary>
    /// Formats one backup category as an indented bullet line with its count, for example "  •
    /// &lt;name&gt;: 3 个".
    /// </summary>
    private string BuildBackupSummary(KeyValuePair<string, int> kv)
    {
        return $"  • {GetBackupManageDisplayName(kv.Key)}: {kv.Value} 个";
    }

    /// <summary>
    /// Shows the row only when val has visible text; a blank or null value collapses it and leaves
    /// the old text in tb untouched.
    /// </summary>
    internal static void SetRow(Grid row, TextBlock tb, string val)
    {
        if (!string.IsNullOrWhiteSpace(val))
        {
            tb.Text = val;
            row.Visibility = Visibility.Visible;
            return;
        }
        row.Visibility = Visibility.Collapsed;
    }

    /// <summary>系统托盘图标：恢复 / 退出。</summary>
    private sealed partial class TrayIcon : IDisposable
    {
        /// <summary>
        /// Application-range message the shell sends back to the window for icon mouse events.
        /// </summary>
        private const int WM_NOTIFYICON = 0x8000 + 1;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_COMMAND = 0x0111;
        /// <summary>
        /// Shell_NotifyIcon actions; NIM_MODIFY is declared but not sent here.
        /// </summary>
        private const int NIM_ADD = 0x0000, NIM_DELETE = 0x0002, NIM_MODIFY = 0x0001;
        private const int NIF_MESSAGE = 0x0001, NIF_ICON = 0x0002, NIF_TIP = 0x0004;
        private const int TPM_RIGHTBUTTON = 0x0002, TPM_RETURNCMD = 0x0100;
        private const int IMAGE_ICON = 1;
        private const int LR_LOADFROMFILE = 0x0010;
        private const int IDI_APPLICATION = 32512;

        public event Action? RestoreRequested;
        public event Action? ExitRequested;

        /// <summary>
        /// Window that owns the icon and receives its callback messages; it is also the subclassed
        /// window.
        /// </summary>
        private readonly nint _hwnd;
        /// <summary>
        /// Guards Show and Hide so the icon and subclass are added and removed once each.
        /// </summary>
        private bool _added;
        /// <summary>
        /// Holds the delegate passed to native code so it is not garbage collected while the
        /// subclass is installed.
        /// </summary>
        private SUBCLASSPROC? _subclassProc;
        /// <summary>The icon loaded from ron.ico, kept across Show calls and destroyed in Dispose.</summary>
        private nint _hicon;
        /// <summary>
        /// The window procedure is static, so events are routed to whichever instance last called
        /// Show.
        /// </summary>
        private static TrayIcon? s_current;

        public TrayIcon(nint hwnd) { _hwnd = hwnd; }

        public void Show()
        {
            // A second Show is ignored, so the icon is not added twice.
            if (_added) return;
            s_current = this;

            // 加载 .ico 文件
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "ron.ico");
            // Loads the file once; later Show calls after a Hide reuse the same handle.
            if (_hicon == nint.Zero) _hicon = LoadImage(System.IntPtr.Zero, iconPath, IMAGE_ICON, 0, 0, LR_LOADFROMFILE);

            // uID 1 identifies this icon; Hide must use the same hWnd and uID to delete it.
            var data = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = WM_NOTIFYICON,
                hIcon = _hicon != nint.Zero ? _hicon : LoadIcon(nint.Zero, IDI_APPLICATION),
                szTip = "RalvoRio",
            };
            Shell_NotifyIcon(NIM_ADD, ref data);
            _added = true;

            // The field is set before subclassing so the delegate stays referenced for as long as
            // the callback can fire.
            _subclassProc = SubclassWndProc;
            // Subclass id 1 must match the id passed to RemoveWindowSubclass in Hide.
            SetWindowSubclass(_hwnd, _subclassProc, 1, 0);
        }

        public void Hide()
        {
            if (!_added) return;
            // Removes the subclass before deleting the icon, so no further icon messages reach the
            // static handler.
            RemoveWindowSubclass(_hwnd, _subclassProc!, 1);
            var data = new NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _hwnd,
                uID = 1,
            };
            Shell_NotifyIcon(NIM_DELETE, ref data);
            _added = false;
            // Clears the static route so later messages cannot raise events on a hidden instance.
            s_current = null;
        }

        public void Dispose()
        {
            // Hide runs first so the icon is off the taskbar before its handle is destroyed;
            // calling Dispose twice is harmless because both steps check their state.
            Hide();
            if (_hicon != nint.Zero) { DestroyIcon(_hicon); _hicon = nint.Zero; }
        }

        /// <summary>
        /// For this callback message, lParam carries the mouse message that happened on the icon;
        /// every other message goes to DefSubclassProc.
        /// </summary>
        private static nint SubclassWndProc(nint hWnd, uint uMsg, nint wParam, nint lParam, nuint uIdSubclass, nuint dwRefData)
        {
            if (uMsg == WM_NOTIFYICON)
            {
                // A double click with the left button restores the window directly, without a
                // menu.
                if (lParam == WM_LBUTTONDBLCLK)
                {
                    s_current?.RestoreRequested?.Invoke();
                    return 0;
                }
                if (lParam == WM_RBUTTONUP)
                {
                    GetCursorPos(out var pt);
                    // The menu is built fresh on each right click and destroyed right after it
                    // returns.
                    var menu = CreatePopupMenu();
                    AppendMenu(menu, 0, 1, "恢复窗口");
                    AppendMenu(menu, 0, 2, "退出程序");
                    // Bringing the window to the foreground first lets the menu close when the
                    // user clicks elsewhere.
                    SetForegroundWindow(hWnd);
                    // TPM_RETURNCMD makes the call return the chosen item id (1 or 2, matching
                    // AppendMenu) instead of posting WM_COMMAND; it returns 0 when the menu is
                    // dismissed.
                    int cmd = TrackPopupMenu(menu, TPM_RIGHTBUTTON | TPM_RETURNCMD, pt.x, pt.y, 0, hWnd, nint.Zero);
                    // The menu is destroyed before the events run, so a handler that closes the
                    // window does not leave a menu handle behind.
                    DestroyMenu(menu);
                    if (cmd == 1) s_current?.RestoreRequested?.Invoke();
                    else if (cmd == 2) s_current?.ExitRequested?.Invoke();
                    return 0;
                }
            }
            // Passes all other messages down the subclass chain so the window keeps its normal
            // behaviour.
            return DefSubclassProc(hWnd, uMsg, wParam, lParam);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);
        [DllImport("user32.dll")] private static extern nint CreatePopupMenu();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenu(nint hMenu, int uFlags, int uIDNewItem, string lpNewItem);
        [DllImport("user32.dll")] private static extern bool DestroyMenu(nint hMenu);
        [DllImport("user32.dll")] private static extern int TrackPopupMenu(nint hMenu, int uFlags, int x, int y, int nReserved, nint hWnd, nint prcRect);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
        /// <summary>
        /// SetLastError is on, but the result is only checked for zero, and on failure the stock
        /// icon is used.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] private static extern nint LoadImage(nint hInst, string name, int type, int cx, int cy, int fuLoad);
        [DllImport("user32.dll")] private static extern nint LoadIcon(nint hInstance, nint lpIconName);
        [DllImport("user32.dll")] private static extern bool DestroyIcon(nint hIcon);
        /// <summary>
        /// The subclass callback runs on the window's thread, so RestoreRequested and ExitRequested
        /// are raised on the UI thread.
        /// </summary>
        [DllImport("Comctl32.dll", SetLastError = true)] private static extern bool SetWindowSubclass(nint hWnd, SUBCLASSPROC pfnSubclass, nuint uIdSubclass, nuint dwRefData);
        [DllImport("Comctl32.dll", SetLastError = true)] private static extern bool RemoveWindowSubclass(nint hWnd, SUBCLASSPROC pfnSubclass, nuint uIdSubclass);
        [DllImport("Comctl32.dll", SetLastError = true)] private static extern nint DefSubclassProc(nint hWnd, uint uMsg, nint wParam, nint lParam);
    }
}
