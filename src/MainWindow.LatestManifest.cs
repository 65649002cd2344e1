/*
 * Fetches the latest navigation-data index and uses it to show the update notes and cover image.
 * It then fetches each product's manifest and fills that product's cycle combo boxes. Last, it
 * rescans every installation path the user has entered. The fetched manifests are kept in window
 * fields, and the rescans run after the fetch whether or not it succeeded. The file also holds a
 * helper that nudges a WebView2 to redo its layout, and a batch delete for FSS models. The delete
 * is guarded by the window-wide isOperationRunning flag.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls; // 包含 InfoBar 等
using Microsoft.UI.Xaml.Input; // 添加这个引用
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.UI;
using Windows.Security.Cryptography.Certificates;
using System.Net.Security;
using App1;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Works in three phases: reset the banner and log to a loading state, fetch and apply the
        /// index and manifests, then rescan. The fetch phase sits in one try, so a failure in the
        /// index or in any product manifest skips all products after it. The catch then marks the
        /// combos as failed and shows the retry buttons. FSS has its own inner try, so its failure
        /// alone does not reach the outer catch.
        /// </summary>
        private async Task LoadLatestManifestAsync()
        {
            // Both retry buttons are hidden at the start so a retry that calls back in here begins
            // from a clean loading state; only the catch makes them visible again.
            if (BannerRetryBtn != null) BannerRetryBtn.Visibility = Visibility.Collapsed;
            
            if (NavDataLogRetryBtn != null) NavDataLogRetryBtn.Visibility = Visibility.Collapsed;
            
            if (BannerLoadingRing != null) BannerLoadingRing.Visibility = Visibility.Visible;
            if (LogLoadingRing != null) LogLoadingRing.Visibility = Visibility.Visible;
            if (NavDataLogText != null) NavDataLogText.Text = "正在获取最新日志...";
            // Clearing the source keeps the previous cover from showing while the new index is
            // fetched.
            if (BannerImage != null) BannerImage.Source = null;

            try
            {
                AddLog("正在获取导航数据版本列表...");
                
                // The same serializer options are reused for the index and for every product and
                // FSS manifest deserialized below.
                var options = JsonLowerCaseOptions;
                
                // The Ticks value changes on every call, so each request URL is unique and a cache
                // along the way cannot answer with an older index.
                string latestInfoJson = await FetchWithFallbackAsync($"https://dl.navdata-host.example/navdata_sep/latest.json?t={DateTime.Now.Ticks}");
                
                var latestInfo = JsonSerializer.Deserialize<RootLatest>(latestInfoJson, options);

                // Deserialize yields null when the body is the JSON literal null; throwing sends
                // that case to the catch so the combos show the failure text.
                if (latestInfo == null) throw new Exception("无法解析");
                
                if (latestInfo.update_notes != null)
                {
                    var n = latestInfo.update_notes;
                    // Example: title "T", date "D", summary "S" and changes ["a", "b"] give "T",
                    // the date and summary lines, a blank line, the header, then "- a" and "- b",
                    // each ending in a newline.
                    string log = $"{n.title}\n发布时间: {n.date}\n摘要: {n.summary}\n\n详细变更:\n";
                    if (n.changes != null)
                    {
                        foreach (var change in n.changes)
                        {
                            log += $"- {change}\n";
                        }
                    }
                    if (NavDataLogText != null)
                    {
                        NavDataLogText.Text = log;
                    }
                    // The log ring is hidden here only when update_notes is present; the catch is
                    // the other place that hides it.
                    if (LogLoadingRing != null)
                    {
                        LogLoadingRing.Visibility = Visibility.Collapsed;
                        
                    }
                }
                
                if (!string.IsNullOrEmpty(latestInfo.cover_image) && BannerImage != null)
                {
                    try
                    {
                        // In mirror mode the bytes come through _mirrorClient and are handed to
                        // the bitmap from memory, so the ring can be hidden as soon as
                        // SetSourceAsync has finished; the stream is disposed at the end of this
                        // block, after that await.
                        if (_useMirror)
                        {
                            var imageBytes = await _mirrorClient.GetByteArrayAsync(latestInfo.cover_image);
                            using var stream = new MemoryStream(imageBytes);
                            var coverBitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                            await coverBitmap.SetSourceAsync(stream.AsRandomAccessStream());
                            BannerImage.Source = coverBitmap;
                            
                            if (BannerLoadingRing != null) BannerLoadingRing.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // BitmapImage downloads the URI itself, so the ring goes once the
                            // image has opened.
                            var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(latestInfo.cover_image));
                            bmp.ImageOpened += (s, a) => { if (BannerLoadingRing != null) BannerLoadingRing.Visibility = Visibility.Collapsed; };
                            BannerImage.Source = bmp;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Image errors are only logged; catching them here lets the manifest
                        // fetches below still run.
                        AddLog($"加载图片失败: {ex.Message}");
                    }
                }

                // Each product block follows the same rule: a missing key or a null manifest_url
                // leaves that product's field and combo as they were.
                if (latestInfo.products != null && latestInfo.products.ContainsKey("fenix"))
                {
                    var fenix = latestInfo.products["fenix"];
                    if (fenix.manifest_url != null)
                    {
                        string fenixManifestJson = await FetchWithFallbackAsync(fenix.manifest_url);
                        // The field is overwritten with the new result before the combo is filled
                        // from it.
                        fenixManifest = JsonSerializer.Deserialize<ProductManifest>(fenixManifestJson, options);
                        PopulateCycleCombo(fenixManifest, FenixCycleCombo);
                    }
                }

                if (latestInfo.products != null && latestInfo.products.ContainsKey("pmdg"))
                {
                    var pmdg = latestInfo.products["pmdg"];
                    if (pmdg.manifest_url != null)
                    {
                        string pmdgManifestJson = await FetchWithFallbackAsync(pmdg.manifest_url);
                        pmdgManifest = JsonSerializer.Deserialize<ProductManifest>(pmdgManifestJson, options);
                        PopulateCycleCombo(pmdgManifest, PMDGCycleCombo);
                    }
                }

                if (latestInfo.products != null && latestInfo.products.ContainsKey("ini"))
                {
                    var ini = latestInfo.products["ini"];
                    if (ini.manifest_url != null)
                    {
                        string iniManifestJson = await FetchWithFallbackAsync(ini.manifest_url);
                        // One INI manifest feeds six combos: INI, Fenix V3, Aerosoft, FYCYC, CSS
                        // and BlueBird.
                        iniManifest = JsonSerializer.Deserialize<ProductManifest>(iniManifestJson, options);
                        PopulateCycleCombo(iniManifest, IniCycleCombo);
                        PopulateCycleCombo(iniManifest, FenixV3CycleCombo);
                        // Aerosoft 共用 INI 数据
                        aerosoftManifest = iniManifest;
                        PopulateCycleCombo(aerosoftManifest, AerosoftCycleCombo);
                        // FYCYC 共用 INI 数据
                        fycycManifest = iniManifest;
                        PopulateCycleCombo(fycycManifest, FYCYCCycleCombo);
                        // CSS 共用 INI 数据
                        cssManifest = iniManifest;
                        PopulateCycleCombo(cssManifest, CSSCycleCombo);
                        // Bluebird 共用 INI 数据
                        PopulateCycleCombo(iniManifest, BlueBirdCycleCombo);
                    }
                }

                if (latestInfo.products != null && latestInfo.products.ContainsKey("ifly"))
                {
                    var ifly = latestInfo.products["ifly"];
                    if (ifly.manifest_url != null)
                    {
                        string iflyManifestJson = await FetchWithFallbackAsync(ifly.manifest_url);
                        iflyManifest = JsonSerializer.Deserialize<ProductManifest>(iflyManifestJson, options);
                        PopulateCycleCombo(iflyManifest, IflyCycleCombo);
                    }
                }

                if (latestInfo.products != null && latestInfo.products.ContainsKey("tfdi"))
                {
                    var tfdi = latestInfo.products["tfdi"];
                    if (tfdi.manifest_url != null)
                    {
                        string tfdiManifestJson = await FetchWithFallbackAsync(tfdi.manifest_url);
                        tfdiManifest = JsonSerializer.Deserialize<ProductManifest>(tfdiManifestJson, options);
                        PopulateCycleCombo(tfdiManifest, TfdiCycleCombo);
                    }
                }

                if (latestInfo.products != null && latestInfo.products.ContainsKey("ascrj"))
                {
                    var ascrj = latestInfo.products["ascrj"];
                    if (ascrj.manifest_url != null)
                    {
                        string ascrjManifestJson = await FetchWithFallbackAsync(ascrj.manifest_url);
                        ascrjManifest = JsonSerializer.Deserialize<ProductManifest>(ascrjManifestJson, options);
                        PopulateCycleCombo(ascrjManifest, AerosoftCrjCycleCombo);
                    }
                }

                if (latestInfo.products != null && latestInfo.products.ContainsKey("fsl"))
                {
                    var fsl = latestInfo.products["fsl"];
                    if (fsl.manifest_url != null)
                    {
                        string fslManifestJson = await FetchWithFallbackAsync(fsl.manifest_url);
                        fslManifest = JsonSerializer.Deserialize<ProductManifest>(fslManifestJson, options);
                        PopulateCycleCombo(fslManifest, FslCycleCombo);
                    }
                }

                // FSS 由独立的 manifest 驱动
                try
                {
                    // FSS uses its own FssManifestUrl instead of an entry in products.
                    string fssManifestJson = await FetchWithFallbackAsync(FssManifestUrl);
                    fssManifest = JsonSerializer.Deserialize<FssManifest>(fssManifestJson, options);
                    // The null-conditional chain passes a null cycle when the manifest, or its
                    // current entry, is missing.
                    PopulateFssCycleCombo(fssManifest?.current?.cycle);
                }
                catch (Exception fssEx)
                {
                    AddLog($"获取 FSS manifest 失败: {fssEx.Message}");
                    // Only the FSS combo is marked failed here, and the success log below still
                    // runs.
                    if (FssCycleCombo != null) FssCycleCombo.PlaceholderText = "获取失败";
                }
                
                // Reached only when the index and every listed product manifest were fetched and
                // deserialized without throwing.
                AddLog("成功获取版本信息");
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                // The inner message is appended as "outer | inner: detail", so a wrapped network
                // error still shows its cause in the log.
                if (ex.InnerException != null) msg += $" | inner: {ex.InnerException.Message}";
                AddLog($"获取版本信息失败: {msg}");
                if (FenixCycleCombo != null)
                {
                    FenixCycleCombo.PlaceholderText = "获取失败";
                }
                if (PMDGCycleCombo != null)
                {
                    PMDGCycleCombo.PlaceholderText = "获取失败";
                }
                if (IniCycleCombo != null)
                {
                    IniCycleCombo.PlaceholderText = "获取失败";
                }
                if (BlueBirdCycleCombo != null)
                {
                    BlueBirdCycleCombo.PlaceholderText = "获取失败";
                }
                if (AerosoftCycleCombo != null)
                {
                    AerosoftCycleCombo.PlaceholderText = "获取失败";
                }
                if (FYCYCCycleCombo != null)
                {
                    FYCYCCycleCombo.PlaceholderText = "获取失败";
                }
                if (IflyCycleCombo != null)
                {
                    IflyCycleCombo.PlaceholderText = "获取失败";
                }
                if (TfdiCycleCombo != null)
                {
                    TfdiCycleCombo.PlaceholderText = "获取失败";
                }
                if (FslCycleCombo != null)
                {
                    FslCycleCombo.PlaceholderText = "获取失败";
                }
                if (AerosoftCrjCycleCombo != null)
                {
                    AerosoftCrjCycleCombo.PlaceholderText = "获取失败";
                }
                // Both rings are hidden so the banner and log stop spinning after a failure.
                if (LogLoadingRing != null)
                {
                    LogLoadingRing.Visibility = Visibility.Collapsed;
                }
                if (BannerLoadingRing != null)
                {
                    BannerLoadingRing.Visibility = Visibility.Collapsed;
                }
                if (NavDataLogText != null)
                {
                    NavDataLogText.Text = "导航数据日志加载失败";
                }
                if (NavDataLogRetryBtn != null)
                {
                    NavDataLogRetryBtn.Visibility = Visibility.Visible;
                }
                if (BannerRetryBtn != null)
                {
                    BannerRetryBtn.Visibility = Visibility.Visible;
                }
            }
            
            // 使用最新的版本信息刷新各机型的扫描结果
            if (!string.IsNullOrWhiteSpace(FenixPath?.Text))
            {
                // These rescans run after the try/catch, so they also run after a failed fetch,
                // using whatever the manifest fields already hold. Each runs only when its path
                // box has non-whitespace text. A missing path control counts as empty through the
                // ?. operator.
                UpdateFenixCurrentVersion(FenixPath.Text);
            }
            
            if (!string.IsNullOrWhiteSpace(FenixV3Path?.Text))
            {
                UpdateFenixV3CurrentVersion(FenixV3Path.Text);
            }
            
            if (!string.IsNullOrWhiteSpace(PMDGCurrentPath?.Text))
            {
                ScanPmdgAircrafts(PMDGCurrentPath.Text);
            }
            
            if (!string.IsNullOrWhiteSpace(IniCurrentPath?.Text))
            {
                ScanIniAircrafts(IniCurrentPath.Text);
            }
            
            if (!string.IsNullOrWhiteSpace(BlueBirdCurrentPath?.Text))
            {
                ScanBlueBirdAircrafts(BlueBirdCurrentPath.Text);
            }
            
            if (!string.IsNullOrWhiteSpace(AerosoftPath?.Text))
            {
                // Aerosoft is refreshed through RefreshAerosoftAllScans rather than a single scan
                // method.
                RefreshAerosoftAllScans(AerosoftPath.Text);
            }
            
            if (!string.IsNullOrWhiteSpace(FYCYCPath?.Text))
            {
                ScanFycycAircrafts(FYCYCPath.Text);
            }

            if (!string.IsNullOrWhiteSpace(CSSPath?.Text))
            {
                ScanCssInstallStatus(CSSPath.Text);
            }

            if (!string.IsNullOrWhiteSpace(IflyPath?.Text))
            {
                ScanIflyAircrafts(IflyPath.Text);
            }

            if (!string.IsNullOrWhiteSpace(TfdiPath?.Text))
            {
                ScanTfdiAircrafts(TfdiPath.Text);
            }

            if (!string.IsNullOrWhiteSpace(FslPath?.Text))
            {
                ScanFslAircrafts(FslPath.Text);
            }

            if (!string.IsNullOrWhiteSpace(FssPath?.Text))
            {
                // FSS is rescanned last, after its own manifest fetch above.
                ScanFssAircrafts(FssPath.Text);
            }
        }

        // 延迟后多次派发 resize 事件，让 WebView2 重新计算布局；
        // 所有异常在此吞掉，避免 async void 方法导致程序崩溃。
        private static async void ForceReflowIfNeeded(Microsoft.UI.Xaml.Controls.WebView2? webView)
        {
            // A null webView or an uninitialized CoreWebView2 returns at once, without the delay.
            try
            {
                if (webView?.CoreWebView2 != null)
                {
                    await System.Threading.Tasks.Task.Delay(300);
                    // The script dispatches resize at 0, 200, 500 and 800 ms after it runs.
                    // Together with the 300 ms delay before it, that is about 300, 500, 800 and
                    // 1100 ms after this call.
                    const string reflowScript = @"
                window.dispatchEvent(new Event('resize'));
                setTimeout(function() { window.dispatchEvent(new Event('resize')); }, 200);
                setTimeout(function() { window.dispatchEvent(new Event('resize')); }, 500);
                setTimeout(function() { window.dispatchEvent(new Event('resize')); }, 800);
            ";
                    await webView.ExecuteScriptAsync(reflowScript);
                }
            }
            catch { }
        }
        
        /// <summary>
        /// FSS 模型批量删除按钮点击 - 弹出一次确认，循环删除所有勾选项
        /// </summary>
        private async void OnCleanFssClick(object sender, RoutedEventArgs e)
        {
            // A click while another operation runs is dropped without any message.
            if (isOperationRunning) return;

            // Every selected item must be a PmdgAircraftModel for the cast. ToList takes a
            // snapshot, so the list stays fixed while the rescan below refreshes the view.
            var items = FssAircraftListView?.SelectedItems?
                .Cast<PmdgAircraftModel>().ToList();

            if (items == null || items.Count == 0)
            {
                ShowToast("提示", "请先勾选要删除数据的机模", InfoBarSeverity.Warning);
                return;
            }

            bool confirmed = await ShowConfirmDialogAsync("警告",
                $"确定要删除选中的 {items.Count} 个 FSS 机模的导航数据吗？");
            if (!confirmed) return;

            // The flag is set only after confirmation, so cancelling the dialog never leaves it
            // set.
            isOperationRunning = true;
            int successCount = 0;
            // DeleteFssNavData is called synchronously, so the whole loop runs before the flag is
            // cleared.
            foreach (var item in items)
            {
                try
                {
                    DeleteFssNavData(item);
                    successCount++;
                }
                catch (Exception ex)
                {
                    // One failure is logged and the loop moves on to the next model; successCount
                    // counts only the calls that returned.
                    AddLog($"删除 {item.DisplayName} 失败: {ex.Message}");
                }
            }
            isOperationRunning = false;
            // Example: three models selected and one throws gives one log line and a toast
            // reporting 2.
            ShowToast("删除完成", $"已成功删除 {successCount} 个机模的数据", InfoBarSeverity.Success);
            // The rescan refreshes the list after deletion; an empty string is passed when the
            // path control is missing.
            ScanFssAircrafts(FssPath?.Text ?? "");
        }
    }
}
