/*
 * Part of the main window that drives the restore tab's backup label, the pause and cancel buttons
 * of each download, and closing to the system tray. The label text comes from the selected list
 * item's Tag path, which is parsed differently for each value of currentRestoreType. Each download
 * has its own pause-event field and cancellation-source field. The click handlers only flip or
 * cancel these and then update the button text and the log. The tray icon is created on the first
 * minimize and reused after that. The close prompt and the combo box store the chosen close
 * behavior under HKCU, and both exit paths clear caches and set _isExitingForReal before
 * App.Current.Exit.
 */
using System;
using Microsoft.UI.Xaml;

#nullable enable
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using Windows.Storage.Pickers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Collections.Concurrent;
using WinRT;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Microsoft.UI.Windowing;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        private void BackupListView_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            // 确保 XAML 控件已加载完成
            if (SelectedBackupTargetText == null) return;

            // Only a ListViewItem whose Tag is a string path counts as a selection. A null
            // selection, an item of another type or a non-string Tag all fall through to the
            // prompt text at the bottom.
            var selectedItem = BackupListView.SelectedItem as Microsoft.UI.Xaml.Controls.ListViewItem;
            if (selectedItem != null)
            {
                var targetPath = selectedItem.Tag as string;
                if (targetPath != null)
                {
                    // 根据当前的恢复类型，精确解析文件名并显示
                    if (currentRestoreType == "Fenix")
                    {
                        // Fenix backups are labelled with fixed text, and the path is not parsed.
                        SelectedBackupTargetText.Text = "恢复目标: Fenix V1";
                    }
                    else if (currentRestoreType == "PMDG")
                    {
                        // 解析文件名 bak_pmdg-aircraft-737_2024.zip 或 bak_pmdg-aircraft-757_777_2020.zip
                        var fileName = Path.GetFileNameWithoutExtension(targetPath);
                        // Example: "bak_pmdg-aircraft-737_2024" splits into "bak",
                        // "pmdg-aircraft-737" and "2024".
                        var parts = fileName.Split('_');
                        // Three segments is the shortest name that still has a model segment
                        // between the prefix and the last segment.
                        if (parts.Length >= 3)
                        {
                            // Only parts[1] names the model. For bak_pmdg-aircraft-757_777_2020
                            // this gives "PMDG 757" after ToUpper, and the later segments are not
                            // used.
                            string modelName = parts[1].Replace("pmdg-aircraft-", "PMDG ").ToUpper();
                            // The simulator label is the name of the folder two levels above the
                            // backup file. For …\2024\x\bak_pmdg-aircraft-737_2024.zip it is
                            // "2024".
                            var dirInfo = new DirectoryInfo(Path.GetDirectoryName(targetPath) ?? "");
                            string sim = dirInfo.Parent?.Name ?? "";
                            // Any other folder name gives no "[MSFS …]" prefix, and the model is
                            // still shown.
                            string simStr = (sim == "2020" || sim == "2024") ? $"[MSFS {sim}] " : "";
                            SelectedBackupTargetText.Text = $"恢复目标: {simStr}{modelName}";
                        }
                        else
                        {
                            SelectedBackupTargetText.Text = "恢复目标: 未知 PMDG 机模";
                        }
                    }
                    else if (currentRestoreType == "Ifly")
                    {
                        // 解析文件名 ifly_ifly-aircraft-737_20240101_120000.zip
                        var fileName = Path.GetFileNameWithoutExtension(targetPath);
                        var parts = fileName.Split('_');
                        // Fewer than four segments leaves no folder name between the prefix and
                        // the date and time. "ifly_20240101_120000", with three segments, falls to
                        // the unknown text.
                        if (parts.Length >= 4)
                        {
                            // Takes the segments from index 1 up to, but not including, the last
                            // two (the backup's date and time), so a folder name holding '_'
                            // stays whole: "ifly-aircraft-737" is shown as "iFly 737".
                            string modelName = string.Join("_", parts[1..^2]);
                            SelectedBackupTargetText.Text = $"恢复目标: iFly {modelName.Replace("ifly-aircraft-", "")}";
                        }
                        else
                        {
                            SelectedBackupTargetText.Text = "恢复目标: 未知 iFly 机模";
                        }
                    }
                    else if (currentRestoreType == "Tfdi")
                    {
                        // 解析文件名 tfdi_tfdidesign-aircraft-737_20240101_120000.zip
                        var fileName = Path.GetFileNameWithoutExtension(targetPath);
                        var parts = fileName.Split('_');
                        // Same four-segment minimum as the iFly branch: prefix, at least one
                        // folder segment, date and time.
                        if (parts.Length >= 4)
                        {
                            // Same slice as the iFly branch: "tfdidesign-aircraft-737" is shown
                            // as "TFDi 737".
                            string modelName = string.Join("_", parts[1..^2]);
                            SelectedBackupTargetText.Text = $"恢复目标: TFDi {modelName.Replace("tfdidesign-aircraft-", "")}";
                        }
                        else
                        {
                            SelectedBackupTargetText.Text = "恢复目标: 未知 TFDi 机模";
                        }
                    }
                    else if (currentRestoreType == "BlueBird")
                    {
                        var dirName = Path.GetDirectoryName(targetPath);
                        // Unlike PMDG and FSS, BlueBird reads the simulator from the folder that
                        // directly holds the backup. For …\2020\file.zip it gives "[MSFS 2020] ".
                        string sim = string.IsNullOrEmpty(dirName) ? "" : new DirectoryInfo(dirName).Name;
                        string simStr = (sim == "2020" || sim == "2024") ? $"[MSFS {sim}] " : "";
                        SelectedBackupTargetText.Text = $"恢复目标: {simStr}BlueBird 757";
                    }
                    else if (currentRestoreType == "Fss")
                    {
                        // An empty result from FssFolderFromBackupName selects the unknown-model
                        // text below. Otherwise the folder is shown through FolderDisplayName.
                        string subFolder = FssFolderFromBackupName(Path.GetFileNameWithoutExtension(targetPath));
                        var dirName = Path.GetDirectoryName(targetPath);
                        // As with PMDG, the simulator name is taken from the folder two levels
                        // above the file.
                        string sim = string.IsNullOrEmpty(dirName) ? "" : (new DirectoryInfo(dirName).Parent?.Name ?? "");
                        string simStr = (sim == "2020" || sim == "2024") ? $"[MSFS {sim}] " : "";
                        SelectedBackupTargetText.Text = subFolder.Length == 0
                            ? "恢复目标: 未知 FSS 机模"
                            : $"恢复目标: {simStr}FSS {FolderDisplayName(subFolder)}";
                    }
                    else if (currentRestoreType == "Aerosoft")
                    {
                        // 解析文件名 aerosoft_aerosoft-crj_20240101_120000.zip 或 aerosoft_aerosoft-aircraft-a346-pro_cycle2502_cache_20240101_120000.zip
                        var fileName = Path.GetFileNameWithoutExtension(targetPath);
                        var parts = fileName.Split('_');
                        // Every backup name carries a date and time after the folder name, so a
                        // CRJ name has at least four segments and an A346 one at least six.
                        if (parts.Length >= 3 && parts[1] == "aerosoft-crj")
                        {
                            SelectedBackupTargetText.Text = $"恢复目标: Aerosoft CRJ";
                        }
                        else if (parts.Length >= 4)
                        {
                            string cycle = parts[2].Replace("cycle", "");
                            SelectedBackupTargetText.Text = $"恢复目标: Aerosoft A346 Pro (cycle {cycle})";
                        }
                        else
                        {
                            SelectedBackupTargetText.Text = "恢复目标: 未知 Aerosoft 机模";
                        }
                    }
                    // This returns for every string Tag, even when currentRestoreType matches no
                    // branch. In that case the label keeps its previous text.
                    return;
                }
            }
            SelectedBackupTargetText.Text = "请从上方列表中选择要恢复的备份";
        }

        private void FenixPause_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Null means no pause event exists for Fenix, so the click does nothing.
            if (_fenixPauseEvent == null) return;
            // A set event means the download is running. Reset makes any wait on the event block
            // until the next Set, and the button then offers "恢复" (resume).
            if (_fenixPauseEvent.IsSet)
            {
                _fenixPauseEvent.Reset();
                FenixPauseBtn.Content = "恢复";
                AddLog("[暂停] Fenix 下载已暂停");
            }
            else
            {
                _fenixPauseEvent.Set();
                FenixPauseBtn.Content = "暂停";
                AddLog("[恢复] Fenix 下载已恢复");
            }
        }

        private void FenixCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Null means no cancellation source exists, so nothing is cancelled.
            if (_fenixCts == null) return;
            // Cancel only signals the token, and the download stops wherever its code observes it.
            // That is why the log says the cancel is in progress.
            _fenixCts.Cancel();
            // Both buttons are disabled so that pause cannot be toggled, or cancel repeated, after
            // cancellation has been requested.
            FenixCancelBtn.IsEnabled = false;
            FenixPauseBtn.IsEnabled = false;
            AddLog("[取消] Fenix 下载取消中...");
        }

        // ========== PMDG 暂停/取消按钮 ==========

        private void PMDGPause_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same toggle as the Fenix handler, applied to the PMDG pause event and button.
            if (_pmdgPauseEvent == null) return;
            if (_pmdgPauseEvent.IsSet)
            {
                _pmdgPauseEvent.Reset();
                PMDGPauseBtn.Content = "恢复";
                AddLog("[暂停] PMDG 下载已暂停");
            }
            else
            {
                _pmdgPauseEvent.Set();
                PMDGPauseBtn.Content = "暂停";
                AddLog("[恢复] PMDG 下载已恢复");
            }
        }

        private void PMDGCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same cancel sequence as Fenix, applied to the PMDG cancellation source and buttons.
            if (_pmdgCts == null) return;
            _pmdgCts.Cancel();
            PMDGCancelBtn.IsEnabled = false;
            PMDGPauseBtn.IsEnabled = false;
            AddLog("[取消] PMDG 下载取消中...");
        }

        // ========== iniBuilds 暂停/取消按钮 ==========

        private void IniPause_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same toggle as the Fenix handler, applied to the iniBuilds pause event and button.
            if (_iniPauseEvent == null) return;
            if (_iniPauseEvent.IsSet)
            {
                _iniPauseEvent.Reset();
                IniPauseBtn.Content = "恢复";
                AddLog("[暂停] iniBuilds 下载已暂停");
            }
            else
            {
                _iniPauseEvent.Set();
                IniPauseBtn.Content = "暂停";
                AddLog("[恢复] iniBuilds 下载已恢复");
            }
        }

        private void IniCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same cancel sequence as Fenix, applied to the iniBuilds cancellation source and
            // buttons.
            if (_iniCts == null) return;
            _iniCts.Cancel();
            IniCancelBtn.IsEnabled = false;
            IniPauseBtn.IsEnabled = false;
            AddLog("[取消] iniBuilds 下载取消中...");
        }

        // ========== Aerosoft A320/CRJ 暂停/取消按钮 ==========

        private void AerosoftPause_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // One pause event serves both the A320 and the CRJ download, as the section heading
            // says.
            if (_aerosoftPauseEvent == null) return;
            if (_aerosoftPauseEvent.IsSet)
            {
                _aerosoftPauseEvent.Reset();
                AerosoftPauseBtn.Content = "恢复";
                AddLog("[暂停] Aerosoft 下载已暂停");
            }
            else
            {
                _aerosoftPauseEvent.Set();
                AerosoftPauseBtn.Content = "暂停";
                AddLog("[恢复] Aerosoft 下载已恢复");
            }
        }

        private void AerosoftCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Cancelling this source stops the Aerosoft download, whichever aircraft it is
            // fetching.
            if (_aerosoftCts == null) return;
            _aerosoftCts.Cancel();
            AerosoftCancelBtn.IsEnabled = false;
            AerosoftPauseBtn.IsEnabled = false;
            AddLog("[取消] Aerosoft 下载取消中...");
        }

        // ========== FYCYC 暂停/取消按钮 ==========

        private void FYCYCPause_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same toggle as the Fenix handler, applied to the FYCYC pause event and button.
            if (_fycycPauseEvent == null) return;
            if (_fycycPauseEvent.IsSet)
            {
                _fycycPauseEvent.Reset();
                FYCYCPauseBtn.Content = "恢复";
                AddLog("[暂停] FYCYC 下载已暂停");
            }
            else
            {
                _fycycPauseEvent.Set();
                FYCYCPauseBtn.Content = "暂停";
                AddLog("[恢复] FYCYC 下载已恢复");
            }
        }

        private void FYCYCCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same cancel sequence as Fenix, applied to the FYCYC cancellation source and buttons.
            if (_fycycCts == null) return;
            _fycycCts.Cancel();
            FYCYCCancelBtn.IsEnabled = false;
            FYCYCPauseBtn.IsEnabled = false;
            AddLog("[取消] FYCYC 下载取消中...");
        }

        // ========== CSS 暂停/取消按钮 ==========
        private void CSSPause_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same toggle as the Fenix handler, applied to the CSS pause event and button.
            if (_cssPauseEvent == null) return;
            if (_cssPauseEvent.IsSet)
            {
                _cssPauseEvent.Reset();
                CSSPauseBtn.Content = "恢复";
                AddLog("[暂停] CSS 下载已暂停");
            }
            else
            {
                _cssPauseEvent.Set();
                CSSPauseBtn.Content = "暂停";
                AddLog("[恢复] CSS 下载已恢复");
            }
        }

        private void CSSCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same cancel sequence as Fenix, applied to the CSS cancellation source and buttons.
            if (_cssCts == null) return;
            _cssCts.Cancel();
            CSSCancelBtn.IsEnabled = false;
            CSSPauseBtn.IsEnabled = false;
            AddLog("[取消] CSS 下载取消中...");
        }

        // ========== iFly 暂停/取消按钮 ==========
        private void IflyPause_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same toggle as the Fenix handler, applied to the iFly pause event and button.
            if (_iflyPauseEvent == null) return;
            if (_iflyPauseEvent.IsSet)
            {
                _iflyPauseEvent.Reset();
                IflyPauseBtn.Content = "恢复";
                AddLog("[暂停] iFly 下载已暂停");
            }
            else
            {
                _iflyPauseEvent.Set();
                IflyPauseBtn.Content = "暂停";
                AddLog("[恢复] iFly 下载已恢复");
            }
        }

        private void IflyCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same cancel sequence as Fenix, applied to the iFly cancellation source and buttons.
            if (_iflyCts == null) return;
            _iflyCts.Cancel();
            IflyCancelBtn.IsEnabled = false;
            IflyPauseBtn.IsEnabled = false;
            AddLog("[取消] iFly 下载取消中...");
        }

        // ========== TFDi 暂停/取消按钮 ==========
        private void TfdiPause_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same toggle as the Fenix handler, applied to the TFDi pause event and button.
            if (_tfdiPauseEvent == null) return;
            if (_tfdiPauseEvent.IsSet)
            {
                _tfdiPauseEvent.Reset();
                TfdiPauseBtn.Content = "恢复";
                AddLog("[暂停] TFDi 下载已暂停");
            }
            else
            {
                _tfdiPauseEvent.Set();
                TfdiPauseBtn.Content = "暂停";
                AddLog("[恢复] TFDi 下载已恢复");
            }
        }

        private void TfdiCancel_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Same cancel sequence as Fenix, applied to the TFDi cancellation source and buttons.
            if (_tfdiCts == null) return;
            _tfdiCts.Cancel();
            TfdiCancelBtn.IsEnabled = false;
            TfdiPauseBtn.IsEnabled = false;
            AddLog("[取消] TFDi 下载取消中...");
        }

        private void MinimizeToTray()
        {
            // The icon is built only once and the handlers are attached only then. Later minimizes
            // reuse it without adding duplicate subscriptions.
            if (_trayIcon == null)
            {
                IntPtr hWnd = WindowNative.GetWindowHandle(this);
                _trayIcon = new TrayIcon(hWnd);
                // TryEnqueue runs the restore on this window's dispatcher thread, where the window
                // and its controls belong. The boolean result is discarded.
                _trayIcon.RestoreRequested += () => _ = this.DispatcherQueue.TryEnqueue(RestoreFromTray);
                _trayIcon.ExitRequested += () => _ = this.DispatcherQueue.TryEnqueue(() => ExitApplication());
            }
            // The icon is shown before the window is hidden, so the app always has a visible way
            // back.
            _trayIcon.Show();

            _appWindow?.Hide();
        }

        private void ExitApplication()
        {
            // The flag makes a second call return at once, so the cleanup and Exit run only once.
            if (_isExitingForReal) return;
            _isExitingForReal = true;
            // Disposing the icon before Exit removes it from the tray along with the process.
            _trayIcon?.Dispose();
            CleanupIniCache();
            CleanupPmdgCache();
            // The update cache is cleared only while an app update is being prepared.
            if (IsAppUpdatePreparing) { CleanupAppUpdateCache(); }
            App.Current.Exit();
        }

        private void RestoreFromTray()
        {
            // Show(true) shows the window and activates it. The tray icon is only hidden, not
            // disposed, so the next minimize reuses it.
            _appWindow?.Show(true);
            _trayIcon?.Hide();
        }

        private async Task ShowClosePromptAsync()
        {
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "关闭程序",
                Content = "是否最小化到系统托盘，还是直接关闭程序？",
                PrimaryButtonText = "最小化到托盘",
                SecondaryButtonText = "直接退出",
                CloseButtonText = "取消",
                XamlRoot = this.Content.XamlRoot ?? throw new InvalidOperationException("无法获取窗口上下文")
            };
            var result = await dialog.ShowAsync();
            // Either button stores the choice, so later closes can act on it without asking again.
            // The "取消" (cancel) button leaves the window open and saves nothing.
            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                _closeBehavior = CloseBehavior.MinimizeToTray;
                SaveCloseBehaviorSetting();
                MinimizeToTray();
            }
            else if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary)
            {
                _closeBehavior = CloseBehavior.ExitDirectly;
                SaveCloseBehaviorSetting();
                CleanupIniCache();
                CleanupPmdgCache();
                // Every download but PMDG's (iFly, TFDi, BlueBird, FYCYC, Fenix V3 included) is
                // cached in the INI session cache removed above, and Fenix V1 keeps no cache.
                if (IsAppUpdatePreparing) { CleanupAppUpdateCache(); }
                // This is set before Exit so that a later ExitApplication call returns without
                // repeating the cleanup. Unlike ExitApplication, this path does not dispose the
                // tray icon.
                _isExitingForReal = true;
                App.Current.Exit();
            }
        }

        private void SaveCloseBehaviorSetting()
        {
            try
            {
                // CreateSubKey opens the key under HKEY_CURRENT_USER, creating it if it is
                // missing.
                using (var key = Registry.CurrentUser.CreateSubKey("Software\\Dalreno Ocean\\Navdata_Updater"))
                {
                    // The enum is stored as its integer value in a DWORD.
                    key?.SetValue("CloseBehavior", (int)_closeBehavior, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        private void CloseBehaviorCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The item's Tag must parse as an integer. A missing or non-numeric Tag leaves the
            // current behavior unchanged.
            if (CloseBehaviorCombo.SelectedItem is Microsoft.UI.Xaml.Controls.ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out int val))
            {
                // The parsed number is cast to CloseBehavior as is and immediately saved to the
                // registry.
                _closeBehavior = (CloseBehavior)val;
                SaveCloseBehaviorSetting();
            }
        }
    }
}
