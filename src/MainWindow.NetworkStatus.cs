/*
 * Deletes local navigation data and cache files for aircraft add-on installs, enables install
 * buttons from the selection state of combo boxes and aircraft lists, and measures network latency
 * and download throughput for the home page. The two delete handlers return at once while
 * isOperationRunning is set, ask for confirmation, remove a fixed list of file names, then refresh
 * the version or aircraft display. Latency checks send a HEAD request with a 5 second limit, and
 * bandwidth checks stream a test file with a 30 second limit. Each check posts its coloured result
 * to a TextBlock through the window's DispatcherQueue. CheckNetworkStatusAsync runs all five
 * checks in parallel and then copies two of the results to the login labels.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using WinRT.Interop;
using Microsoft.UI;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text.Json;
using Windows.Data.Json; 
using System.Security.Cryptography;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using Windows.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Data;
using Microsoft.Data.Sqlite;
using Windows.System;
using WinRT.Interop;
using Windows.UI.Popups;
using Microsoft.UI.Windowing;
using Microsoft.UI;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        private async void FenixDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (isOperationRunning) return;
            // The path comes straight from the text box, so a typed path that does not exist stops
            // the handler before the confirmation dialog appears.
            string installPath = FenixPath.Text;
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
            {
                ShowToast("无法删除", "请先提供有效的 Fenix 安装路径", InfoBarSeverity.Error);
                return;
            }

            if (!await ShowConfirmDialogAsync("警告", "确定删除 Fenix 的本地导航数据及缓存吗？")) return;

            try
            {
                // Missing files are skipped, so deleting twice is harmless. If a delete throws,
                // the rest of the list, the cache clear and the version refresh are skipped, and
                // the catch block reports the failure.
                string[] filesToDelete = { "cycle.json", "cycle_info.txt", "nd.db3" };
                foreach (var filename in filesToDelete)
                {
                    string p = Path.Combine(installPath, filename);
                    if (File.Exists(p)) File.Delete(p);
                }
                ClearFenixCache(installPath);

                AddLog("已删除 Fenix 导航数据及缓存");
                // Re-reads the install folder so the displayed version reflects the deleted cycle
                // files.
                UpdateFenixCurrentVersion(installPath);
                ShowToast("删除成功", "Fenix 导航数据已清理完毕", InfoBarSeverity.Success);
            }
            catch (Exception ex)
            {
                AddLog($"[错误] 删除 Fenix 数据失败: {ex.Message}");
                ShowToast("删除失败", "文件可能被占用", InfoBarSeverity.Error);
            }
        }

        private void FenixRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The button field can still be null if the event fires while the page's controls are
            // being created, so the handler does nothing in that case.
            if (FenixInstallButton != null)
            {
                FenixInstallButton.IsEnabled = FenixRevCombo.SelectedItem != null;
            }
        }

        private void PMDGRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PMDGInstallButton != null)
            {
                PMDGInstallButton.IsEnabled = PMDGRevCombo.SelectedItem != null;
            }
        }

        private void IniRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IniInstallButton != null)
            {
                IniInstallButton.IsEnabled = IniRevCombo.SelectedItem != null;
            }
        }

        private void AerosoftRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AerosoftInstallButton != null)
            {
                // The install button also needs at least one checked aircraft. If
                // AerosoftAircraftListView is null, the lifted comparison null > 0 is false, so
                // the button stays disabled.
                AerosoftInstallButton.IsEnabled = AerosoftRevCombo.SelectedItem != null && AerosoftAircraftListView?.SelectedItems.Count > 0;
            }
        }

        private void AerosoftCrjRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AerosoftCrjInstallButton != null)
            {
                AerosoftCrjInstallButton.IsEnabled = AerosoftCrjRevCombo.SelectedItem != null && AerosoftCrjAircraftListView?.SelectedItems.Count > 0;
            }
        }

        private void FYCYCRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FYCYCInstallButton != null)
            {
                FYCYCInstallButton.IsEnabled = FYCYCRevCombo.SelectedItem != null && FYCYCAircraftListView?.SelectedItems.Count > 0;
            }
        }
        private void CSSRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CSSInstallButton != null)
            {
                CSSInstallButton.IsEnabled = CSSRevCombo.SelectedItem != null;
            }
        }

        private void IflyRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IflyInstallButton != null)
            {
                IflyInstallButton.IsEnabled = IflyRevCombo.SelectedItem != null && IflyAircraftListView?.SelectedItems.Count > 0;
            }
        }

        private void TfdiRevCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TfdiInstallButton != null)
            {
                TfdiInstallButton.IsEnabled = TfdiRevCombo.SelectedItem != null && TfdiAircraftListView?.SelectedItems.Count > 0;
            }
        }

        private async void PMDGDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (isOperationRunning) return;

            // Snapshots the checked items before the dialog, so the count shown and the items
            // processed stay the same even if the list changes.
            var selectedAircrafts = PMDGAircraftListView.SelectedItems.Cast<PmdgAircraftModel>().ToList();
            if (selectedAircrafts.Count == 0)
            {
                PMDGStatusText.Text = "请至少勾选一个要删除数据的机模";
                PMDGStatusText.Foreground = new SolidColorBrush(Colors.Red);
                return;
            }

            if (!await ShowConfirmDialogAsync("警告", $"确定要删除选中的 {selectedAircrafts.Count} 个 PMDG 机模的导航数据及缓存吗？")) return;

            try
            {
                string[] filesToDelete = { "cycle.json", "cycle_info.txt", "e_dfd_PMDG.s3db" };

                foreach (var aircraft in selectedAircrafts)
                {
                    // Each aircraft is handled on its own. A missing NavDataPath only skips that
                    // aircraft's data files, and its cache is still cleared.
                    if (Directory.Exists(aircraft.NavDataPath))
                    {
                        foreach (var filename in filesToDelete)
                        {
                            string p = Path.Combine(aircraft.NavDataPath, filename);
                            if (File.Exists(p)) File.Delete(p);
                        }
                    }
                    // Only files directly inside the cache folder are deleted; subfolders and
                    // their contents are left in place.
                    if (!string.IsNullOrEmpty(aircraft.CacheDataPath) && Directory.Exists(aircraft.CacheDataPath))
                    {
                        foreach (var filePath in Directory.GetFiles(aircraft.CacheDataPath))
                            File.Delete(filePath);
                    }

                    AddLog($"已清理机模数据与缓存: {aircraft.DisplayName}");
                }

                // Rescans from the current PMDG path so the list reflects the removed data. An
                // exception partway through skips this rescan and any aircraft not yet processed.
                ScanPmdgAircrafts(PMDGCurrentPath.Text);
                ShowToast("删除成功", $"已成功清理 {selectedAircrafts.Count} 个 PMDG 机模的数据", InfoBarSeverity.Success);
            }
            catch (Exception ex)
            {
                AddLog($"[错误] 删除 PMDG 数据失败: {ex.Message}");
                ShowToast("删除失败", "文件可能被占用", InfoBarSeverity.Error);
            }
        }

        private async void RefreshNetworkStatus_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The button is disabled for the whole run so overlapping full checks cannot start.
            // Every test catches its own exceptions, so the await returns normally and the button
            // is re-enabled.
            if (btn != null) btn.IsEnabled = false;
            
            await CheckNetworkStatusAsync();
            
            if (btn != null) btn.IsEnabled = true;
        }

        private async Task CheckNetworkStatusAsync()
        {
            // Each result label is reset to a grey placeholder first, so a stale value is never
            // mistaken for a new result.
            NaipSpeedText.Text = "测速中...";
            NaipSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            WwwSpeedText.Text = "测速中...";
            WwwSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            MirrorApiSpeedText.Text = "测速中...";
            MirrorApiSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            DlSpeedText.Text = "测速中...";
            DlSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            MirrorDlSpeedText.Text = "测速中...";
            MirrorDlSpeedText.Foreground = new SolidColorBrush(Colors.Gray);

            // Every task starts as soon as it is created, so all five measurements run at the same
            // time. The API mirror test passes _mirrorClient, and the other latency tests use the
            // default httpClient.
            var urlTests = new[] {
                TestUrlSpeedAsync("https://naip.navhub.example/map/index.php", NaipSpeedText),
                TestUrlSpeedAsync("https://www.navhub.example/", WwwSpeedText),
                TestUrlSpeedAsync("https://203.0.113.10:3001/", MirrorApiSpeedText, _mirrorClient),
                TestDownloadBandwidthAsync("https://dl.navhub.example/test50mb.zip", DlSpeedText),
                TestMirrorDownloadSpeedAsync("https://203.0.113.10:3001/test50mb.zip", MirrorDlSpeedText)
            };

            // WhenAll only finishes once every test has queued its own label update, because each
            // test enqueues its result before its task completes.
            await Task.WhenAll(urlTests);

            // This copy is queued after the tests' own updates, so it reads their final text and
            // colour. Only the full check updates the login labels; the single-row retests below
            // leave them unchanged.
            this.DispatcherQueue.TryEnqueue(() =>
            {
                if (LoginApiSpeedText != null && MirrorApiSpeedText != null)
                {
                    LoginApiSpeedText.Text = MirrorApiSpeedText.Text;
                    LoginApiSpeedText.Foreground = MirrorApiSpeedText.Foreground;
                }
                if (LoginDlSpeedText != null && DlSpeedText != null)
                {
                    LoginDlSpeedText.Text = DlSpeedText.Text;
                    LoginDlSpeedText.Foreground = DlSpeedText.Foreground;
                }
            });
        }

        /// <summary>
        /// Measures throughput through _mirrorClient by downloading the whole file and timing it.
        /// It differs from TestDownloadBandwidthAsync only in the client it uses, its use of
        /// GetAsync and its failure text.
        /// </summary>
        private async Task TestMirrorDownloadSpeedAsync(string url, TextBlock targetText)
        {
            try
            {
                // The stopwatch starts before the request, so connection setup and time to first
                // byte are counted in the speed.
                Stopwatch sw = Stopwatch.StartNew();
                // The single 30 second token covers both the header wait and the whole body read.
                // A slow transfer is cancelled partway and reported as offline or timed out, not
                // as a low speed.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // ResponseHeadersRead returns before the body is downloaded, so the transfer
                // itself happens in the timed read loop below.
                using var response = await _mirrorClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                response.EnsureSuccessStatusCode();

                using var stream = await response.Content.ReadAsStreamAsync();
                // A 128 KiB buffer is reused and its contents are discarded; only the byte count
                // is kept.
                byte[] buffer = new byte[128 * 1024];
                long totalRead = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                    totalRead += read;

                sw.Stop();
                double seconds = sw.Elapsed.TotalSeconds;
                // For example, 52,428,800 bytes in 10 s gives 50 MB / 10 = 5.00 MB/s, which is
                // shown in LimeGreen. The seconds > 0 check avoids dividing by zero.
                double megabytes = totalRead / (1024.0 * 1024.0);
                double speedMbPerSec = seconds > 0 ? (megabytes / seconds) : 0;

                this.DispatcherQueue.TryEnqueue(() =>
                {
                    targetText.Text = $"{speedMbPerSec:F2} MB/s";
                    // Colour bands are at least 3 MB/s lime, at least 1 green, at least 0.2
                    // orange, and red below that. For example, 0.5 MB/s is orange.
                    if (speedMbPerSec >= 3.0) targetText.Foreground = new SolidColorBrush(Colors.LimeGreen);
                    else if (speedMbPerSec >= 1.0) targetText.Foreground = new SolidColorBrush(Colors.Green);
                    else if (speedMbPerSec >= 0.2) targetText.Foreground = new SolidColorBrush(Colors.Orange);
                    else targetText.Foreground = new SolidColorBrush(Colors.Red);
                });
            }
            catch
            {
                // Any failure is caught here, including a non-success status from
                // EnsureSuccessStatusCode and a cancellation after 30 seconds.
                this.DispatcherQueue.TryEnqueue(() => {
                    targetText.Text = "镜像离线/超时";
                    targetText.Foreground = new SolidColorBrush(Colors.Red);
                });
            }
        }

        private async Task TestDownloadBandwidthAsync(string url, TextBlock targetText)
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // Uses the shared httpClient. Otherwise the timing, timeout and colour rules match
                // the mirror download test above.
                using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                response.EnsureSuccessStatusCode();

                using var stream = await response.Content.ReadAsStreamAsync();
                byte[] buffer = new byte[128 * 1024];
                long totalRead = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                    totalRead += read;

                sw.Stop();
                double seconds = sw.Elapsed.TotalSeconds;
                double megabytes = totalRead / (1024.0 * 1024.0);
                double speedMbPerSec = seconds > 0 ? (megabytes / seconds) : 0;

                this.DispatcherQueue.TryEnqueue(() =>
                {
                    targetText.Text = $"{speedMbPerSec:F2} MB/s";
                    if (speedMbPerSec >= 3.0) targetText.Foreground = new SolidColorBrush(Colors.LimeGreen);
                    else if (speedMbPerSec >= 1.0) targetText.Foreground = new SolidColorBrush(Colors.Green);
                    else if (speedMbPerSec >= 0.2) targetText.Foreground = new SolidColorBrush(Colors.Orange);
                    else targetText.Foreground = new SolidColorBrush(Colors.Red);
                });
            }
            catch (Exception) 
            {
                this.DispatcherQueue.TryEnqueue(() => {
                    targetText.Text = "测速超时/失败";
                    targetText.Foreground = new SolidColorBrush(Colors.Red);
                });
            }
        }

        private async Task TestUrlSpeedAsync(string url, TextBlock targetText, HttpClient? client = null)
        {
            // When no client is passed, the default httpClient is used; the mirror API test is the
            // only caller that passes _mirrorClient.
            if (client == null) client = httpClient;
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                // HEAD asks only for headers, so the time measures a round trip rather than a
                // transfer. The status code is never checked, so an error response still counts as
                // reachable.
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                // Latency checks give up after 5 seconds. The cancellation exception is caught
                // below and shown as offline or timed out.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var response = await client.SendAsync(request, cts.Token);
                sw.Stop();
                
                // The elapsed time is read before queuing the update, so the UI closure shows the
                // value measured when the response arrived.
                long ms = sw.ElapsedMilliseconds;
                this.DispatcherQueue.TryEnqueue(() => {
                    // Bands are under 100 ms lime, under 300 green, under 800 orange, and red
                    // otherwise. For example, 250 ms is shown in green with the second label.
                    if (ms < 100) { targetText.Text = $"{ms} ms (极佳)"; targetText.Foreground = new SolidColorBrush(Colors.LimeGreen); }
                    else if (ms < 300) { targetText.Text = $"{ms} ms (良好)"; targetText.Foreground = new SolidColorBrush(Colors.Green); }
                    else if (ms < 800) { targetText.Text = $"{ms} ms (一般)"; targetText.Foreground = new SolidColorBrush(Colors.Orange); }
                    else { targetText.Text = $"{ms} ms (拥堵)"; targetText.Foreground = new SolidColorBrush(Colors.Red); }
                });
            }
            catch (Exception) 
            {
                this.DispatcherQueue.TryEnqueue(() => {
                    targetText.Text = "离线/超时";
                    targetText.Foreground = new SolidColorBrush(Colors.Red);
                });
            }
        }

        /// <summary>
        /// Each quick link passes a page key to NavigateFromHome.
        /// </summary>
        private void QuickJumpToMap_Click(object sender, RoutedEventArgs e) => NavigateFromHome("Web");
        private void QuickJumpToChart_Click(object sender, RoutedEventArgs e) => NavigateFromHome("Chart");
        private void QuickJumpToMetar_Click(object sender, RoutedEventArgs e) => NavigateFromHome("Metar");
        private void QuickJumpToNavData_Click(object sender, RoutedEventArgs e) => NavigateFromHome("NavData");

        private void SpeedRow_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Grid grid)
            {
                // A new brush at 10% opacity gives the hovered row a light grey highlight without
                // changing any other row.
                grid.Background = new SolidColorBrush(Colors.Gray) { Opacity = 0.1 };
            }
        }

        private void SpeedRow_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Grid grid)
            {
                // Clearing to null removes the highlight instead of setting an explicit colour.
                grid.Background = null;
            }
        }

        /// <summary>
        /// The single-row retests have no disable guard, so repeated taps can run overlapping
        /// requests that write to the same label. Whichever request finishes last sets the text.
        /// </summary>
        private async void TestWww_Click(object sender, TappedRoutedEventArgs e)
        {
            WwwSpeedText.Text = "测速中...";
            WwwSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            await TestUrlSpeedAsync("https://www.navhub.example/", WwwSpeedText);
        }

        private async void TestNaip_Click(object sender, TappedRoutedEventArgs e)
        {
            NaipSpeedText.Text = "测速中...";
            NaipSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            await TestUrlSpeedAsync("https://naip.navhub.example/map/index.php", NaipSpeedText);
        }

        /// <summary>
        /// Uses _mirrorClient, like the mirror API entry in the full check, so both paths measure
        /// the same client.
        /// </summary>
        private async void TestMirrorApi_Click(object sender, TappedRoutedEventArgs e)
        {
            MirrorApiSpeedText.Text = "测速中...";
            MirrorApiSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            await TestUrlSpeedAsync("https://203.0.113.10:3001/", MirrorApiSpeedText, _mirrorClient);
        }

        private async void TestMainDl_Click(object sender, TappedRoutedEventArgs e)
        {
            DlSpeedText.Text = "测速中...";
            DlSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            await TestDownloadBandwidthAsync("https://dl.navhub.example/test50mb.zip", DlSpeedText);
        }

        /// <summary>
        /// Reuses the mirror download test, so the same 30 second limit and colour bands apply.
        /// </summary>
        private async void TestMirrorDl_Click(object sender, TappedRoutedEventArgs e)
        {
            MirrorDlSpeedText.Text = "测速中...";
            MirrorDlSpeedText.Foreground = new SolidColorBrush(Colors.Gray);
            await TestMirrorDownloadSpeedAsync("https://203.0.113.10:3001/test50mb.zip", MirrorDlSpeedText);
        }
    }
}
