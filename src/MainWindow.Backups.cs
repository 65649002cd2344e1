/*
 * Backs up existing navigation or cache data before new data is installed, and fetches Aerosoft
 * packages through a cache keyed by download URL. Each backup method builds its target under
 * baseDir\backup\<vendor>, names zips with a local timestamp, and stores entries uncompressed. The
 * backup methods post their log lines through DispatcherQueue, so they can run off the UI thread.
 * The two download methods set control properties directly, so they must run on the UI thread.
 * When they finish, the progress bar is left indeterminate for the parsing step that follows.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Windows.Foundation;
using Windows.Storage;
using Windows.Graphics;
using System.Runtime.InteropServices;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Both updates go in one enqueued callback, so the bar and its text change together. The
        /// bool from TryEnqueue is ignored, so if the queue is shutting down the update is dropped
        /// without notice.
        /// </summary>
        private void ReportProgress(ProgressBar progressBar, TextBlock statusText, double percent, string status)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                progressBar.Value = percent;
                statusText.Text = status;
            });
        }

        private void ReportStatus(TextBlock statusText, string status)
        {
            DispatcherQueue.TryEnqueue(() => statusText.Text = status);
        }

        private void LogStatus(string status)
        {
            DispatcherQueue.TryEnqueue(() => AddLog(status));
        }

        /// <summary>
        /// A cached copy is looked up by a key derived from the URL. If the cache folder does not
        /// exist yet, File.Exists returns false and the download path is taken.
        /// </summary>
        private async Task DownloadAerosoftPackageAsync(App1.DownloadFileInfo file, string zipFilePath, string proxy)
        {
            string cacheDir = GetIniCacheDir();
            string cachedFile = Path.Combine(cacheDir, GetIniCacheKey(file.url));
            if (File.Exists(cachedFile))
            {
                // Overwrite is allowed, so a zip left at zipFilePath by an earlier run is replaced
                // rather than causing an exception.
                File.Copy(cachedFile, zipFilePath, true);
                AddLog("命中会话缓存，跳过下载");
            }
            else
            {
                AerosoftStatusText.Text = "正在下载导航数据...";
                AerosoftInstallProgress.IsIndeterminate = false;
                // One progress bar is made per download thread, and all are passed to the parallel
                // downloader together with the Aerosoft cancellation token and pause event.
                ProgressBar[] threadBars = GenerateThreadBars(AerosoftThreadProgressPanel, downloadThreadCount);
                await DownloadFileParallelAsync(file.url, zipFilePath, AerosoftInstallProgress, AerosoftStatusText, proxy, _aerosoftCts.Token, _aerosoftPauseEvent, downloadThreadCount, threadBars);
                // Writing the cache copy is best effort: any failure is swallowed, so a full disk
                // or a locked cache still lets the freshly downloaded zip be used.
                try
                {
                    Directory.CreateDirectory(cacheDir);
                    File.Copy(zipFilePath, cachedFile, true);
                }
                catch
                {
                }
            }
            AddLog("下载完成，正在解析数据包...");
            // The progress bar switches to indeterminate because parsing has no measurable
            // progress to report.
            AerosoftInstallProgress.IsIndeterminate = true;
        }

        /// <summary>
        /// This follows the same cache-then-download flow as the Aerosoft package, but it drives
        /// the CRJ controls, token and pause event. Cached files from both methods share one cache
        /// folder and are keyed only by URL.
        /// </summary>
        private async Task DownloadAerosoftCrjPackageAsync(App1.DownloadFileInfo file, string zipFilePath, string proxy)
        {
            string cacheDir = GetIniCacheDir();
            string cachedFile = Path.Combine(cacheDir, GetIniCacheKey(file.url));
            if (File.Exists(cachedFile))
            {
                File.Copy(cachedFile, zipFilePath, true);
                AddLog("命中会话缓存，跳过下载");
            }
            else
            {
                AerosoftCrjStatusText.Text = "正在下载导航数据...";
                AerosoftCrjInstallProgress.IsIndeterminate = false;
                ProgressBar[] threadBars = GenerateThreadBars(AerosoftCrjThreadProgressPanel, downloadThreadCount);
                await DownloadFileParallelAsync(file.url, zipFilePath, AerosoftCrjInstallProgress, AerosoftCrjStatusText, proxy, _aerosoftCrjCts.Token, _aerosoftCrjPauseEvent, downloadThreadCount, threadBars);
                try
                {
                    Directory.CreateDirectory(cacheDir);
                    File.Copy(zipFilePath, cachedFile, true);
                }
                catch
                {
                }
            }
            AddLog("下载完成，正在解析数据包...");
            AerosoftCrjInstallProgress.IsIndeterminate = true;
        }

        private void BackupFenixData(string installPath, string baseDir)
        {
            string backupDir = Path.Combine(baseDir, "backup", "fenix");
            Directory.CreateDirectory(backupDir);
            // The pattern yyyyMMdd_HHmmss gives a 15-character stamp that sorts in time order when
            // compared as text.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backupZipPath = Path.Combine(backupDir, "fenix_backup_" + timestamp + ".zip");
            string[] dataFiles = { "cycle.json", "cycle_info.txt", "nd.db3" };
            // The zip is created only when at least one of the three files exists. Otherwise
            // nothing is written and nothing is logged, although the backup folder has already
            // been created.
            if (dataFiles.Any(f => File.Exists(Path.Combine(installPath, f))))
            {
                using (FileStream stream = new FileStream(backupZipPath, FileMode.Create))
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (string name in dataFiles)
                    {
                        string sourcePath = Path.Combine(installPath, name);
                        if (File.Exists(sourcePath))
                        {
                            // Each file is stored flat under its bare name, so restoring means
                            // extracting the entries straight into the install folder.
                            archive.CreateEntryFromFile(sourcePath, name, CompressionLevel.NoCompression);
                        }
                    }
                }
                DispatcherQueue.TryEnqueue(() => AddLog("备份完成: " + backupZipPath));
            }
        }

        /// <summary>
        /// One timestamp is shared by every aircraft in the call, so a single run produces matching
        /// file names across aircraft folders.
        /// </summary>
        private void BackupAircraftCacheData(string baseDir, List<PmdgAircraftModel> selectedAircrafts, string vendor, string folderPrefix)
        {
            string backupRoot = Path.Combine(baseDir, "backup", vendor);
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            foreach (PmdgAircraftModel aircraft in selectedAircrafts)
            {
                // Directory.GetFiles looks only at top-level files, so a cache folder that holds
                // only subfolders counts as empty and is skipped.
                if (!string.IsNullOrEmpty(aircraft.CacheDataPath) && Directory.Exists(aircraft.CacheDataPath) && Directory.GetFiles(aircraft.CacheDataPath).Length != 0)
                {
                    // The sim version comes from the display name: a name containing "[2024]" goes
                    // under 2024, and any other name goes under 2020.
                    string simVersion = aircraft.DisplayName.Contains("[2024]") ? "2024" : "2020";
                    // Replace removes every occurrence of the prefix, not only a leading one. For
                    // example, "fycyc-aircraft-abc" with prefix "fycyc-aircraft-" becomes "abc".
                    string aircraftName = aircraft.FolderName.Replace(folderPrefix, "");
                    string aircraftDir = Path.Combine(backupRoot, simVersion, aircraftName);
                    Directory.CreateDirectory(aircraftDir);
                    string backupZipPath = Path.Combine(aircraftDir, $"{vendor}_{aircraft.FolderName}_{timestamp}.zip");
                    // Passing false for includeBaseDirectory makes the entry paths relative to the
                    // cache folder's contents, without the folder's own name.
                    ZipFile.CreateFromDirectory(aircraft.CacheDataPath, backupZipPath, CompressionLevel.NoCompression, false);
                    DispatcherQueue.TryEnqueue(() => AddLog("已备份 " + aircraft.DisplayName + " 至: " + backupZipPath));
                }
                else
                {
                    DispatcherQueue.TryEnqueue(() => AddLog(aircraft.DisplayName + " 暂无旧数据，跳过备份"));
                }
            }
        }

        /// <summary>
        /// The four wrappers below differ only in the vendor folder name and the prefix stripped
        /// from aircraft folder names.
        /// </summary>
        private void BackupFycycAircrafts(List<PmdgAircraftModel> selectedAircrafts, string baseDir)
        {
            BackupAircraftCacheData(baseDir, selectedAircrafts, "fycyc", "fycyc-aircraft-");
        }

        private void BackupIflyAircrafts(List<PmdgAircraftModel> selectedAircrafts, string baseDir)
        {
            BackupAircraftCacheData(baseDir, selectedAircrafts, "ifly", "ifly-aircraft-");
        }

        private void BackupTfdiAircrafts(List<PmdgAircraftModel> selectedAircrafts, string baseDir)
        {
            BackupAircraftCacheData(baseDir, selectedAircrafts, "tfdi", "tfdidesign-aircraft-");
        }

        private void BackupIniAircrafts(List<PmdgAircraftModel> selectedAircrafts, string baseDir) => BackupAircraftCacheData(baseDir, selectedAircrafts, "ini", "inibuilds-aircraft-");

        private void BackupFslData(string installPath, string baseDir)
        {
            string backupDir = Path.Combine(baseDir, "backup", "fsl");
            Directory.CreateDirectory(backupDir);
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backupZipPath = Path.Combine(backupDir, "fsl_backup_" + timestamp + ".zip");
            // A missing folder, or one with no top-level files, is logged as having no old data.
            // The backup folder is still created beforehand.
            if (Directory.Exists(installPath) && Directory.GetFiles(installPath).Length != 0)
            {
                ZipFile.CreateFromDirectory(installPath, backupZipPath, CompressionLevel.NoCompression, false);
                DispatcherQueue.TryEnqueue(() => AddLog("备份完成: " + backupZipPath));
                return;
            }
            DispatcherQueue.TryEnqueue(() => AddLog("暂无旧数据，跳过备份"));
        }

        private void BackupFssAircrafts(List<PmdgAircraftModel> selectedAircrafts, string gameVer, string baseDir)
        {
            // Unlike the other aircraft backups, the sim version folder comes from the caller's
            // gameVer rather than from the display name.
            string backupRoot = Path.Combine(baseDir, "backup", "fss", gameVer);
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            foreach (PmdgAircraftModel aircraft in selectedAircrafts)
            {
                // The navdata.vfs file in the cache folder is preferred, and NavDataPath, treated
                // as a file path, is the fallback. If CacheDataPath is null, the first probe
                // becomes a relative "navdata.vfs" resolved against the current directory.
                string navDataFile = Path.Combine(aircraft.CacheDataPath ?? "", "navdata.vfs");
                if (!File.Exists(navDataFile))
                {
                    navDataFile = aircraft.NavDataPath;
                }
                if (string.IsNullOrEmpty(navDataFile) || !File.Exists(navDataFile))
                {
                    DispatcherQueue.TryEnqueue(() => AddLog(aircraft.DisplayName + " 暂无旧数据，跳过备份"));
                    continue;
                }
                string aircraftDir = Path.Combine(backupRoot, aircraft.FolderName);
                Directory.CreateDirectory(aircraftDir);
                string backupZipPath = Path.Combine(aircraftDir, $"fss_{aircraft.FolderName}_{timestamp}.zip");
                using (ZipArchive archive = ZipFile.Open(backupZipPath, ZipArchiveMode.Create))
                {
                    // The entry is always named navdata.vfs, whichever source file was found, so
                    // every backup restores to the same name.
                    archive.CreateEntryFromFile(navDataFile, "navdata.vfs", CompressionLevel.NoCompression);
                }
                DispatcherQueue.TryEnqueue(() => AddLog("已备份 " + aircraft.DisplayName + " 至: " + backupZipPath));
            }
        }

        /// <summary>
        /// There is no existence check here. If activePath is missing, CreateFromDirectory throws
        /// and the exception reaches the caller, and no completion log is posted.
        /// </summary>
        private void BackupCssData(string activePath, string baseDir)
        {
            string backupDir = Path.Combine(baseDir, "backup", "css");
            Directory.CreateDirectory(backupDir);
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backupZipPath = Path.Combine(backupDir, "css_backup_" + timestamp + ".zip");
            ZipFile.CreateFromDirectory(activePath, backupZipPath, CompressionLevel.NoCompression, false);
            DispatcherQueue.TryEnqueue(() => AddLog("备份完成: " + backupZipPath));
        }

        private void BackupPmdgAircrafts(List<PmdgAircraftModel> selectedAircrafts, string baseDir)
        {
            string backupRoot = Path.Combine(baseDir, "backup", "pmdg");
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            foreach (PmdgAircraftModel aircraft in selectedAircrafts)
            {
                // The presence of this database file decides whether a backup happens, but the
                // whole NavDataPath folder is zipped, not just the database.
                string databaseFile = Path.Combine(aircraft.NavDataPath, "e_dfd_PMDG.s3db");
                if (Directory.Exists(aircraft.NavDataPath) && File.Exists(databaseFile))
                {
                    string simVersion = aircraft.DisplayName.Contains("[2024]") ? "2024" : "2020";
                    // The PMDG prefix is hard-coded here instead of coming from a parameter, which
                    // differs from the shared cache-data backup.
                    string aircraftName = aircraft.FolderName.Replace("pmdg-aircraft-", "");
                    string aircraftDir = Path.Combine(backupRoot, simVersion, aircraftName);
                    Directory.CreateDirectory(aircraftDir);
                    string backupZipPath = Path.Combine(aircraftDir, $"pmdg_{aircraft.FolderName}_{timestamp}.zip");
                    ZipFile.CreateFromDirectory(aircraft.NavDataPath, backupZipPath, CompressionLevel.NoCompression, false);
                    DispatcherQueue.TryEnqueue(() => AddLog("已备份 " + aircraft.DisplayName + " 至: " + backupZipPath));
                }
                else
                {
                    DispatcherQueue.TryEnqueue(() => AddLog(aircraft.DisplayName + " 暂无旧数据，跳过备份"));
                }
            }
        }

        private void LogPmdgCacheSynced(PmdgAircraftModel aircraft)
        {
            DispatcherQueue.TryEnqueue(() => AddLog("已同步数据至缓存目录: " + aircraft.CacheDataPath));
        }

        private void LogPmdgCacheFileDeleted(PmdgAircraftModel aircraft, string cacheFile)
        {
            // Only the file name is logged, not the full cache path.
            DispatcherQueue.TryEnqueue(() => AddLog("已清理机模缓存: " + Path.GetFileName(cacheFile)));
        }

        /// <summary>
        /// No folder is created and no log is posted, so the caller must make sure the destination
        /// folder exists and report the result.
        /// </summary>
        private static void BackupAerosoftCycle(string cycleFolder, string backupZipPath)
        {
            ZipFile.CreateFromDirectory(cycleFolder, backupZipPath, CompressionLevel.NoCompression, false);
        }

        private void BackupAerosoftCrjAircrafts(List<PmdgAircraftModel> selectedAircrafts, string gameVer, string baseDir)
        {
            string backupRoot = Path.Combine(baseDir, "backup", "aerosoft");
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            foreach (PmdgAircraftModel aircraft in selectedAircrafts)
            {
                // Directory.Exists returns false for a null path, so aircraft without a cache path
                // fall into the skip branch.
                if (Directory.Exists(aircraft.CacheDataPath) && Directory.GetFiles(aircraft.CacheDataPath).Length != 0)
                {
                    // The full folder name is kept, with no prefix removed, and no sim version is
                    // parsed from the display name. gameVer from the caller selects the version
                    // folder.
                    string aircraftName = aircraft.FolderName;
                    string aircraftDir = Path.Combine(backupRoot, gameVer, aircraftName);
                    Directory.CreateDirectory(aircraftDir);
                    string backupZipPath = Path.Combine(aircraftDir, $"aerosoft_{aircraft.FolderName}_{timestamp}.zip");
                    ZipFile.CreateFromDirectory(aircraft.CacheDataPath, backupZipPath, CompressionLevel.NoCompression, false);
                    DispatcherQueue.TryEnqueue(() => AddLog("已备份 " + aircraft.DisplayName + " 至: " + backupZipPath));
                }
                else
                {
                    DispatcherQueue.TryEnqueue(() => AddLog(aircraft.DisplayName + " 暂无旧数据，跳过备份"));
                }
            }
        }
    }
}
