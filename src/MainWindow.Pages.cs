using App1;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalvoRio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// One backup archive in the per-vendor backup list; the row's delete button carries it as
    /// its DataContext. FileName is the archive's path relative to the vendor's backup folder
    /// (only the file name when the archive lies directly in it), which is what the delete handler
    /// joins to that folder, so archives in year or aircraft subfolders are found too.
    /// </summary>
    public class BackupItem
    {
        public string FileName { get; set; } = "";
        public string FilePath { get; set; } = "";
    }

    // ──────────────── WebView 内存 ────────────────

    /// <summary>
    /// Suspends every web view whose page is not the one shown, in the same way NavigateFromHome
    /// suspends the views it leaves. A suspended view resumes by itself when its page is shown
    /// again. Views whose CoreWebView2 was never created are skipped, and every failure (a view
    /// that is still busy or still counted as visible) is swallowed.
    /// </summary>
    private async Task ReduceWebViewMemoryAsync()
    {
        // The caller switches the page grids right after this call. Yielding first lets that
        // switch finish, so the visibility test below sees the page that is actually shown.
        await Task.Yield();

        var views = new (WebView2 View, UIElement Page)[]
        {
            (MyWebView, WebGrid),
            (ChartWebView, ChartGrid),
            (MetarWebView, MetarGrid),
            (SimBriefWebView, SimBriefGrid),
        };
        foreach (var (view, page) in views)
        {
            try
            {
                if (view?.CoreWebView2 == null) continue;
                if (page != null && page.Visibility == Visibility.Visible) continue;
                await view.CoreWebView2.TrySuspendAsync();
            }
            catch { }
        }
    }

    // ──────────────── 同步航图与行程图 ────────────────

    /// <summary>
    /// Applies the saved 「同步航图与行程图」 switch to a web view at start-up. The value lives
    /// with the other settings as the DWORD "ChartShare" (1 = on; missing = off). The page gets
    /// it as <c>window.chartShare</c>, set before any of its own scripts run, on every document
    /// the view loads from now on. Failures are swallowed, like the rest of the web view set-up.
    /// </summary>
    private async void ApplyChartShareSetting(WebView2 webView)
    {
        try
        {
            if (webView?.CoreWebView2 == null) return;

            int share = 0;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Dalreno Ocean\Navdata_Updater"))
            {
                if (key != null) share = Convert.ToInt32(key.GetValue("ChartShare", 0));
            }

            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.chartShare = " + (share == 1 ? "true" : "false") + ";");
        }
        catch { }
    }

    // ──────────────── FlyScreenshot 清单状态 ────────────────

    /// <summary>
    /// Shows where the FSS manifest fetch stands. With a status text (loading or failed) the text
    /// goes to the FSS status line and, like the other vendors' pickers, to the cycle picker's
    /// placeholder. Without one the manifest has arrived: the aircraft lists are rescanned so
    /// their "(最新)/(可更新)" marks compare against it, and the status line shows its current
    /// cycle and revision. Runs on the UI thread.
    /// </summary>
    private void UpdateFssStatusUi(FssManifest manifest, string status = null)
    {
        if (status != null)
        {
            if (FssCycleCombo != null) FssCycleCombo.PlaceholderText = status;
            if (FssStatusText != null)
            {
                FssStatusText.Text = status;
                FssStatusText.Foreground = new SolidColorBrush(Colors.Gray);
            }
            return;
        }

        bool hasCurrent = manifest?.current != null;
        if (FssCycleCombo != null) FssCycleCombo.PlaceholderText = hasCurrent ? "" : "暂无数据";

        ScanFssAircrafts(FssPath?.Text ?? "");

        if (FssStatusText != null)
        {
            // Same wording as FssVfs.CycleInfo, with the revision padded as FssLatestVersionKey
            // pads it.
            FssStatusText.Text = hasCurrent
                ? $"最新数据: 周期 {manifest.current.cycle}  修订 {NormalizeFssRev(manifest.current.rev)}"
                : "FlyScreenshot 清单中暂无可用数据";
            FssStatusText.Foreground = new SolidColorBrush(Colors.Gray);
        }
    }

    // ──────────────── 单个厂商的备份列表 ────────────────

    /// <summary>
    /// Lists the backup archives of one vendor (every zip under WritableDir\backup\&lt;vendor&gt;,
    /// subfolders included, newest name first) in BackupManageListView. The first row names the
    /// vendor and holds the delete-all button; each archive row holds a delete button whose Tag
    /// is the vendor key and whose DataContext is the row's BackupItem, which is what the two
    /// delete handlers read.
    /// </summary>
    private async Task LoadBackupManagePage(string vendorFolder, string displayName)
    {
        string vendorDir = Path.Combine(WritableDir, "backup", vendorFolder.ToLower());

        // The folder is read off the UI thread, as the delete handlers do their file work.
        var files = await Task.Run(() =>
        {
            var found = new List<(BackupItem Item, long Size, DateTime Created)>();
            if (!Directory.Exists(vendorDir)) return found;
            foreach (string file in Directory.GetFiles(vendorDir, "*.zip", SearchOption.AllDirectories).OrderByDescending(f => f))
            {
                try
                {
                    var fi = new FileInfo(file);
                    found.Add((new BackupItem { FileName = Path.GetRelativePath(vendorDir, file), FilePath = fi.FullName }, fi.Length, fi.CreationTime));
                }
                catch { }
            }
            return found;
        });

        BackupManageListView.Items.Clear();

        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var headerText = new TextBlock
        {
            Text = $"{displayName}    共 {files.Count} 个备份",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(headerText, 0);
        var deleteAllBtn = new Button
        {
            Content = "全部删除",
            Tag = vendorFolder,
            IsEnabled = files.Count > 0,
            Style = (Style)Application.Current.Resources["DefaultButtonStyle"]
        };
        deleteAllBtn.Click += BackupManageDeleteAll_Click;
        Grid.SetColumn(deleteAllBtn, 1);
        headerGrid.Children.Add(headerText);
        headerGrid.Children.Add(deleteAllBtn);
        BackupManageListView.Items.Add(new ListViewItem { Content = headerGrid, Tag = vendorFolder, HorizontalContentAlignment = HorizontalAlignment.Stretch });

        long totalSize = 0;
        foreach (var (item, size, created) in files)
        {
            totalSize += size;
            string timeStr = created.ToString("yyyy-MM-dd HH:mm:ss");
            string sizeStr = (size / 1024.0 / 1024.0).ToString("F2") + " MB";

            var itemGrid = new Grid();
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var infoTb = new TextBlock
            {
                Text = $"{timeStr}   |   {sizeStr}   |   {item.FileName}",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(infoTb, 0);
            var delBtn = new Button
            {
                Content = "删除",
                Tag = vendorFolder,
                DataContext = item,
                Margin = new Thickness(10, 0, 0, 0),
                Style = (Style)Application.Current.Resources["DefaultButtonStyle"]
            };
            delBtn.Click += BackupManageDeleteOne_Click;
            Grid.SetColumn(delBtn, 1);
            itemGrid.Children.Add(infoTb);
            itemGrid.Children.Add(delBtn);

            BackupManageListView.Items.Add(new ListViewItem { Content = itemGrid, Tag = item.FilePath, HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }

        BackupManageStatusText.Text = files.Count == 0 ? $"{displayName} 未找到任何备份文件" : "";
        BackupManageTotalText.Text = $"{displayName} 备份总大小: {totalSize / 1024.0 / 1024.0:F2} MB";
    }
}
