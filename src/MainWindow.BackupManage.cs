/*
 * Backs the backup management page: it finds navigation items by tag, resolves each vendor's
 * management grid through reflection, maps vendor keys to display names and deletes backup zip
 * archives. Both delete handlers take the vendor folder from the clicked element's Tag, do the
 * file work on a background thread with Task.Run, report through ShowInfoBar and then reload the
 * page with LoadBackupManagePage, also after an exception. DeleteVendorBackups stores its failure
 * message in _lastBackupDeleteError, which the delete-all handler appends to its error notice.
 * Cancelling a restore hides RestoreGrid and shows previousGrid again.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;


namespace RalvoRio;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// 根据 Tag 查找对应的 NavigationView 菜单项。
    /// </summary>
    private NavigationViewItem FindNavItemByTag(string type)
    {
        // 从主菜单查找
        foreach (var item in NavView.MenuItems)
        {
            // Entries of other types are skipped, and the tag comparison ignores case, so "fsl"
            // matches an item tagged "Fsl".
            if (item is NavigationViewItem nvi &&
                string.Equals(nvi.Tag as string, type, StringComparison.OrdinalIgnoreCase))
            {
                return nvi;
            }
        }

        // 页脚菜单
        foreach (var item in NavView.FooterMenuItems)
        {
            if (item is NavigationViewItem nvi &&
                string.Equals(nvi.Tag as string, type, StringComparison.OrdinalIgnoreCase))
            {
                return nvi;
            }
        }

        // Callers get null when neither the main nor the footer list holds a match.
        return null;
    }

    /// <summary>
    /// 获取对应渠道管理界面 Grid。
    /// </summary>
    private UIElement GetVendorGrid(string type)
    {
        // _backupManageGrids maps a vendor key to the name of a private instance field, and an
        // unknown key yields null.
        if (!_backupManageGrids.TryGetValue(type, out var gridFieldName))
            return null;

        // If no field has that name, GetField returns null and the method returns null instead of
        // throwing. It also returns null when the field's value is not a UIElement.
        var field = GetType().GetField(gridFieldName,
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        return field?.GetValue(this) as UIElement;
    }

    /// <summary>
    /// 渠道管理界面显示名称
    /// </summary>
    private string GetBackupManageDisplayName(string type)
    {
        // The match is case-sensitive, and unknown keys come back unchanged, so "fsl" stays "fsl"
        // because only "Fsl" is mapped.
        return type switch
        {
            "Fycyc" => "FYCYC",
            "Ifly" => "iFly",
            "Tfdi" => "TFDi",
            "Fsl" => "FSL",
            "Fss" => "FSS",
            "BlueBird" => "BlueBird",
            _ => type
        };
    }

    // 单个删除按钮
    private async void BackupManageDeleteOne_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button btn) return;

            var item = btn.DataContext as BackupItem;
            if (item == null) return;

            // The zip path is built from WritableDir, "backup", this Tag and item.FileName, not
            // from the item's own stored path.
            string vendorFolder = (sender as FrameworkElement)?.Tag as string;

            if (string.IsNullOrEmpty(vendorFolder))
            {
                ShowInfoBar(I18n.GetString("Backup_DeleteTargetError"), InfoBarSeverity.Warning);
                return;
            }

            string vendorDir = Path.Combine(WritableDir, "backup", vendorFolder);
            string zipPath = Path.Combine(vendorDir, item.FileName);

            bool ok = false;
            // ok is captured by the lambda, set on the worker thread and read only after the await
            // completes.
            await Task.Run(() =>
            {
                // Any I/O exception in this block is swallowed, leaving ok false, so the user sees
                // the failure notice rather than the outer exception message.
                try
                {
                    if (File.Exists(zipPath))
                    {
                        File.Delete(zipPath);
                        ok = true;
                    }
                    else
                    {
                        // The fallback searches only one level of subdirectories and deletes the
                        // first file with the same name it finds.
                        if (Directory.Exists(vendorDir))
                        {
                            foreach (var sub in Directory.GetDirectories(vendorDir))
                            {
                                string subZip = Path.Combine(sub, item.FileName);
                                if (File.Exists(subZip))
                                {
                                    File.Delete(subZip);
                                    ok = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            });

            if (ok)
            {
                Debug.WriteLine($"[File] Backup deleted: {zipPath}");
                ShowInfoBar(I18n.GetString("Backup_DeleteSuccess"), InfoBarSeverity.Success);
            }
            else
            {
                Debug.WriteLine($"[File] Backup delete failed: {item.FilePath}");
                ShowInfoBar(I18n.GetString("Backup_DeleteFailed"), InfoBarSeverity.Error);
            }

            string displayName = GetBackupManageDisplayName(vendorFolder);
            // The page reloads whether or not the delete worked, so the list matches what is on
            // disk.
            await LoadBackupManagePage(vendorFolder, displayName);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[File] BackupManageDeleteOne_Click error: {ex.Message}");
            ShowInfoBar(I18n.GetString("Backup_DeleteException"), InfoBarSeverity.Error);

            // The Tag is read again here because the variable from the try block is out of scope
            // in the catch.
            string vendorFolder = (sender as FrameworkElement)?.Tag as string;
            if (!string.IsNullOrEmpty(vendorFolder))
            {
                string displayName = GetBackupManageDisplayName(vendorFolder);
                await LoadBackupManagePage(vendorFolder, displayName);
            }
        }
    }

    // 全部删除按钮
    private async void BackupManageDeleteAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string vendorFolder = (sender as FrameworkElement)?.Tag as string;

            if (string.IsNullOrEmpty(vendorFolder))
            {
                ShowInfoBar(I18n.GetString("Backup_DeleteTargetError"), InfoBarSeverity.Warning);
                return;
            }

            int deleted = 0;
            // deleted is filled through the out parameter inside the lambda and is read only after
            // the await.
            bool ok = await Task.Run(() =>
            {
                return DeleteVendorBackups(vendorFolder, out deleted);
            });

            if (ok)
            {
                Debug.WriteLine($"[File] {vendorFolder} backups deleted ({deleted} items)");
                ShowInfoBar(I18n.GetString("Backup_DeleteAllSuccess"), InfoBarSeverity.Success);
            }
            else
            {
                Debug.WriteLine($"[File] {vendorFolder} backup delete failed");
                // The detail suffix is added only when a message was recorded.
                string detail = string.IsNullOrEmpty(_lastBackupDeleteError) ? "" : $": {_lastBackupDeleteError}";
                ShowInfoBar(I18n.GetString("Backup_DeleteAllFailed") + detail, InfoBarSeverity.Error);
            }

            string displayName = GetBackupManageDisplayName(vendorFolder);
            await LoadBackupManagePage(vendorFolder, displayName);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[File] BackupManageDeleteAll_Click error: {ex.Message}");
            _lastBackupDeleteError = ex.Message;
            ShowInfoBar(I18n.GetString("Backup_DeleteAllException") + $": {ex.Message}", InfoBarSeverity.Error);

            string vendorFolder = (sender as FrameworkElement)?.Tag as string;
            if (!string.IsNullOrEmpty(vendorFolder))
            {
                string displayName = GetBackupManageDisplayName(vendorFolder);
                await LoadBackupManagePage(vendorFolder, displayName);
            }
        }
    }

    private bool DeleteVendorBackups(string type, out int deletedCount)
    {
        deletedCount = 0;
        // The key is lowercased, so "Fsl" targets backup/fsl, while the single-item delete uses
        // the Tag as given.
        string vendorDir = Path.Combine(WritableDir, "backup", type.ToLower());

        // A missing vendor folder counts as success with zero files deleted.
        if (!Directory.Exists(vendorDir))
            return true;

        try
        {
            string[] zips = Directory.GetFiles(vendorDir, "*.zip", SearchOption.AllDirectories);
            // The count is the number of zips found before any deletion, so if a delete throws
            // partway through, the count stays at that total while the method returns false.
            deletedCount = zips.Length;

            foreach (var zip in zips)
                File.Delete(zip);

            // Only directories that are empty when checked are removed, and vendorDir itself is
            // never removed. When a subdirectory precedes its parent in the reversed list,
            // removing it can leave the parent empty for its own check.
            foreach (var dir in Directory.GetDirectories(vendorDir, "*", SearchOption.AllDirectories).Reverse())
            {
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    Directory.Delete(dir);
            }

            return true;
        }
        catch (Exception ex)
        {
            _lastBackupDeleteError = ex.Message;
            return false;
        }
    }

    // 计算目录总大小
    private long GetDirTotalBytes(string path)
    {
        // A null, empty or missing path yields 0.
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            return 0;

        long size = 0;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                // Files that fail to open are skipped and add nothing to the total, but an error
                // raised by the enumeration itself still propagates.
                size += new FileInfo(file).Length;
            }
            catch { }
        }

        return size;
    }

    // “取消”按钮：返回上一页面
    private void RestoreCancel_Click(object sender, RoutedEventArgs e)
    {
        RestoreGrid.Visibility = Visibility.Collapsed;
        // With no previousGrid, the only effect is that the restore view is hidden.
        if (previousGrid != null)
            previousGrid.Visibility = Visibility.Visible;
    }
}
