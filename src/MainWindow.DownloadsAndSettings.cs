/*
 * Downloads a file either as parallel HTTP byte ranges that are merged at the end, or as a single
 * stream when the server's HEAD reply rules ranges out. It also extracts zip archives across
 * several workers, checks whether either of two processes is running, restores user settings from
 * the current user's registry into controls and fields, and resets embedded web views. The
 * download path reads the shared `_useMirror` flag, which `LoadSettings` sets. `LoadSettings` also
 * fills `downloadThreadCount`, and `_isLoadingSettings` stays raised while it runs. Progress and
 * log text reach the UI only through `DispatcherQueue.TryEnqueue`.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.Globalization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Windows.UI.Popups;
using WinRT.Interop;
using System.Net;
using Microsoft.Win32;
using Windows.Security.Credentials;
using Microsoft.Web.WebView2.Core;

#pragma warning disable CA1416

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The `url` argument is kept for the single-stream fallbacks, while every request built
        /// here goes to `actualUrl`. A 10,000,003-byte file with 4 threads becomes ranges of
        /// 2,500,000 bytes, and the last range, 7,500,000–10,000,002, takes the 3-byte remainder.
        /// Each range is written to `destPath` plus `.partN`, and the parts are concatenated into
        /// `destPath` in index order.
        /// </summary>
        private async Task DownloadFileParallelAsync(string url, string destPath, ProgressBar pb, TextBlock statusText, string? proxy, CancellationToken token, ManualResetEventSlim? pauseEvent = null, int threadCount = 4, ProgressBar[]? threadBars = null)
        {
            // ── 镜像 URL 归一化 ──
            url = NormalizeUrl(url);

            // 镜像服务器不做证书固定校验
            bool isMirror = _useMirror;
            // Mirror requests go to the rewritten address and carry the `X-Chart-Token` header.
            // Direct requests keep the URL as normalized.
            string actualUrl = isMirror ? RewriteToMirrorUrl(url) : url;

            // The `ValidatePinnedCert` callback is installed only for direct downloads. A null
            // callback leaves mirror connections on the handler's default certificate validation.
            var headHandler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = isMirror ? null : ValidatePinnedCert
            };
            using var headClient = new HttpClient(headHandler);
            if (isMirror)
            {
                headClient.DefaultRequestHeaders.Add("X-Chart-Token", MirrorToken);
            }

            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Head, actualUrl);
            WriteUpdateLog($"HEAD 请求，isMirror={isMirror}");
            WriteUpdateLog($"  传入 url  = [{url}]");
            WriteUpdateLog($"  actualUrl = [{actualUrl}]");
            WriteUpdateLog($"  实际发出  = [{req.RequestUri}]");

            // This stays null when the server sends no `Content-Length`. That case, like any
            // failed HEAD, ends in the single-stream download.
            long? totalBytes = null;
            try
            {
                using var headResp = await headClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);
                WriteUpdateLog($"  HTTP {(int)headResp.StatusCode} {headResp.StatusCode}，Content-Length={headResp.Content.Headers.ContentLength}");
                headResp.EnsureSuccessStatusCode();
                totalBytes = headResp.Content.Headers.ContentLength;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The exception filter lets cancellation propagate to the caller. HTTP error
                // codes, network errors and certificate rejections all fall back to
                // `DownloadFileAsync` instead.
                WriteUpdateLog($"  HEAD 失败（{ex.Message}），回退单线程 GET");
                await DownloadFileAsync(url, destPath, pb, statusText, proxy, token, pauseEvent);
                return;
            }

            // Files of unknown size, or smaller than 5 MiB (5,242,880 bytes), are not split.
            if (totalBytes == null || totalBytes < 1024 * 1024 * 5)
            {
                WriteUpdateLog($"  文件大小 {totalBytes}，走单线程 DownloadFileAsync");
                await DownloadFileAsync(url, destPath, pb, statusText, proxy, token, pauseEvent);
                return;
            }

            long fileSize = totalBytes.Value;
            long chunkSizeEach = fileSize / threadCount;
            string[] partFiles = new string[threadCount];
            long[] partProgress = new long[threadCount];
            var dispatcher = this.DispatcherQueue;
            dispatcher.TryEnqueue(() =>
            {
                AddLog($"[多线程] 开始分 {threadCount} 块下载 ({fileSize / 1024 / 1024} MB)...");
            });

            // ── 启动 N 个下载任务 ──
            Task[] tasks = new Task[threadCount];
            for (int t = 0; t < threadCount; t++)
            {
                // The loop variable is copied so each task's lambda captures its own chunk index
                // and not the final value of `t`.
                int idx = t;
                long start = idx * chunkSizeEach;
                // Ranges are inclusive at both ends. Only the last chunk runs to `fileSize - 1`,
                // so it absorbs the remainder of the integer division.
                long end = idx == threadCount - 1 ? fileSize - 1 : (start + chunkSizeEach - 1);
                partFiles[idx] = destPath + $".part{idx}";

                tasks[idx] = Task.Run(async () =>
                {
                    // Each chunk task builds its own handler and client, so the proxy and
                    // certificate settings apply per task. The HEAD client above has no proxy set.
                    var handler = new HttpClientHandler
                    {
                        ServerCertificateCustomValidationCallback = isMirror ? null : ValidatePinnedCert
                    };
                    if (!string.IsNullOrWhiteSpace(proxy))
                    {
                        handler.Proxy = new WebProxy(proxy);
                        handler.UseProxy = true;
                    }
                    using var dlClient = new HttpClient(handler);
                    if (isMirror)
                    {
                        dlClient.DefaultRequestHeaders.Add("X-Chart-Token", MirrorToken);
                    }

                    using var rangeReq = new HttpRequestMessage(HttpMethod.Get, actualUrl);
                    rangeReq.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, end);

                    using var resp = await dlClient.SendAsync(rangeReq, HttpCompletionOption.ResponseHeadersRead, token);
                    resp.EnsureSuccessStatusCode();
                    // A server that ignores Range answers 200 with the whole file, which must not
                    // become a part file.
                    if (resp.StatusCode != HttpStatusCode.PartialContent) throw new NotSupportedException("服务器不支持分块下载");

                    using var stream = await resp.Content.ReadAsStreamAsync();
                    using var partFs = new FileStream(partFiles[idx], FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);

                    byte[] buffer = new byte[128 * 1024];
                    while (true)
                    {
                        // While the pause event is reset, the task polls every 200 ms. Because
                        // `Task.Delay` takes the token, cancelling during a pause ends the wait
                        // with an exception rather than hanging.
                        if (pauseEvent != null)
                        {
                            while (!pauseEvent.IsSet) await Task.Delay(200, token);
                        }
                        token.ThrowIfCancellationRequested();
                        int read = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                        if (read == 0) break;
                        await partFs.WriteAsync(buffer, 0, read, token);
                        // `partProgress` is summed by the progress loop on another thread while
                        // chunk tasks add to it, so the add is done atomically.
                        Interlocked.Add(ref partProgress[idx], read);
                    }
                }, token);
            }

            // ── 预先重置分块进度条，再显示（避免上一轮残留值导致显示 100%）──
            if (threadBars != null)
            {
                // These writes go straight to the controls rather than through the dispatcher.
                // They rely on the method having started on the UI thread, with its earlier awaits
                // resuming there.
                for (int tb = 0; tb < threadBars.Length; tb++)
                {
                    threadBars[tb].Value = 0;
                    threadBars[tb].Visibility = Visibility.Visible;
                }
            }

            // ── 显示多线程进度条容器（包含所有 ThreadProgressPanel）──
            dispatcher.TryEnqueue(() =>
            {
                // Only the first bar's parent is shown, so all per-chunk bars are expected to sit
                // in the same `StackPanel`.
                if (threadBars != null && threadBars.Length > 0)
                {
                    // 找到父 StackPanel 并显示
                    var parentPanel = threadBars[0].Parent as StackPanel;
                    if (parentPanel != null) parentPanel.Visibility = Visibility.Visible;
                }
            });

            // ── 进度汇总任务 ──
            long[] partSizes = new long[threadCount];
            // Repeats the range arithmetic of the launch loop, so each bar's percentage is
            // measured against its exact chunk length.
            for (int j = 0; j < threadCount; j++)
            {
                long start = j * chunkSizeEach;
                long end = j == threadCount - 1 ? fileSize - 1 : (start + chunkSizeEach - 1);
                partSizes[j] = (end - start + 1);
            }
            // This reporter is not awaited. It refreshes every 500 ms and stops once all bytes are
            // counted or every chunk task has completed; on cancellation, `Task.Delay` throws and
            // the loop ends.
            _ = Task.Run(async () =>
            {
                var sw = Stopwatch.StartNew();
                int lastLoggedPercent = 0;
                while (true)
                {
                    await Task.Delay(500, token);
                    long totalRead = partProgress.Sum();
                    double totalPct = (double)totalRead / fileSize * 100;
                    double elapsed = sw.Elapsed.TotalSeconds;
                    double speedBytes = elapsed > 0 ? totalRead / elapsed : 0;
                    long remainBytes = fileSize - totalRead;
                    // Remaining time is bytes left divided by average speed since start. For
                    // example, 60 MB left at 2 MB/s gives 30 s, shown as "0:30". Zero speed or
                    // nothing left shows "--:--".
                    double remainSec = speedBytes > 0 ? remainBytes / speedBytes : 0;
                    string eta = remainSec > 0 ? $"{Math.Floor(remainSec / 60):F0}:{Math.Floor(remainSec % 60):F0}" : "--:--";
                    double speedMb = speedBytes / 1024 / 1024;
                    double doneMb = totalRead / 1024.0 / 1024.0;
                    double totalMb = fileSize / 1024.0 / 1024.0;
                    // `status` is built once per tick and captured by the dispatched lambdas, so
                    // the UI and the log show the same snapshot.
                    var status = $"[{threadCount}T] {totalPct:F1}%  {doneMb:F2}/{totalMb:F2} MB  {speedMb:F2} MB/s  ETA {eta}";

                    dispatcher.TryEnqueue(() =>
                    {
                        pb.Value = totalPct;
                        statusText.Text = status;
                        // ── 更新每块独立进度条 ──
                        if (threadBars != null)
                        {
                            for (int tb = 0; tb < threadBars.Length && tb < partSizes.Length; tb++)
                            {
                                double pct = partSizes[tb] > 0 ? (double)partProgress[tb] / partSizes[tb] * 100 : 0;
                                threadBars[tb].Value = pct;
                            }
                        }
                    });

                    int curPercent = (int)totalPct;
                    // The log gets a line only on each new 20% band. At 23% it logs and stores 20,
                    // at 41% it logs and stores 40, and readings of 24–39% add nothing.
                    if (curPercent >= lastLoggedPercent + 20)
                    {
                        dispatcher.TryEnqueue(() =>
                        {
                            AddLog(status);
                        });
                        lastLoggedPercent = (curPercent / 20) * 20;
                    }

                    if (totalRead >= fileSize || tasks.All(task => task.IsCompleted))
                        break;
                }
            }, token);

            try
            {
                await Task.WhenAll(tasks);
            }
            catch
            {
                // When the failure came from cancellation, an OperationCanceledException is
                // rethrown so callers can tell a user cancel apart from a network error. Any other
                // failure is rethrown as is, except a server without range support, whose file is
                // fetched again in one stream.
                token.ThrowIfCancellationRequested();
                // `WhenAll` surfaces one exception, so every task is checked. A
                // `NotSupportedException` wrapped in a task's `AggregateException` means some
                // chunk got a non-206 reply.
                if (tasks.Any(task => task.Exception?.InnerException is NotSupportedException))
                {
                    WriteUpdateLog("  服务器不支持 Range，回退单线程 GET");
                    // The fallback rewrites `destPath` from the original `url` in one stream. It
                    // runs with the same pause event and token.
                    await DownloadFileAsync(url, destPath, pb, statusText, proxy, token, pauseEvent);
                    return;
                }
                throw;
            }

            // ── 合并分片 ──
            dispatcher.TryEnqueue(() =>
            {
                AddLog("[多线程] 下载完成，正在合并文件...");
            });

            dispatcher.TryEnqueue(() =>
            {
                statusText.Text = "正在合并分块文件...";
            });

            // Parts are appended in index order, so the output's byte order matches the ranges.
            // `FileMode.Create` truncates any existing `destPath` first.
            await Task.Run(() =>
            {
                using (var outFs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
                {
                    for (int t = 0; t < threadCount; t++)
                    {
                        token.ThrowIfCancellationRequested();
                        using (var pFs = new FileStream(partFiles[t], FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true))
                        {
                            pFs.CopyTo(outFs, 128 * 1024);
                        }
                    }
                }
                foreach (var f in partFiles)
                {
                    // Part files are removed only after the merge completes. A delete that fails
                    // is ignored and leaves that part file on disk.
                    try { if (File.Exists(f)) File.Delete(f); } catch { }
                }
            }, token);

            // ── 隐藏多线程进度条容器 ──
            if (threadBars != null)
            {
                // Hiding also goes through the dispatcher, since this code may resume on a pool
                // thread after the merge task.
                dispatcher.TryEnqueue(() =>
                {
                    for (int tb = 0; tb < threadBars.Length; tb++)
                    {
                        threadBars[tb].Visibility = Visibility.Collapsed;
                    }
                    var parentPanel = threadBars[0].Parent as StackPanel;
                    if (parentPanel != null) parentPanel.Visibility = Visibility.Collapsed;
                });
            }

            dispatcher.TryEnqueue(() =>
            {
                AddLog("[多线程] 文件合并完成");
            });
        }

        /// <summary>
        /// Entries are first mapped to target paths. Paths that resolve outside `targetDir` are
        /// dropped, and every needed directory is created. The remaining files are then split into
        /// contiguous slices across 2–16 workers. With `stripRootFolder`, one top folder shared by
        /// every file entry is removed, so `pkg/a.txt` and `pkg/sub/b.txt` land as `a.txt` and
        /// `sub/b.txt`.
        /// </summary>
        private async Task ExtractZipAsync(string zipPath, string targetDir, bool stripRootFolder = false)
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(targetDir);

                string fullBase = Path.GetFullPath(targetDir);
                // The trailing separator makes the containment check compare whole folder names,
                // so a base of `C:\out` cannot match `C:\outside\x`.
                if (!fullBase.EndsWith(Path.DirectorySeparatorChar)) fullBase += Path.DirectorySeparatorChar;

                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    // Entries with an empty `Name` are directory records. Skipping them leaves
                    // only files, and the needed folders come from each file's parent path.
                    var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                    if (entries.Count == 0) return;

                    string rootPrefix = "";
                    if (stripRootFolder)
                    {
                        string firstPath = entries[0].FullName.Replace("\\", "/");
                        int firstSlash = firstPath.IndexOf('/');
                        if (firstSlash != -1)
                        {
                            string possibleRoot = firstPath.Substring(0, firstSlash + 1);
                            // The prefix is used only when every file shares it. A single entry
                            // such as `readme.txt` at the archive root leaves all paths unchanged.
                            if (entries.All(e => e.FullName.Replace("\\", "/").StartsWith(possibleRoot)))
                                rootPrefix = possibleRoot;
                        }
                    }

                    // 预计算每个条目的目标路径并收集所有需要创建的目录
                    var targets = new List<(string Entry, string Full)>(entries.Count);
                    var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in entries)
                    {
                        string relativePath = entry.FullName.Replace("\\", "/");
                        if (!string.IsNullOrEmpty(rootPrefix) && relativePath.StartsWith(rootPrefix))
                            relativePath = relativePath.Substring(rootPrefix.Length);

                        string destPath = Path.GetFullPath(Path.Combine(targetDir, relativePath));
                        // An entry whose combined and normalized path escapes the base, such as
                        // `../x.dll`, is skipped silently rather than written.
                        if (!destPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase)) continue;
                        string? parentDir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(parentDir)) dirs.Add(parentDir);
                        targets.Add((entry.FullName, destPath));
                    }
                    if (targets.Count == 0) return;

                    // 一次性创建所有目录，避免 FileStream 抛 DirectoryNotFound
                    foreach (var d in dirs) Directory.CreateDirectory(d);

                    // 并行解压，每个文件以 64KB 缓冲写入
                    int workerCount = Math.Max(2, Math.Min(Environment.ProcessorCount, 16));
                    // Each worker takes a contiguous slice. For example, 10 files across 8 workers
                    // gives slices of 2, so workers 0–4 write files and workers 5–7 find `start >=
                    // end` and do nothing.
                    int chunkSize = (int)Math.Ceiling(targets.Count / (double)workerCount);

                    Parallel.ForEach(
                        Enumerable.Range(0, workerCount),
                        new ParallelOptions { MaxDegreeOfParallelism = workerCount },
                        w =>
                        {
                            // Each worker opens its own `ZipArchive`, so no archive instance or
                            // entry stream is shared between threads. Entries are looked up again
                            // by their full name.
                            using var localZip = ZipFile.OpenRead(zipPath);
                            int start = w * chunkSize;
                            int end = Math.Min(start + chunkSize, targets.Count);
                            for (int i = start; i < end; i++)
                            {
                                var (entryName, dest) = targets[i];
                                var zipEntry = localZip.GetEntry(entryName);
                                if (zipEntry == null) continue;
                                using var es = zipEntry.Open();
                                using var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
                                es.CopyTo(fs, 64 * 1024);
                            }
                        });
                }
            });
        }

        /// <summary>
        /// Returns true as soon as any process matches either of the two fixed names. The names are
        /// given without extension, as `Process.GetProcessesByName` expects.
        /// </summary>
        private static bool IsMsfsRunning()
        {
            foreach (var procName in new[] { "FlightSimulator", "FlightSimulator2024" })
            {
                if (Process.GetProcessesByName(procName).Length > 0) return true;
            }
            return false;
        }

        private void LoadSettings()
        {
            // The flag stays true while controls are set from stored values. It is cleared in
            // `finally`, even when reading the registry throws.
            _isLoadingSettings = true;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey("Software\\Dalreno Ocean\\Navdata_Updater");
                if (key != null)
                {
                    // A missing `DoBackup` value defaults to 1, so backup starts switched on.
                    BackupToggle.IsOn = Convert.ToInt32(key.GetValue("DoBackup", 1)) != 0;

                    ProxyTextBox.Text = key.GetValue("ProxyAddress", "")?.ToString() ?? "";

                    string targetTheme = key.GetValue("AppTheme", "Default")?.ToString() ?? "Default";

                    // A stored theme tag that matches no item leaves the selection unchanged, but
                    // `ApplyTheme` still receives the stored string.
                    foreach (ComboBoxItem item in ThemeComboBox.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == targetTheme)
                        {
                            ThemeComboBox.SelectedItem = item;
                            break;
                        }
                    }
                    ApplyTheme(targetTheme);

                    string targetLayout = key.GetValue("AppLayout", "Left")?.ToString() ?? "Left";

                    foreach (ComboBoxItem item in LayoutComboBox.Items)
                    {
                        if (item.Tag != null && item.Tag.ToString() == targetLayout)
                        {
                            LayoutComboBox.SelectedItem = item;
                            break;
                        }
                    }
                    ApplyLayout(targetLayout);

                    // `_useMirror` is the field the download code reads to pick mirror or direct
                    // requests.
                    int mirrorVal = Convert.ToInt32(key.GetValue("UseMirror", 0));
                    _useMirror = mirrorVal != 0;
                    if (MirrorToggle != null)
                        MirrorToggle.IsOn = _useMirror;
                    if (_useMirror)
                        AddLog("[镜像] 已开启备用下载服务器");

                    int savedThreads = Convert.ToInt32(key.GetValue("DownloadThreads", 4));
                    // Out-of-range stored counts are pulled into 1–16, so 32 becomes 16 and 0
                    // becomes 1. The clamped value is then looked up among the combo tags.
                    downloadThreadCount = Math.Clamp(savedThreads, 1, 16);
                    foreach (ComboBoxItem item in ThreadCountCombo.Items)
                    {
                        if (int.TryParse(item.Tag?.ToString(), out int tag) && tag == downloadThreadCount)
                        {
                            ThreadCountCombo.SelectedItem = item;
                            break;
                        }
                    }

                    AddLog("已加载设置");

                    string fenixPath = key.GetValue("FenixPath", "")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(fenixPath))
                    {
                        FenixPath.Text = fenixPath;
                        // The current version is read only when a path was stored. An empty value
                        // leaves the text box and version display untouched.
                        UpdateFenixCurrentVersion(fenixPath);
                    }

                    string fenixV3Path = key.GetValue("FenixV3Path", "")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(fenixV3Path))
                    {
                        FenixV3Path.Text = fenixV3Path;
                        UpdateFenixV3CurrentVersion(fenixV3Path);
                    }

                    string savedPmdgPath2020 = key.GetValue("PmdgPath2020", "")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(savedPmdgPath2020)) pmdgPath2020 = savedPmdgPath2020;

                    string savedPmdgPath2024 = key.GetValue("PmdgPath2024", "")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(savedPmdgPath2024)) pmdgPath2024 = savedPmdgPath2024;

                    // Exactly one tab of the pair is checked: any nonzero stored value selects the
                    // 2024 tab, and 0 or a missing value selects 2020.
                    int pmdg24Active = Convert.ToInt32(key.GetValue("Pmdg2024Active", 0));
                    if (TabPMDG2020 != null && TabPMDG2024 != null)
                    {
                        TabPMDG2024.IsChecked = pmdg24Active != 0;
                        TabPMDG2020.IsChecked = pmdg24Active == 0;
                    }

                    int closeBehaviorIdx = Convert.ToInt32(key.GetValue("CloseBehavior", 0));
                    // The enum value is clamped to 0–2, while the combo item is matched against
                    // the raw stored number.
                    _closeBehavior = (CloseBehavior)Math.Clamp(closeBehaviorIdx, 0, 2);
                    if (CloseBehaviorCombo != null)
                    {
                        foreach (ComboBoxItem item in CloseBehaviorCombo.Items)
                        {
                            if (int.TryParse(item.Tag?.ToString(), out int tag) && tag == closeBehaviorIdx)
                            {
                                CloseBehaviorCombo.SelectedItem = item;
                                break;
                            }
                        }
                    }

                    string savedFslPath = key.GetValue("FslPath2020", "")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(savedFslPath)) fslPath2020 = savedFslPath;
                    if (FslPath != null && !string.IsNullOrEmpty(fslPath2020))
                    {
                        FslPath.Text = fslPath2020;
                        // The scan runs only when both the control exists and a path is known,
                        // whether that path came from the registry or was already in the field.
                        ScanFslAircrafts(fslPath2020);
                    }

                    string savedFssPath = key.GetValue("FssPath2020", "")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(savedFssPath)) fssPath2020 = savedFssPath;

                    string savedFssPath2024 = key.GetValue("FssPath2024", "")?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(savedFssPath2024)) fssPath2024 = savedFssPath2024;

                    int fss24Active = Convert.ToInt32(key.GetValue("Fss2024Active", 0));
                    if (TabFss2020 != null && TabFss2024 != null)
                    {
                        TabFss2024.IsChecked = fss24Active != 0;
                        TabFss2020.IsChecked = fss24Active == 0;
                    }
                    if (FssPath != null && !string.IsNullOrEmpty(fssPath2020))
                    {
                        FssPath.Text = fssPath2020;
                        ScanFssAircrafts(fssPath2020);
                    }
                }
                else
                {
                    // With no settings key, only these four controls are reset. Mirror, thread
                    // count, close behavior and the stored paths keep their current field values.
                    BackupToggle.IsOn = true;
                    ProxyTextBox.Text = "";
                    ThemeComboBox.SelectedIndex = 0;
                    LayoutComboBox.SelectedIndex = 0;
                    AddLog("使用默认设置");
                }
            }
            catch (Exception ex)
            {
                // A failure part-way through leaves the settings applied before it in place. Only
                // the message is logged.
                AddLog("加载设置失败: " + ex.Message);
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Navigating to `about:blank` drops the loaded page and its script state. Clearing
        /// `isMapLoaded` marks the view as needing a fresh load.
        /// </summary>
        private void ResetMap_Click(object sender, RoutedEventArgs e)
        {
            isMapLoaded = false;
            MyWebView.Source = new Uri("about:blank");
            ShowToast("已重置", "eMAP 已重置，下次切换到该页面时将重新加载", InfoBarSeverity.Informational);
        }

        private void ResetChart_Click(object sender, RoutedEventArgs e)
        {
            // Same reset as the map view, applied to the chart view and its loaded flag.
            isChartLoaded = false;
            ChartWebView.Source = new Uri("about:blank");
            ShowToast("已重置", "航图查询已重置，下次切换到该页面时将重新加载", InfoBarSeverity.Informational);
        }

        private void ResetMetar_Click(object sender, RoutedEventArgs e)
        {
            // Same reset, applied to the report view and its loaded flag.
            isMetarLoaded = false;
            MetarWebView.Source = new Uri("about:blank");
            ShowToast("已重置", "报文查询已重置，下次切换到该页面时将重新加载", InfoBarSeverity.Informational);
        }

        private void ResetSimBrief_Click(object sender, RoutedEventArgs e)
        {
            // Same reset, applied to the flight-planning view and its loaded flag.
            isSimBriefLoaded = false;
            SimBriefWebView.Source = new Uri("about:blank");
            ShowToast("已重置", "SimBrief 已重置，下次切换到该页面时将重新加载", InfoBarSeverity.Informational);
        }
    }
}
