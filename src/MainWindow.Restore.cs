/*
 * Restores a navigation-data backup zip chosen in the backup list into the add-on's folder and,
 * for most add-on types, also into the simulator's cache copy of that data. One click handler
 * branches on currentRestoreType. Most branches take the aircraft folder name from the
 * underscore-separated zip name, read the simulator version from the zip's folder path, pick a
 * Community path from fields set elsewhere in the window, clear the target, extract with
 * ExtractZipAsync, and then mirror the result into a cache folder built for Store or non-Store
 * installs. RestoreStatusText, RestoreProgress and isOperationRunning are shared with the rest of
 * the window, and the flag and progress bar are reset in a finally block. After a successful
 * restore, the scan method that matches the type is called so the window shows the restored state.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI.ViewManagement;
using Microsoft.UI; // 必须有这个
using Microsoft.UI.Input;      // 鼠标指针类型

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// An async void click handler, so the try/catch below is what turns failures into a status
        /// message and a log line instead of letting them escape. Each branch does one of two
        /// things. It either writes a reason into RestoreStatusText and returns early, or it falls
        /// through to the shared success message, log entry and rescan that follow the branches.
        /// </summary>
        private async void RestoreConfirm_Click(object sender, RoutedEventArgs e)
        {
            // An earlier success left the text green; every message of this run starts uncoloured.
            RestoreStatusText.ClearValue(TextBlock.ForegroundProperty);
            // The selected list entry carries the backup's full zip path in its Tag. An entry
            // whose Tag is not a string is treated the same as having no selection.
            var selectedItem = BackupListView.SelectedItem as ListViewItem;
            // Returning here happens before isOperationRunning is raised and before the try block
            // starts, so no reset is needed on this path.
            if (selectedItem == null || !(selectedItem.Tag is string zipPath))
            {
                RestoreStatusText.Text = "请先选择备份文件";
                return;
            }

            RestoreStatusText.Text = "正在恢复选定的备份...";
            RestoreProgress.Visibility = Visibility.Visible;
            // The flag is raised only after the selection check has passed. The finally block
            // lowers it on every way out of the try, including the early returns inside the
            // branches and any exception.
            isOperationRunning = true;

            try
            {
                // Fenix needs no name parsing. The zip is extracted straight into the path held in
                // FenixPath, and SyncFenixNavCache then runs on that same path.
                if (currentRestoreType == "Fenix")
                {
                    await ExtractZipAsync(zipPath, FenixPath.Text, false);
                    SyncFenixNavCache(FenixPath.Text);
                }
                else if (currentRestoreType == "PMDG")
                {
                    // PMDG backup names split on underscores must give at least three parts, and
                    // the second part is the aircraft folder. For example, Type_folder_cycle
                    // splits into three parts and gives the folder name "folder".
                    var nameParts = Path.GetFileNameWithoutExtension(zipPath).Split('_');
                    if (nameParts.Length >= 3)
                    {
                        string folderName = nameParts[1];
                        var parentDir = Path.GetDirectoryName(zipPath);
                        // The simulator version is the name of the zip's grandparent folder. A zip
                        // at Backups\PMDG\2024\aircraft\x.zip has parent "aircraft" and
                        // grandparent "2024", so it gives 2024. A zip too near the drive root
                        // gives an empty string, which matches neither version.
                        string gameVer = new DirectoryInfo(parentDir ?? "").Parent?.Name ?? "";

                        // The tab selection supplies the default Community path. A version
                        // recognised in the zip's path then overrides it, but only if that
                        // version's path is set. So a 2024 backup with no 2024 path keeps whatever
                        // the tab chose.
                        string? currentCommunity = TabPMDG2020.IsChecked == true ? pmdgPath2020 : pmdgPath2024;
                        if (gameVer == "2020" && !string.IsNullOrEmpty(pmdgPath2020)) currentCommunity = pmdgPath2020;
                        if (gameVer == "2024" && !string.IsNullOrEmpty(pmdgPath2024)) currentCommunity = pmdgPath2024;

                        if (string.IsNullOrEmpty(currentCommunity))
                        {
                            RestoreStatusText.Text = "请返回上一页，提供有效的 MSFS Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        // Unlike most branches, this target is neither created nor cleared first.
                        // Config\NavData must already exist under the aircraft folder, and the
                        // archive is extracted over whatever that folder holds.
                        string targetNavDataPath = Path.Combine(currentCommunity, folderName, "Config", "NavData");
                        if (!Directory.Exists(targetNavDataPath))
                        {
                            RestoreStatusText.Text = $"未在当前 MSFS Community 路径下找到对应机模 ({folderName})！";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }
                        await ExtractZipAsync(zipPath, targetNavDataPath, false);

                        // 通过查询当前路径察觉是否为 Store 版本，以做出动态的推演和缓存补全
                        bool is2024 = gameVer == "2024";
                        // The Store flag is chosen by the version read from the zip path, not by
                        // the tab, so it always matches the cache layout picked below.
                        bool isStore = is2024 ? isPmdg2024Store : isPmdg2020Store;
                        string cacheNavDir = "";

                        // There are four possible cache locations. For 2024, both Store and
                        // non-Store installs use WASM\MSFS2024\<folder>\work\NavigationData, under
                        // either the package's LocalState or the roaming Application Data folder.
                        // The 2020 branch below uses packages instead of WASM.
                        if (is2024)
                        {
                            // For Store installs the cache root is found by going three levels up
                            // from the Community folder and then into LocalState. For example,
                            // C:\X\LocalCache\Packages\Community becomes C:\X. If the path is too
                            // shallow, GetDirectoryName returns null, cacheNavDir stays empty and
                            // the cache refresh below is skipped.
                            if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheNavDir = Path.Combine(packageRoot, "LocalState", "WASM", "MSFS2024", folderName, "work", "NavigationData"); }
                            else cacheNavDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2024", folderName, "work", "NavigationData");
                        }
                        else
                        {
                            // For 2020 Store installs the package root is found the same way, by
                            // going three levels up from the Community folder, but the cache then
                            // sits in LocalState\packages rather than under WASM.
                            if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheNavDir = Path.Combine(packageRoot, "LocalState", "packages", folderName, "work", "NavigationData"); }
                            else cacheNavDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "NavigationData");
                        }

                        // Only the top-level files of an existing cache folder are removed here;
                        // any subfolders inside it are left in place.
                        if (!string.IsNullOrEmpty(cacheNavDir) && Directory.Exists(cacheNavDir))
                        {
                            foreach (var f in Directory.GetFiles(cacheNavDir)) File.Delete(f);
                        }
                        if (!string.IsNullOrEmpty(cacheNavDir))
                        {
                            Directory.CreateDirectory(cacheNavDir);
                            // Only these three files are mirrored into the cache. Each is copied
                            // only if the extraction produced it in the Community NavData folder,
                            // and the copy overwrites any file already in the cache.
                            foreach (string fName in new[] { "cycle.json", "cycle_info.txt", "e_dfd_PMDG.s3db" })
                            {
                                string src = Path.Combine(targetNavDataPath, fName);
                                string dst = Path.Combine(cacheNavDir, fName);
                                if (File.Exists(src)) File.Copy(src, dst, true);
                            }
                        }
                    }
                    else
                    {
                        // A name with fewer than three underscore parts cannot name an aircraft
                        // folder, so nothing is touched on disk.
                        RestoreStatusText.Text = "无法识别所属机模，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                else if (currentRestoreType == "Ini")
                {
                    var nameParts = Path.GetFileNameWithoutExtension(zipPath).Split('_');
                    // Ini backups need only two name parts. The version and the Community path are
                    // resolved with the same override rule as PMDG, using the Ini path fields and
                    // tab.
                    if (nameParts.Length >= 2)
                    {
                        string folderName = nameParts[1]; // 获取备份时记录的机模原文件夹名
                        var parentDir = Path.GetDirectoryName(zipPath);
                        string gameVer = new DirectoryInfo(parentDir ?? "").Parent?.Name ?? "";

                        string? currentCommunity = TabIni2020.IsChecked == true ? iniPath2020 : iniPath2024;
                        if (gameVer == "2020" && !string.IsNullOrEmpty(iniPath2020)) currentCommunity = iniPath2020;
                        if (gameVer == "2024" && !string.IsNullOrEmpty(iniPath2024)) currentCommunity = iniPath2024;

                        if (string.IsNullOrEmpty(currentCommunity))
                        {
                            RestoreStatusText.Text = "请返回上一页，提供有效的 MSFS Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        string targetAcPath = Path.Combine(currentCommunity, folderName);
                        // A Community path that lacks the aircraft folder stops the restore before
                        // anything is deleted.
                        if (!Directory.Exists(targetAcPath))
                        {
                            RestoreStatusText.Text = $"未在当前 MSFS Community 路径下找到对应机模 ({folderName})！";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        string targetNavDataPath = Path.Combine(targetAcPath, "work", "NavigationData");
                        // The NavigationData folder is created if it is missing, so the clearing
                        // and extraction that follow always have a target folder to work on.
                        Directory.CreateDirectory(targetNavDataPath);

                        // 覆盖前强制清理旧数据
                        foreach (var f in Directory.GetFiles(targetNavDataPath)) File.Delete(f);
                        foreach (var d in Directory.GetDirectories(targetNavDataPath)) Directory.Delete(d, true);

                        await ExtractZipAsync(zipPath, targetNavDataPath, false);

                        bool is2024 = gameVer == "2024";
                        // The Store flag follows the version from the zip path, so the cache
                        // layout below matches the chosen Community path.
                        bool isStore = is2024 ? isIni2024Store : isIni2020Store;
                        string cacheNavDir = "";
                        
                        if (is2024)
                        {
                            // The cache folder name is the last segment of targetAcPath. That is
                            // the same folder name taken from the backup file name, because
                            // Path.Combine appended it as the final segment.
                            if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheNavDir = Path.Combine(packageRoot, "LocalState", "WASM", "MSFS2024", targetAcPath.Split(Path.DirectorySeparatorChar).Last(), "work", "NavigationData"); }
                            else cacheNavDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2024", targetAcPath.Split(Path.DirectorySeparatorChar).Last(), "work", "NavigationData");
                        }
                        else
                        {
                            if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheNavDir = Path.Combine(packageRoot, "LocalState", "packages", targetAcPath.Split(Path.DirectorySeparatorChar).Last(), "work", "NavigationData"); }
                            else cacheNavDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", targetAcPath.Split(Path.DirectorySeparatorChar).Last(), "work", "NavigationData");
                        }

                        // When a cache path could be built, the cache is emptied of files and
                        // subfolders and then refilled from the freshly extracted folder. Only
                        // top-level files are copied, so any subfolders from the archive exist
                        // only in the Community copy. An empty path skips this step without
                        // failing the restore.
                        if (!string.IsNullOrEmpty(cacheNavDir)) 
                        { 
                            if (Directory.Exists(cacheNavDir))
                            {
                                foreach (var f in Directory.GetFiles(cacheNavDir)) File.Delete(f);
                                foreach (var d in Directory.GetDirectories(cacheNavDir)) Directory.Delete(d, true);
                            }
                            Directory.CreateDirectory(cacheNavDir);
                            
                            foreach (var f in Directory.GetFiles(targetNavDataPath)) File.Copy(f, Path.Combine(cacheNavDir, Path.GetFileName(f)), true);
                        }
                    }
                    else
                    {
                        RestoreStatusText.Text = "无法识别所属机模，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                else if (currentRestoreType == "BlueBird")
                {
                    // BlueBird reads the version differently from the other branches: it uses the
                    // zip's direct parent folder, not the grandparent. Any name other than exactly
                    // 2024, including an empty one, selects the 2020 path, and no tab is
                    // consulted.
                    var nameParts = Path.GetFileNameWithoutExtension(zipPath).Split('_');
                    if (nameParts.Length >= 2)
                    {
                        string folderName = nameParts[1];
                        var parentDir = Path.GetDirectoryName(zipPath);
                        string gameDirName = string.IsNullOrEmpty(parentDir) ? "" : new DirectoryInfo(parentDir).Name;

                        bool restoreIs2024 = gameDirName == "2024";
                        string? currentCommunity = restoreIs2024 ? blueBirdPath2024 : blueBirdPath2020;

                        // The message names the version whose path is missing, because the version
                        // came from the backup's location and not from the user's tab choice.
                        if (string.IsNullOrEmpty(currentCommunity))
                        {
                            RestoreStatusText.Text = $"请返回上一页，提供有效的 MSFS {(restoreIs2024 ? "2024" : "2020")} Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        string targetAcPath = Path.Combine(currentCommunity, folderName);
                        if (!Directory.Exists(targetAcPath))
                        {
                            RestoreStatusText.Text = $"未在当前 MSFS Community 路径下找到对应机模 ({folderName})！";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        // Data\NavigationData inside the aircraft folder is created if needed and
                        // then emptied of files and subfolders, so that only the archive's
                        // contents remain after extraction.
                        string targetDataPath = Path.Combine(targetAcPath, "Data", "NavigationData");
                        Directory.CreateDirectory(targetDataPath);

                        foreach (var f in Directory.GetFiles(targetDataPath)) File.Delete(f);
                        foreach (var d in Directory.GetDirectories(targetDataPath)) Directory.Delete(d, true);

                        await ExtractZipAsync(zipPath, targetDataPath, false);

                        // ResolveBlueBirdCachePath supplies the cache folder from the version and
                        // folder name. An empty result skips the cache step, and the Community
                        // restore still counts as a success.
                        string cacheNavDir = ResolveBlueBirdCachePath(restoreIs2024, folderName);
                        if (!string.IsNullOrEmpty(cacheNavDir))
                        {
                            if (Directory.Exists(cacheNavDir))
                            {
                                foreach (var f in Directory.GetFiles(cacheNavDir)) File.Delete(f);
                                foreach (var d in Directory.GetDirectories(cacheNavDir)) Directory.Delete(d, true);
                            }
                            Directory.CreateDirectory(cacheNavDir);
                            foreach (var f in Directory.GetFiles(targetDataPath)) File.Copy(f, Path.Combine(cacheNavDir, Path.GetFileName(f)), true);
                        }
                    }
                    else
                    {
                        RestoreStatusText.Text = "无法识别所属机模，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                else if (currentRestoreType == "Aerosoft")
                {
                    // Two backup layouts share this type. CRJ backups have exactly aerosoft-crj as
                    // their second name part and at least three parts. Cycle backups have at least
                    // four parts. The CRJ test runs first, so a four-part aerosoft-crj name is
                    // always restored as CRJ.
                    var nameParts = Path.GetFileNameWithoutExtension(zipPath).Split('_');
                    var parentDir = Path.GetDirectoryName(zipPath);
                    string gameVer = new DirectoryInfo(parentDir ?? "").Parent?.Name ?? "";

                    if (nameParts.Length >= 3 && nameParts[1] == "aerosoft-crj")
                    {
                        string folderName = "aerosoft-crj";
                        // The CRJ restore reads its own tab, TabAerosoftCrj2020, for the default,
                        // but the same aerosoftPath fields and version override as the cycle
                        // layout.
                        string? currentCommunity = TabAerosoftCrj2020.IsChecked == true ? aerosoftPath2020 : aerosoftPath2024;
                        if (gameVer == "2020" && !string.IsNullOrEmpty(aerosoftPath2020)) currentCommunity = aerosoftPath2020;
                        if (gameVer == "2024" && !string.IsNullOrEmpty(aerosoftPath2024)) currentCommunity = aerosoftPath2024;

                        if (string.IsNullOrEmpty(currentCommunity))
                        {
                            RestoreStatusText.Text = "请返回上一页，提供有效的 MSFS Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        string targetAcPath = Path.Combine(currentCommunity, folderName);
                        if (!Directory.Exists(targetAcPath))
                        {
                            RestoreStatusText.Text = $"未在当前 MSFS Community 路径下找到对应机模 ({folderName})！";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        // The CRJ data lives in Data\NavData under the aircraft folder. It is
                        // created if missing and emptied before extraction.
                        string targetNavDataPath = Path.Combine(targetAcPath, "Data", "NavData");
                        Directory.CreateDirectory(targetNavDataPath);

                        foreach (var f in Directory.GetFiles(targetNavDataPath)) File.Delete(f);
                        foreach (var d in Directory.GetDirectories(targetNavDataPath)) Directory.Delete(d, true);

                        await ExtractZipAsync(zipPath, targetNavDataPath, false);

                        bool is2024 = gameVer == "2024";
                        bool isStore = is2024 ? isAerosoft2024Store : isAerosoft2020Store;
                        string cacheDataDir = "";

                        // Data 目录所在的缓存父级：WASM/MSFS2020/<folder>/work
                        if (is2024)
                        {
                            // For 2024 installs this cache path uses an MSFS2020 segment under
                            // WASM, while the PMDG and Ini branches use MSFS2024 there.
                            if (isStore)
                            {
                                var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity)));
                                if (packageRoot != null) cacheDataDir = Path.Combine(packageRoot, "LocalState", "WASM", "MSFS2020", folderName, "work", "Data", "NavData");
                            }
                            else
                            {
                                cacheDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2020", folderName, "work", "Data", "NavData");
                            }
                        }
                        else
                        {
                            if (isStore)
                            {
                                var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity)));
                                if (packageRoot != null) cacheDataDir = Path.Combine(packageRoot, "LocalState", "packages", folderName, "work", "Data", "NavData");
                            }
                            else
                            {
                                cacheDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "Data", "NavData");
                            }
                        }

                        // Here the cache folder is created before it is cleared, and the copy uses
                        // CopyDirectoryContents instead of the top-level file loop used by the
                        // Ini, BlueBird and Fycyc branches.
                        if (!string.IsNullOrEmpty(cacheDataDir))
                        {
                            Directory.CreateDirectory(cacheDataDir);
                            ClearDirectoryContents(cacheDataDir);
                            CopyDirectoryContents(targetNavDataPath, cacheDataDir);
                        }
                    }
                    else if (nameParts.Length >= 4)
                    {
                        string folderName = nameParts[1];
                        // 备份时将 "cycle1" 原样折叠存储，恢复时拆回纯数字
                        string cycleNumStr = nameParts[2].Replace("cycle", "");
                        // The fourth name part selects the destination. Exactly "cache" means the
                        // FMSData folder in the simulator's cache. Any other value means the
                        // work\FMSData folder inside the Community aircraft folder. In both cases
                        // the cycle number names the subfolder, so cycle2401 ends up in
                        // cycle_2401.
                        string cacheName = nameParts[3];

                        string? currentCommunity = TabAerosoft2020.IsChecked == true ? aerosoftPath2020 : aerosoftPath2024;
                        if (gameVer == "2020" && !string.IsNullOrEmpty(aerosoftPath2020)) currentCommunity = aerosoftPath2020;
                        if (gameVer == "2024" && !string.IsNullOrEmpty(aerosoftPath2024)) currentCommunity = aerosoftPath2024;

                        if (string.IsNullOrEmpty(currentCommunity))
                        {
                            RestoreStatusText.Text = "请返回上一页，提供有效的 MSFS Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        // The cycle destination is the only folder written for this layout.
                        // Nothing is copied between Community and cache afterwards.
                        string cacheFmsPath = "";

                        if (cacheName == "cache")
                        {
                            bool is2024 = gameVer == "2024";
                            bool isStore = is2024 ? isAerosoft2024Store : isAerosoft2020Store;
                            string cacheFmsBase = "";
                            
                            if (is2024)
                            {
                                if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheFmsBase = Path.Combine(packageRoot, "LocalState", "WASM", "MSFS2024", folderName, "work", "FMSData"); }
                                else cacheFmsBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2024", folderName, "work", "FMSData");
                            }
                            else
                            {
                                if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheFmsBase = Path.Combine(packageRoot, "LocalState", "packages", folderName, "work", "FMSData"); }
                                else cacheFmsBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "FMSData");
                            }
                            cacheFmsPath = Path.Combine(cacheFmsBase, "cycle_" + cycleNumStr);
                        }
                        else
                        {
                            // This path does not check that the aircraft folder exists.
                            // Directory.CreateDirectory further down builds the whole folder chain
                            // if it is missing.
                            cacheFmsPath = Path.Combine(currentCommunity, folderName, "work", "FMSData", "cycle_" + cycleNumStr);
                        }

                        // Only this one cycle folder is emptied. Other cycle_ folders next to it
                        // are left untouched, so several cycles can sit side by side.
                        if (Directory.Exists(cacheFmsPath))
                        {
                            foreach (var f in Directory.GetFiles(cacheFmsPath)) File.Delete(f);
                            foreach (var d in Directory.GetDirectories(cacheFmsPath)) Directory.Delete(d, true);
                        }

                        Directory.CreateDirectory(cacheFmsPath);
                        // The archive is extracted directly into the destination, with no second
                        // copy made anywhere else.
                        await ExtractZipAsync(zipPath, cacheFmsPath, false);
                    }
                    else
                    {
                        RestoreStatusText.Text = "无法识别所属机模，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                else if (currentRestoreType == "Fycyc")
                {
                    var nameParts = Path.GetFileNameWithoutExtension(zipPath).Split('_');
                    // At least four parts are needed because the folder name is everything between
                    // the first part and the last two. Joining with underscores keeps folder names
                    // that themselves contain underscores. For A_my_plane_x_y the parts are A, my,
                    // plane, x and y, so the folder is my_plane. With exactly four parts, only the
                    // second part remains.
                    if (nameParts.Length >= 4)
                    {
                        string folderName = string.Join("_", nameParts[1..^2]);
                        var parentDir = Path.GetDirectoryName(zipPath);
                        string gameVer = new DirectoryInfo(parentDir ?? "").Parent?.Name ?? "";

                        string? currentCommunity = TabFycyc2020.IsChecked == true ? fycycPath2020 : fycycPath2024;
                        if (gameVer == "2020" && !string.IsNullOrEmpty(fycycPath2020)) currentCommunity = fycycPath2020;
                        if (gameVer == "2024" && !string.IsNullOrEmpty(fycycPath2024)) currentCommunity = fycycPath2024;

                        if (string.IsNullOrEmpty(currentCommunity))
                        {
                            RestoreStatusText.Text = "请返回上一页，提供有效的 MSFS Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        string targetAcPath = Path.Combine(currentCommunity, folderName);
                        if (!Directory.Exists(targetAcPath))
                        {
                            RestoreStatusText.Text = $"未在当前 MSFS Community 路径下找到对应机模 ({folderName})！";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        string targetNavDataPath = Path.Combine(targetAcPath, "work", "NavigationData");
                        Directory.CreateDirectory(targetNavDataPath);

                        foreach (var f in Directory.GetFiles(targetNavDataPath)) File.Delete(f);
                        foreach (var d in Directory.GetDirectories(targetNavDataPath)) Directory.Delete(d, true);

                        // Extraction runs into a target that was just emptied, so the Community
                        // NavigationData holds exactly the archive's contents.
                        await ExtractZipAsync(zipPath, targetNavDataPath, false);

                        bool is2024 = gameVer == "2024";
                        bool isStore = is2024 ? isFycyc2024Store : isFycyc2020Store;
                        string cacheNavDir = "";

                        if (is2024)
                        {
                            // As in the Aerosoft branch, the 2024 cache path uses the MSFS2020
                            // segment under WASM.
                            if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheNavDir = Path.Combine(packageRoot, "LocalState", "WASM", "MSFS2020", folderName, "work", "NavigationData"); }
                            else cacheNavDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2020", folderName, "work", "NavigationData");
                        }
                        else
                        {
                            if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheNavDir = Path.Combine(packageRoot, "LocalState", "packages", folderName, "work", "NavigationData"); }
                            else cacheNavDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "NavigationData");
                        }

                        // The cache is cleared and refilled with the top-level files of the
                        // restored folder. Without a cache path, only the Community copy is
                        // restored.
                        if (!string.IsNullOrEmpty(cacheNavDir))
                        {
                            if (Directory.Exists(cacheNavDir))
                            {
                                foreach (var f in Directory.GetFiles(cacheNavDir)) File.Delete(f);
                                foreach (var d in Directory.GetDirectories(cacheNavDir)) Directory.Delete(d, true);
                            }
                            Directory.CreateDirectory(cacheNavDir);
                            foreach (var f in Directory.GetFiles(targetNavDataPath)) File.Copy(f, Path.Combine(cacheNavDir, Path.GetFileName(f)), true);
                        }
                    }
                    else
                    {
                        RestoreStatusText.Text = "无法识别所属机模，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                else if (currentRestoreType == "CSS")
                {
                    // CSS takes the Community path straight from the CSSPath text box and always
                    // targets css-core. The backup name is not parsed and no version is read from
                    // the zip's folders.
                    string currentCommunity = CSSPath?.Text ?? "";
                    if (string.IsNullOrEmpty(currentCommunity))
                    {
                        RestoreStatusText.Text = "请返回上一页，提供有效的 MSFS Community 路径";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }

                    string cssTarget = Path.Combine(currentCommunity, "css-core", "Data", "NavData", "Active");
                    Directory.CreateDirectory(cssTarget);

                    // Only files in Active are deleted before extraction; subfolders there are
                    // kept. No cache copy follows for this type.
                    foreach (var f in Directory.GetFiles(cssTarget)) File.Delete(f);

                    await ExtractZipAsync(zipPath, cssTarget, false);
                }
                else if (currentRestoreType == "Ifly")
                {
                    var nameParts = Path.GetFileNameWithoutExtension(zipPath).Split('_');
                    // iFly names use the same folder rule as Fycyc: four or more parts, with
                    // everything between the first part and the last two joined back with
                    // underscores.
                    if (nameParts.Length >= 4)
                    {
                        string folderName = string.Join("_", nameParts[1..^2]);
                        var parentDir = Path.GetDirectoryName(zipPath);
                        string gameVer = new DirectoryInfo(parentDir ?? "").Parent?.Name ?? "";

                        string? currentCommunity = TabIfly2020.IsChecked == true ? iflyPath2020 : iflyPath2024;
                        if (gameVer == "2020" && !string.IsNullOrEmpty(iflyPath2020)) currentCommunity = iflyPath2020;
                        if (gameVer == "2024" && !string.IsNullOrEmpty(iflyPath2024)) currentCommunity = iflyPath2024;

                        if (string.IsNullOrEmpty(currentCommunity))
                        {
                            RestoreStatusText.Text = "请返回上一页，提供有效的 MSFS Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        string targetAcPath = Path.Combine(currentCommunity, folderName);
                        if (!Directory.Exists(targetAcPath))
                        {
                            RestoreStatusText.Text = $"未在当前 MSFS Community 路径下找到对应机模 ({folderName})！";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        // Data\navdata\Permanent is created if needed and fully emptied, then
                        // receives the archive's contents.
                        string targetNavDataPath = Path.Combine(targetAcPath, "Data", "navdata", "Permanent");
                        Directory.CreateDirectory(targetNavDataPath);

                        foreach (var f in Directory.GetFiles(targetNavDataPath)) File.Delete(f);
                        foreach (var d in Directory.GetDirectories(targetNavDataPath)) Directory.Delete(d, true);

                        await ExtractZipAsync(zipPath, targetNavDataPath, false);

                        bool is2024 = gameVer == "2024";
                        bool isStore = is2024 ? isIfly2024Store : isIfly2020Store;
                        string cacheDataDir = "";

                        // For 2024 installs the cache path again uses the MSFS2020 segment. Store
                        // installs go three levels up from the Community folder to reach the
                        // package root.
                        if (is2024)
                        {
                            if (isStore)
                            {
                                var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity)));
                                if (packageRoot != null) cacheDataDir = Path.Combine(packageRoot, "LocalState", "WASM", "MSFS2020", folderName, "work", "navdata", "Permanent");
                            }
                            else
                            {
                                cacheDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2020", folderName, "work", "navdata", "Permanent");
                            }
                        }
                        else
                        {
                            if (isStore)
                            {
                                var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity)));
                                if (packageRoot != null) cacheDataDir = Path.Combine(packageRoot, "LocalState", "packages", folderName, "work", "navdata", "Permanent");
                            }
                            else
                            {
                                cacheDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "navdata", "Permanent");
                            }
                        }

                        // The cache is created, emptied and refilled through CopyDirectoryContents
                        // from the restored Permanent folder. An empty path leaves only the
                        // Community copy restored.
                        if (!string.IsNullOrEmpty(cacheDataDir))
                        {
                            Directory.CreateDirectory(cacheDataDir);
                            ClearDirectoryContents(cacheDataDir);
                            CopyDirectoryContents(targetNavDataPath, cacheDataDir);
                        }
                    }
                    else
                    {
                        RestoreStatusText.Text = "无法识别所属机模，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                else if (currentRestoreType == "Tfdi")
                {
                    var nameParts = Path.GetFileNameWithoutExtension(zipPath).Split('_');
                    if (nameParts.Length >= 4)
                    {
                        string folderName = string.Join("_", nameParts[1..^2]);
                        string gameVer = new DirectoryInfo(Path.GetDirectoryName(zipPath) ?? "").Parent?.Name ?? "";

                        // TabTfdi2020 is checked for null here, unlike the other tabs. A null tab
                        // counts as unchecked and selects the 2024 path as the default.
                        string? currentCommunity = TabTfdi2020 != null && TabTfdi2020.IsChecked == true ? tfdiPath2020 : tfdiPath2024;
                        if (gameVer == "2020" && !string.IsNullOrEmpty(tfdiPath2020)) currentCommunity = tfdiPath2020;
                        if (gameVer == "2024" && !string.IsNullOrEmpty(tfdiPath2024)) currentCommunity = tfdiPath2024;

                        if (string.IsNullOrEmpty(currentCommunity))
                        {
                            RestoreStatusText.Text = "请返回上一页，提供有效的 MSFS Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        // TFDi restores only into the Nav-Primary cache folder. The Community
                        // aircraft folder is neither checked nor written, so the Community path is
                        // needed only to find the Store package root.
                        bool is2024 = gameVer == "2024";
                        bool isStore = is2024 ? isTfdi2024Store : isTfdi2020Store;
                        string cacheNavDir = "";

                        if (is2024)
                        {
                            if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheNavDir = Path.Combine(packageRoot, "LocalState", "WASM", "MSFS2024", folderName, "work", "Nav-Primary"); }
                            else cacheNavDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024", "WASM", "MSFS2024", folderName, "work", "Nav-Primary");
                        }
                        else
                        {
                            if (isStore) { var packageRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(currentCommunity))); if (packageRoot != null) cacheNavDir = Path.Combine(packageRoot, "LocalState", "packages", folderName, "work", "Nav-Primary"); }
                            else cacheNavDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator", "Packages", folderName, "work", "Nav-Primary");
                        }

                        // Because the cache is the only destination, a path that cannot be built
                        // is reported as an error here instead of being skipped.
                        if (string.IsNullOrEmpty(cacheNavDir))
                        {
                            RestoreStatusText.Text = "无法确定 TFDi 缓存目录，请检查 Community 路径";
                            RestoreProgress.Visibility = Visibility.Collapsed;
                            return;
                        }

                        // The cache folder is created, emptied with ClearDirectoryContents and
                        // then filled straight from the archive.
                        Directory.CreateDirectory(cacheNavDir);
                        ClearDirectoryContents(cacheNavDir);
                        await ExtractZipAsync(zipPath, cacheNavDir, false);
                    }
                    else
                    {
                        RestoreStatusText.Text = "无法识别所属机模，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }
                }
                else if (currentRestoreType == "Fsl")
                {
                    // FslPath is used as the data folder itself, not as a Community root. Text
                    // made only of whitespace is rejected as well as empty text.
                    string fslTarget = FslPath?.Text ?? "";
                    if (string.IsNullOrWhiteSpace(fslTarget))
                    {
                        RestoreStatusText.Text = "请返回上一页，提供有效的 FSL 数据目录路径";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // The folder is created if needed and emptied before the archive is written
                    // into it. No cache copy follows.
                    Directory.CreateDirectory(fslTarget);
                    ClearDirectoryContents(fslTarget);
                    await ExtractZipAsync(zipPath, fslTarget, false);
                }
                else if (currentRestoreType == "Fss")
                {
                    // FssFolderFromBackupName decides the aircraft folder from the file name. A
                    // null or empty result means the name was not recognised, and nothing on disk
                    // is touched.
                    string? folderName = FssFolderFromBackupName(Path.GetFileNameWithoutExtension(zipPath));
                    if (string.IsNullOrEmpty(folderName))
                    {
                        RestoreStatusText.Text = "无法识别所属机模，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }

                    string gameVer = new DirectoryInfo(Path.GetDirectoryName(zipPath) ?? "").Parent?.Name ?? "";
                    // Unlike the other branches, an unrecognised version is replaced by the tab
                    // choice. After this line gameVer is always 2020 or 2024, and it selects the
                    // Community path directly with no further override.
                    if (gameVer != "2020" && gameVer != "2024") gameVer = TabFss2024.IsChecked == true ? "2024" : "2020";

                    string? currentCommunity = gameVer == "2024" ? fssPath2024 : fssPath2020;
                    // A missing Community path and a missing aircraft folder under it produce the
                    // same message.
                    if (string.IsNullOrWhiteSpace(currentCommunity) || !Directory.Exists(Path.Combine(currentCommunity, folderName)))
                    {
                        RestoreStatusText.Text = $"未在当前 MSFS Community 路径下找到对应机模 ({folderName})！";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // The archive is first unpacked into a scratch folder under WritableDir.
                    // Deleting that folder beforehand keeps files left by an earlier run,
                    // including a run that returned before its cleanup, out of this restore.
                    string tempDir = Path.Combine(WritableDir, "temp", "fss_restore");
                    if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                    await ExtractZipAsync(zipPath, tempDir, false);

                    // Only navdata.vfs from the archive is used. Any other file in the scratch
                    // folder is ignored.
                    string backupVfs = Path.Combine(tempDir, "navdata.vfs");
                    if (!File.Exists(backupVfs))
                    {
                        RestoreStatusText.Text = "备份文件中没有 navdata.vfs，无法恢复";
                        RestoreProgress.Visibility = Visibility.Collapsed;
                        return;
                    }

                    bool is2024 = gameVer == "2024";
                    // The restore reuses InstallFssNavData by describing the destination as a
                    // PmdgAircraftModel. NavDataPath points at fss-wasm-data\navdata.vfs in the
                    // aircraft folder, and CacheDataPath comes from ResolveFssWorkPath for the
                    // version and its Store flag.
                    var targetModel = new PmdgAircraftModel
                    {
                        FolderName = folderName,
                        DisplayName = FolderDisplayName(folderName),
                        NavDataPath = Path.Combine(currentCommunity, folderName, "fss-wasm-data", "navdata.vfs"),
                        CacheDataPath = ResolveFssWorkPath(is2024, is2024 ? isFss2024Store : isFss2020Store, folderName)
                    };

                    InstallFssNavData(backupVfs, targetModel);
                    // Any failure to remove the scratch folder is swallowed, so it cannot turn a
                    // finished restore into a reported failure.
                    try { Directory.Delete(tempDir, true); } catch { }
                }

                // Reached only when no branch returned early and nothing threw. The log line names
                // the zip. The success text is then shown in green, and the scan for the restored
                // type is run, reading the path text boxes so the window reflects the new data.
                AddLog($"已成功恢复备份: {Path.GetFileName(zipPath)}");
                RestoreStatusText.Text = "备份恢复成功";
                // The colour is set only on success; each run starts by clearing it.
                RestoreStatusText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Green);

                // 若是刷新识别的话
                if (currentRestoreType == "Fenix") { UpdateFenixCurrentVersion(FenixPath.Text); SyncFenixNavCache(FenixPath.Text); }
                else if (currentRestoreType == "PMDG") { ScanPmdgAircrafts(PMDGCurrentPath.Text); }
                else if (currentRestoreType == "Ini") { ScanIniAircrafts(IniCurrentPath?.Text ?? ""); }
                else if (currentRestoreType == "BlueBird") { ScanBlueBirdAircrafts(BlueBirdCurrentPath?.Text ?? ""); }
                else if (currentRestoreType == "Aerosoft") { RefreshAerosoftAllScans(AerosoftPath?.Text ?? ""); }
                else if (currentRestoreType == "Fycyc") { ScanFycycAircrafts(FYCYCPath?.Text ?? ""); }
                else if (currentRestoreType == "CSS") { ScanCssInstallStatus(CSSPath?.Text ?? ""); }
                else if (currentRestoreType == "Ifly") { ScanIflyAircrafts(IflyPath?.Text ?? ""); }
                else if (currentRestoreType == "Tfdi") { ScanTfdiAircrafts(TfdiPath?.Text ?? ""); }
                else if (currentRestoreType == "Fsl") { ScanFslAircrafts(FslPath?.Text ?? ""); }
                else if (currentRestoreType == "Fss") { ScanFssAircrafts(FssPath?.Text ?? ""); }
            }
            catch (Exception ex)
            {
                // Any exception from the branches ends here, including file-system errors and
                // extraction failures, and only its message goes to the log. Nothing is rolled
                // back: files already deleted or written before the exception stay as they are.
                RestoreStatusText.Text = "恢复失败，请查看日志";
                AddLog($"[错误] 恢复失败: {ex.Message}");
            }
            finally
            {
                // This runs on every exit from the try block, so the flag is always lowered once
                // the confirm step has started.
                isOperationRunning = false;
                // Collapsing the bar again does no harm on the early returns that already
                // collapsed it, and it is what hides the bar on the success and exception paths.
                RestoreProgress.Visibility = Visibility.Collapsed;
            }
        }
    }
}
