/*
 * Runs every navigation-data install button in the main window through one click handler. The
 * handler picks a branch from the clicked button's Name, and any name it does not recognise falls
 * through to the PMDG branch. Each branch checks its own inputs, then sets the shared
 * isOperationRunning flag so no second task can start. It may back up old data, takes the package
 * from the per-URL session cache or from a parallel download driven by that branch's
 * CancellationTokenSource and ManualResetEventSlim fields, and then extracts or copies files into
 * the target folders. Every branch's finally block clears the flag, disposes and nulls its token
 * and pause event, hides the progress controls and re-enables the button.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using App1;
using System.Threading;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Single entry point for all product install buttons. Everything up to the simulator
        /// prompt is shared; after that exactly one product branch runs. Each branch follows the
        /// same shape: validate and return early, switch the UI into its running state, do the work
        /// inside try, report cancellation or failure in two catch blocks, and restore the UI in
        /// finally.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // The cast uses as, so a sender that is not a Button yields null and the handler
            // returns before any state or UI is changed.
            var button = sender as Button;
            if (button == null) return;

            // Each flag compares the button's Name with an exact, case-sensitive string, so at
            // most one can be true. When none matches, every ternary below falls back to its PMDG
            // control and the final else branch runs a PMDG install. A button renamed in XAML
            // without updating these strings is therefore routed to PMDG rather than rejected.
            bool isFenix = button.Name == "FenixInstallButton";
            bool isFenixV3 = button.Name == "FenixV3InstallButton";
            bool isAerosoft = button.Name == "AerosoftInstallButton";
            bool isAerosoftCrj = button.Name == "AerosoftCrjInstallButton";
            bool isIni = button.Name == "IniInstallButton";
            bool isFycyc = button.Name == "FYCYCInstallButton";
            bool isCss = button.Name == "CSSInstallButton";
            bool isIfly = button.Name == "IflyInstallButton";
            bool isTfdi = button.Name == "TfdiInstallButton";
            bool isFsl = button.Name == "FslInstallButton";
            bool isFss = button.Name == "FssInstallButton";

            // This guard is shared by every branch. A branch sets the flag only after its own
            // validation has passed and clears it in its finally block, so a click rejected here,
            // or by any later validation step, leaves the flag and all UI untouched.
            if (isOperationRunning)
            {
                string conflictMessage = "当前已有任务正在运行，请等待完成后再操作";
                AddLog("[任务冲突] " + conflictMessage);
                ShowToast("任务冲突", conflictMessage, InfoBarSeverity.Warning);
                return;
            }

            // Both settings are read once, before any await, so changing the backup toggle or the
            // proxy text while a task is running does not affect that task.
            bool doBackup = BackupToggle.IsOn;
            string proxy = ProxyTextBox.Text;

            // Chooses the revision combo for the product whose flag is set, with the PMDG combo as
            // the fallback when no flag matched. The Tag of the selected ComboBoxItem is expected
            // to carry the package description for that product.
            ComboBox revCombo = isFenix ? FenixRevCombo
                : isFenixV3 ? FenixV3RevCombo
                : isAerosoft ? AerosoftRevCombo
                : isAerosoftCrj ? AerosoftCrjRevCombo
                : isFycyc ? FYCYCRevCombo
                : isCss ? CSSRevCombo
                : isIfly ? IflyRevCombo
                : isTfdi ? TfdiRevCombo
                : isFsl ? FslRevCombo
                : isFss ? FssRevCombo
                : isIni ? IniRevCombo
                : PMDGRevCombo;
            // Each step is null-tolerant: a missing combo, no selection, an item that is not a
            // ComboBoxItem, or a Tag of another type all produce null rather than an exception.
            // The FSS combo's Tag is read later as FssRevision, so for FSS this value is only
            // non-null if that tag is also a DownloadFileInfo.
            var fileInfo = (revCombo?.SelectedItem as ComboBoxItem)?.Tag as DownloadFileInfo;

            // Aerosoft, Aerosoft CRJ and FSS read their own combo again inside their branch, with
            // product-specific messages, so this shared check is skipped for them. Every other
            // branch relies on fileInfo being non-null from here on: fileInfo.name and
            // fileInfo.url are used later without further checks.
            if (!isAerosoft && !isAerosoftCrj && !isFss)
            {
                if (fileInfo == null || string.IsNullOrEmpty(fileInfo.url))
                {
                    // Picks the status text of the same product as revCombo, again defaulting to
                    // PMDG, so the error appears on the tab the user clicked.
                    TextBlock errorStatus = isFenix ? FenixStatusText
                        : isFenixV3 ? FenixV3StatusText
                        : isAerosoft ? AerosoftStatusText
                        : isAerosoftCrj ? AerosoftCrjStatusText
                        : isFycyc ? FYCYCStatusText
                        : isCss ? CSSStatusText
                        : isIfly ? IflyStatusText
                        : isTfdi ? TfdiStatusText
                        : isFsl ? FslStatusText
                        : isFss ? FssStatusText
                        : isIni ? IniStatusText
                        : PMDGStatusText;
                    // Returns before isOperationRunning is set, so the user can pick a revision
                    // and click again straight away.
                    errorStatus.Text = "请先选择数据版本";
                    errorStatus.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }
            }

            // The two Fenix branches skip the running-simulator prompt; every other branch asks
            // before writing anything. Only the Primary button continues: closing the dialog or
            // pressing Cancel returns before any state is changed.
            if (!isFenix && !isFenixV3 && IsMsfsRunning())
            {
                var dialog = new ContentDialog
                {
                    Title = "检测到模拟器正在运行",
                    Content = "检测到 Microsoft Flight Simulator 正在运行，建议先关闭模拟器再安装，否则可能因文件被占用导致安装失败\n\n是否继续安装？",
                    PrimaryButtonText = "继续安装",
                    CloseButtonText = "取消",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = this.Content.XamlRoot
                };
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            }

            // The temp folder lives under the application's writable directory and is created on
            // every click that reaches this point, even when the branch later rejects the click.
            // The package path falls back to navdata.zip when fileInfo is null, which can happen
            // in the Aerosoft, CRJ and FSS branches. For example, a fileInfo.name of data.zip
            // gives WritableDir\temp\data.zip.
            string baseDir = WritableDir;
            string tempDir = Path.Combine(baseDir, "temp");
            Directory.CreateDirectory(tempDir);
            string zipFilePath = Path.Combine(tempDir, fileInfo?.name ?? "navdata.zip");

            // Fenix V1 branch: a backup, a direct download and an extraction straight into the
            // user's Fenix folder. The path only has to be non-blank; whether it exists is not
            // checked before the backup or the extraction.
            if (isFenix)
            {
                string installPath = FenixPath.Text;
                if (string.IsNullOrWhiteSpace(installPath))
                {
                    FenixStatusText.Text = "请提供有效的 Fenix 安装路径";
                    FenixStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                // The UI switches into its running state only after validation has passed. The
                // progress bar starts as determinate at 0 so the download can report percentages.
                FenixStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                FenixInstallProgress.Visibility = Visibility.Visible;
                FenixInstallProgress.IsIndeterminate = false;
                FenixInstallProgress.Value = 0;
                AddLog("开始安装 Fenix 导航数据");
                AddLog("目标版本: " + fileInfo.name);
                isOperationRunning = true;

                // A new token and pause event are created for each run. The event starts signalled
                // (true), so the download is not paused until something resets it. They are stored
                // in fields so that controls handled outside this method can reach them; finally
                // disposes and nulls them.
                _fenixCts = new CancellationTokenSource();
                _fenixPauseEvent = new ManualResetEventSlim(true);
                if (FenixDownloadControls != null) FenixDownloadControls.Visibility = Visibility.Visible;
                if (FenixPauseBtn != null) FenixPauseBtn.Content = "暂停";
                if (FenixPauseBtn != null && FenixCancelBtn != null) FenixPauseBtn.IsEnabled = FenixCancelBtn.IsEnabled = true; // a cancel in the last run left both disabled

                try
                {
                    // The backup runs on a thread-pool thread so the window stays responsive. The
                    // bar is indeterminate meanwhile because the backup reports no progress, and
                    // it is set back to determinate before the download starts.
                    if (doBackup)
                    {
                        FenixStatusText.Text = "正在备份旧数据...";
                        FenixInstallProgress.IsIndeterminate = true;
                        await Task.Run(() => BackupFenixData(installPath, baseDir));
                        FenixInstallProgress.IsIndeterminate = false;
                    }

                    FenixStatusText.Text = "正在下载导航数据...";
                    // The same downloadThreadCount is given both to GenerateThreadBars and to the
                    // download call, together with the bars it returns.
                    var threadBars = GenerateThreadBars(FenixThreadProgressPanel, downloadThreadCount);
                    // Fenix V1 always downloads; unlike most other branches it does not consult
                    // the session cache. Progress goes to this branch's bar and status text. An
                    // OperationCanceledException thrown from here lands in the grey cancel handler
                    // below instead of the red error handler.
                    await DownloadFileParallelAsync(fileInfo.url, zipFilePath, FenixInstallProgress, FenixStatusText, proxy, _fenixCts.Token, _fenixPauseEvent, downloadThreadCount, threadBars);

                    AddLog("下载完成，准备解压...");
                    FenixStatusText.Text = "正在解压并写入 Fenix 目录...";
                    FenixInstallProgress.IsIndeterminate = true;
                    // Extracts directly into the Fenix install folder rather than into a temp
                    // folder. This is the only extraction in the method that passes true as the
                    // third argument.
                    await ExtractZipAsync(zipFilePath, installPath, true);

                    AddLog("解压成功，数据已写入: " + installPath);
                    // The zip is deleted here, on the success path only; this branch's finally
                    // block does not touch the zip.
                    if (File.Exists(zipFilePath)) File.Delete(zipFilePath);

                    FenixInstallProgress.IsIndeterminate = false;
                    FenixInstallProgress.Value = 100;
                    FenixStatusText.Text = "Fenix 数据安装完成！";
                    FenixStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("Fenix 安装任务完成");
                    ShowToast("安装成功", "Fenix 导航数据已安装完成", InfoBarSeverity.Success);
                    // The version display and nav cache sync run inside the try after the data is
                    // written. A failure in either is therefore reported as an install error even
                    // though the files are already in place.
                    UpdateFenixCurrentVersion(installPath);
                    SyncFenixNavCache(installPath);
                }
                catch (OperationCanceledException)
                {
                    FenixStatusText.Text = "下载已取消";
                    FenixStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] Fenix 下载已取消");
                }
                catch (Exception ex)
                {
                    FenixStatusText.Text = "安装发生错误，请查看日志";
                    FenixStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] Fenix 安装中止: " + ex.Message);
                }
                finally
                {
                    // finally runs on success, cancellation and error alike, so the global flag is
                    // always released. Each field is disposed and then nulled, so code outside
                    // this method that checks these fields sees null rather than a disposed
                    // object. The button text is reset to a fixed label.
                    isOperationRunning = false;
                    FenixInstallProgress.Visibility = Visibility.Collapsed;
                    if (FenixDownloadControls != null) FenixDownloadControls.Visibility = Visibility.Collapsed;
                    _fenixCts?.Dispose();
                    _fenixCts = null;
                    _fenixPauseEvent?.Dispose();
                    _fenixPauseEvent = null;
                    button.Content = "开始安装 Fenix V1 数据";
                    button.IsEnabled = true;
                }
            }
            else if (isFenixV3)
            {
                // Fenix V3 branch: the database is read from the package, and its header decides
                // the file names. The data is then written either to the DefaultData folder or to
                // the NavdataDFD Import folder for Fenix to import itself.
                string rawPath = FenixV3Path.Text;
                if (string.IsNullOrWhiteSpace(rawPath))
                {
                    FenixV3StatusText.Text = "请提供有效的 FenixSim A320 安装目录";
                    FenixV3StatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                // The typed path is normalised to the Fenix root first, and, unlike V1, that root
                // must exist before anything is touched. The message shows the normalised path,
                // which may differ from what the user typed.
                string fenixRoot = NormalizeFenixV3Root(rawPath);
                if (!Directory.Exists(fenixRoot))
                {
                    FenixV3StatusText.Text = "安装目录不存在: " + fenixRoot;
                    FenixV3StatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                // Import mode is chosen only when the radio button exists and is checked;
                // otherwise the DefaultData mode is used. Both target folders are computed up
                // front, although only one is used.
                bool useImport = FenixV3ModeImport?.IsChecked ?? false;
                string defaultDataDir = FenixV3DefaultDataDir(fenixRoot);
                string importDir = Path.Combine(GetFenixDfdDir(), "Import");

                FenixV3StatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                FenixV3InstallProgress.Visibility = Visibility.Visible;
                FenixV3InstallProgress.IsIndeterminate = false;
                FenixV3InstallProgress.Value = 0;
                AddLog("开始安装 Fenix V3 导航数据（" + (useImport ? "方式二: NavdataDFD Import" : "方式一: DefaultData") + "）");
                AddLog("目标版本: " + fileInfo.name);
                isOperationRunning = true;

                // The extraction folder has a fixed name under temp. It is wiped before each
                // extraction and again in finally, so results from an earlier run never mix with
                // this one.
                string extractDir = Path.Combine(tempDir, "fenixv3_extract");
                _fenixV3Cts = new CancellationTokenSource();
                _fenixV3PauseEvent = new ManualResetEventSlim(true);
                if (FenixV3DownloadControls != null) FenixV3DownloadControls.Visibility = Visibility.Visible;
                if (FenixV3PauseBtn != null) FenixV3PauseBtn.Content = "暂停";
                if (FenixV3PauseBtn != null && FenixV3CancelBtn != null) FenixV3PauseBtn.IsEnabled = FenixV3CancelBtn.IsEnabled = true;

                try
                {
                    FenixV3StatusText.Text = "正在下载导航数据...";
                    // Session cache: the cached file is named by GetIniCacheKey(url) inside
                    // GetIniCacheDir(), the same pair used by the iniBuilds, FYCYC, iFly, TFDi,
                    // FSL, CSS and FSS branches, so any of them can reuse a package with the same
                    // key. On a hit the cached copy is copied, with overwrite, to zipFilePath.
                    // Deleting zipFilePath later therefore never removes the cached file.
                    string cacheDir = GetIniCacheDir();
                    string cachedZip = Path.Combine(cacheDir, GetIniCacheKey(fileInfo.url));
                    if (File.Exists(cachedZip))
                    {
                        File.Copy(cachedZip, zipFilePath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        var threadBars = GenerateThreadBars(FenixV3ThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipFilePath, FenixV3InstallProgress, FenixV3StatusText, proxy, _fenixV3Cts.Token, _fenixV3PauseEvent, downloadThreadCount, threadBars);
                        // Filling the cache is best effort. Any failure to create the folder or
                        // copy the file is swallowed, and the install continues with the freshly
                        // downloaded zip; the next run simply downloads again.
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipFilePath, cachedZip, true);
                        }
                        catch { }
                    }

                    AddLog("下载完成，正在解压...");
                    FenixV3InstallProgress.IsIndeterminate = true;
                    // Wiping the extraction folder before extracting keeps stale files from an
                    // earlier package out of the recursive searches below.
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    Directory.CreateDirectory(extractDir);
                    await ExtractZipAsync(zipFilePath, extractDir, false);

                    // Prefers a file named exactly db.s3db anywhere in the tree and otherwise
                    // takes the first *.s3db found. When several files match, the one used is
                    // whichever Directory.GetFiles returns first. With no database at all the
                    // branch stops with an error.
                    string dbFile = Directory.GetFiles(extractDir, "db.s3db", SearchOption.AllDirectories).FirstOrDefault()
                        ?? Directory.GetFiles(extractDir, "*.s3db", SearchOption.AllDirectories).FirstOrDefault();
                    if (dbFile == null) throw new Exception("安装包内N/A db.s3db");

                    // cycle.json is optional here; null means the package has none, and both modes
                    // handle that case.
                    string cycleJsonPath = Directory.GetFiles(extractDir, "cycle.json", SearchOption.AllDirectories).FirstOrDefault();

                    string cycle;
                    string revision;
                    // Any failure while reading the header is rethrown as a plain Exception whose
                    // message names the header table and includes the original message. The
                    // general catch below logs only that message.
                    try
                    {
                        (cycle, string headerRevision) = ReadS3dbHeader(dbFile);
                        revision = FormatFenixRevision(headerRevision);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("读取 db.s3db 的 tbl_hdr_header 失败: " + ex.Message);
                    }

                    // Both values are required, because they form the Import file name and the
                    // revision stamp written into the copied database.
                    if (string.IsNullOrEmpty(cycle) || string.IsNullOrEmpty(revision))
                        throw new Exception("db.s3db 的 tbl_hdr_header 缺少 cycle 或 revision");

                    // Example log entry: a cycle of 2401 and a revision of 3 are logged as "2401
                    // r3".
                    AddLog("数据包版本: " + cycle + " r" + revision);

                    if (useImport)
                    {
                        // Import mode: the database is staged for Fenix's own import step rather
                        // than replacing the live data.
                        FenixV3StatusText.Text = "正在写入 NavdataDFD\\Import...";
                        Directory.CreateDirectory(importDir);
                        // Only top-level files in Import are removed, each in its own try. A
                        // locked file is logged and left in place, so an older staged file can
                        // remain next to the new one.
                        foreach (string oldFile in Directory.GetFiles(importDir))
                        {
                            try
                            {
                                File.Delete(oldFile);
                            }
                            catch (Exception ex)
                            {
                                AddLog("清理旧待导入文件失败 " + Path.GetFileName(oldFile) + ": " + ex.Message);
                            }
                        }

                        // The staged file name combines the header values: cycle 2401 and revision
                        // 3 give 2401-r3.db3. The revision is stamped into the copy, so the
                        // extracted source file is left unchanged.
                        string importFile = Path.Combine(importDir, cycle + "-r" + revision + ".db3");
                        File.Copy(dbFile, importFile, true);
                        SetS3dbRevision(importFile, revision);
                        AddLog("已写入待导入文件: " + importFile);

                        // cycle.json is copied unchanged when the package has one; otherwise only
                        // a log line records that it was skipped.
                        if (cycleJsonPath != null)
                        {
                            File.Copy(cycleJsonPath, Path.Combine(importDir, "cycle.json"), true);
                            AddLog("已写入 Import\\cycle.json");
                        }
                        else
                        {
                            AddLog("安装包内未找到 cycle.json，已跳过");
                        }
                    }
                    else
                    {
                        // DefaultData mode: the database is always written as nd.db3 over any
                        // existing file, then stamped with the revision. The cycle.json writer
                        // receives the source path, which may be null, and
                        // ClearFenixDfdCache(true) runs last, after the new database is in place.
                        FenixV3StatusText.Text = "正在写入 DefaultData...";
                        Directory.CreateDirectory(defaultDataDir);
                        string targetDb = Path.Combine(defaultDataDir, "nd.db3");
                        File.Copy(dbFile, targetDb, true);
                        SetS3dbRevision(targetDb, revision);
                        AddLog("已写入数据库: " + targetDb);
                        WriteFenixCycleJson(Path.Combine(defaultDataDir, "cycle.json"), cycleJsonPath);
                        ClearFenixDfdCache(true);
                    }

                    // Deleted on success; the finally block below repeats the deletion, so the
                    // file is also removed after a failure or cancel.
                    if (File.Exists(zipFilePath)) File.Delete(zipFilePath);

                    FenixV3InstallProgress.IsIndeterminate = false;
                    FenixV3InstallProgress.Value = 100;
                    FenixV3StatusText.Text = "Fenix V3 数据安装完成！";
                    FenixV3StatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("Fenix V3 安装任务完成");
                    // The toast text depends on the mode, because Import mode still needs a manual
                    // import step inside Fenix.
                    ShowToast("安装成功", useImport ? "已放入 NavdataDFD\\Import，请在 Fenix 内完成导入" : "Fenix V3 导航数据已安装完成", InfoBarSeverity.Success);
                    // The version display is refreshed from the normalised root, not from the raw
                    // text the user typed.
                    UpdateFenixV3CurrentVersion(fenixRoot);
                }
                catch (OperationCanceledException)
                {
                    FenixV3StatusText.Text = "下载已取消";
                    FenixV3StatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] Fenix V3 下载已取消");
                }
                catch (Exception ex)
                {
                    FenixV3StatusText.Text = "安装发生错误，请查看日志";
                    FenixV3StatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] Fenix V3 安装中止: " + ex.Message);
                }
                finally
                {
                    // Cleanup has its own catch, so a locked zip or extraction folder cannot stop
                    // the flag and UI reset that follows.
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    }
                    catch { }
                    isOperationRunning = false;
                    FenixV3InstallProgress.Visibility = Visibility.Collapsed;
                    if (FenixV3DownloadControls != null) FenixV3DownloadControls.Visibility = Visibility.Collapsed;
                    _fenixV3Cts?.Dispose();
                    _fenixV3Cts = null;
                    _fenixV3PauseEvent?.Dispose();
                    _fenixV3PauseEvent = null;
                    button.Content = "安装 Fenix V3 数据";
                    button.IsEnabled = true;
                }
            }
            else if (isAerosoft)
            {
                // Every selected item must be a PmdgAircraftModel, or Cast throws. A missing list
                // view gives a null list, which is reported the same way as an empty selection.
                List<PmdgAircraftModel> selectedAircrafts = AerosoftAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
                if (selectedAircrafts == null || selectedAircrafts.Count == 0)
                {
                    AerosoftStatusText.Text = "请至少勾选一个要更新的 Aerosoft A346 Pro 机模";
                    AerosoftStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                // The combo is read again with this branch's own message, because the shared
                // revision check above is skipped for Aerosoft.
                var aerosoftInfo = (AerosoftRevCombo?.SelectedItem as ComboBoxItem)?.Tag as DownloadFileInfo;
                if (aerosoftInfo == null || string.IsNullOrEmpty(aerosoftInfo.url))
                {
                    AerosoftStatusText.Text = "请先为 A346 Pro 选择数据版本";
                    AerosoftStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                AerosoftStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                AerosoftInstallProgress.Visibility = Visibility.Visible;
                AerosoftInstallProgress.IsIndeterminate = false;
                AerosoftInstallProgress.Value = 0;
                AddLog($"开始安装 Aerosoft A346 Pro 导航数据 ({selectedAircrafts.Count} 个机模)");
                isOperationRunning = true;

                try
                {
                    // Unlike the Fenix branches, the token and pause event are created inside the
                    // try. finally still disposes them, whether or not the code got this far.
                    _aerosoftCts = new CancellationTokenSource();
                    _aerosoftPauseEvent = new ManualResetEventSlim(true);
                    if (AerosoftDownloadControls != null) AerosoftDownloadControls.Visibility = Visibility.Visible;
                    if (AerosoftPauseBtn != null) AerosoftPauseBtn.Content = "暂停";
                    if (AerosoftPauseBtn != null && AerosoftCancelBtn != null) AerosoftPauseBtn.IsEnabled = AerosoftCancelBtn.IsEnabled = true;

                    // The extraction folder is emptied before use, so the database search below
                    // only sees files from this package.
                    string extractDir = Path.Combine(tempDir, "aerosoft_a346_extract");
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    Directory.CreateDirectory(extractDir);

                    // This branch downloads through its own helper, which reuses the session cache
                    // and shows per-thread bars.
                    await DownloadAerosoftPackageAsync(aerosoftInfo, zipFilePath, proxy);
                    // The package is extracted once into the temp folder; each selected aircraft
                    // then receives copies of the chosen files from there.
                    await ExtractZipAsync(zipFilePath, extractDir, false);

                    // Searches recursively for any database file; a package without one fails
                    // before any aircraft folder is touched.
                    string[] dbFiles = Directory.GetFiles(extractDir, "*.s3db", SearchOption.AllDirectories);
                    if (dbFiles.Length == 0) throw new Exception("安装包内未找到有效的 Aerosoft A346 导航数据文件");

                    // With several candidates, db.s3db wins, then a name starting with
                    // ng_jeppesen_fwdfd_, then the first file found. For example, other.s3db and
                    // ng_jeppesen_fwdfd_2401.s3db give the latter. Adding db.s3db to that set
                    // makes db.s3db the choice.
                    string dbFile = dbFiles[0];
                    if (dbFiles.Length > 1)
                    {
                        string preferred = dbFiles.FirstOrDefault(f => Path.GetFileName(f) == "db.s3db")
                            ?? dbFiles.FirstOrDefault(f => Path.GetFileName(f).StartsWith("ng_jeppesen_fwdfd_"));
                        if (preferred != null) dbFile = preferred;
                    }

                    // cycle.json is looked for only in the folder that holds the chosen database,
                    // not elsewhere in the package.
                    string dataDir = Path.GetDirectoryName(dbFile) ?? extractDir;
                    string cycleJsonPath = Path.Combine(dataDir, "cycle.json");

                    // The cycle number is resolved by falling back through three sources: the
                    // cycle property of cycle.json, then the database file name, then the current
                    // cycle in iniManifest. If all three are empty the branch stops before writing
                    // anything.
                    string cycle = "";
                    if (File.Exists(cycleJsonPath))
                    {
                        // Malformed JSON and a cycle property that is not a string both throw
                        // inside this try and are swallowed. Either case leaves cycle empty, so
                        // the next fallback is tried.
                        try
                        {
                            using var doc = JsonDocument.Parse(File.ReadAllText(cycleJsonPath));
                            if (doc.RootElement.TryGetProperty("cycle", out var cycleElement))
                            {
                                cycle = cycleElement.GetString() ?? "";
                            }
                        }
                        catch { }
                    }
                    if (string.IsNullOrEmpty(cycle))
                    {
                        // Captures the digits right after the prefix: ng_jeppesen_fwdfd_2401.s3db
                        // gives 2401. A file named db.s3db does not match, so the manifest is
                        // consulted next.
                        var match = Regex.Match(Path.GetFileName(dbFile), "ng_jeppesen_fwdfd_(\\d+)");
                        if (match.Success) cycle = match.Groups[1].Value;
                    }
                    if (string.IsNullOrEmpty(cycle))
                    {
                        cycle = iniManifest?.current?.cycle ?? "";
                    }
                    if (string.IsNullOrEmpty(cycle)) throw new Exception("无法确定要安装的 A346 导航数据期数");

                    // Aircraft without a cache path are skipped with no log entry. The success
                    // message still appears, even if every selected aircraft was skipped.
                    foreach (var aircraft in selectedAircrafts)
                    {
                        if (string.IsNullOrEmpty(aircraft.CacheDataPath)) continue;

                        AerosoftStatusText.Text = "正在向 " + aircraft.DisplayName + " 缓存目录写入数据...";
                        // Each aircraft gets a folder named after the cycle, e.g. cycle 2401 gives
                        // CacheDataPath\cycle_2401. Other cycle folders beside it are not touched.
                        string cycleFolder = Path.Combine(aircraft.CacheDataPath, "cycle_" + cycle);

                        // An existing folder for the same cycle is always backed up to a zip
                        // before it is deleted, whatever the backup toggle says. The delete waits
                        // for the backup to finish, and the folder is then rebuilt holding only
                        // the new files.
                        if (Directory.Exists(cycleFolder))
                        {
                            // The backup path is grouped by simulator version and by aircraft key.
                            // The key is the folder name with its aerosoft-aircraft- prefix
                            // removed, so a folder named aerosoft-aircraft-a346-pro uses a346-pro.
                            // The timestamp has one-second resolution.
                            string gameVer = TabAerosoft2024.IsChecked == true ? "2024" : "2020";
                            string aircraftKey = aircraft.FolderName.Replace("aerosoft-aircraft-", "");
                            string backupDir = Path.Combine(baseDir, "backup", "aerosoft", gameVer, aircraftKey);
                            Directory.CreateDirectory(backupDir);
                            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                            // "cache" tells RestoreConfirm_Click to restore into the cache cycle folder.
                            string backupZipPath = Path.Combine(backupDir, $"aerosoft_{aircraft.FolderName}_cycle{cycle}_cache_{timestamp}.zip");
                            // The zip is written on a thread-pool thread. If the backup throws,
                            // the general catch runs before the folder is deleted, so the old
                            // cycle data stays in place.
                            await Task.Run(() => BackupAerosoftCycle(cycleFolder, backupZipPath));
                            AddLog("已备份原 " + Path.GetFileName(cycleFolder) + " 至: " + backupZipPath);
                            Directory.Delete(cycleFolder, true);
                        }

                        Directory.CreateDirectory(cycleFolder);

                        // cycle.json is copied first and then re-read so that its name field can
                        // be set to ToLiss and saved back indented. A parse or write failure is
                        // only logged and leaves the unmodified copy in place.
                        if (File.Exists(cycleJsonPath))
                        {
                            string targetCycleJson = Path.Combine(cycleFolder, "cycle.json");
                            File.Copy(cycleJsonPath, targetCycleJson, true);
                            try
                            {
                                if (JsonNode.Parse(File.ReadAllText(targetCycleJson)) is JsonObject cycleObject)
                                {
                                    cycleObject["name"] = "ToLiss";
                                    File.WriteAllText(targetCycleJson, cycleObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                                }
                            }
                            catch (Exception ex)
                            {
                                AddLog("修改 cycle.json 名称失败: " + ex.Message);
                            }
                        }

                        // The database is always saved as ng_jeppesen_fwdfd_ followed by the
                        // resolved cycle and .s3db, so db.s3db from the package is renamed on the
                        // way in.
                        File.Copy(dbFile, Path.Combine(cycleFolder, "ng_jeppesen_fwdfd_" + cycle + ".s3db"), true);
                        AddLog("已写入 " + aircraft.DisplayName + " 的 " + Path.GetFileName(cycleFolder));
                    }

                    // The extraction folder is removed only on the success path and any error is
                    // ignored; this branch's finally block removes the zip but not this folder.
                    try
                    {
                        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    }
                    catch { }

                    AerosoftInstallProgress.IsIndeterminate = false;
                    AerosoftInstallProgress.Value = 100;
                    AerosoftStatusText.Text = "Aerosoft A346 Pro 数据更新完成";
                    AerosoftStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("Aerosoft A346 Pro 安装任务完成");
                    ShowToast("安装成功", "Aerosoft A346 Pro 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans using the Aerosoft path text, or an empty string when the box is
                    // missing, so the list reflects the newly written cycle folders.
                    RefreshAerosoftAllScans(AerosoftPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    AerosoftStatusText.Text = "下载已取消";
                    AerosoftStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] Aerosoft A346 Pro 下载已取消");
                }
                catch (Exception ex)
                {
                    AerosoftStatusText.Text = "安装发生错误，请查看日志";
                    AerosoftStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] Aerosoft A346 Pro 安装中止: " + ex.Message);
                }
                finally
                {
                    // Only the zip is removed here; the download goes through the package helper
                    // rather than this branch's pause and cancel controls.
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                    }
                    catch { }
                    isOperationRunning = false;
                    AerosoftInstallProgress.Visibility = Visibility.Collapsed;
                    if (AerosoftDownloadControls != null) AerosoftDownloadControls.Visibility = Visibility.Collapsed;
                    _aerosoftCts?.Dispose();
                    _aerosoftCts = null;
                    _aerosoftPauseEvent?.Dispose();
                    _aerosoftPauseEvent = null;
                    // The label shows how many aircraft are selected now (0 when the list view is
                    // missing), which can differ from the count at the start of the run.
                    button.Content = $"更新选中的 {AerosoftAircraftListView?.SelectedItems.Count ?? 0} 个机模";
                    button.IsEnabled = true;
                }
            }
            else if (isAerosoftCrj)
            {
                // CRJ branch: the package is not inspected. The whole zip is extracted into each
                // aircraft's Community data folder and cache folder.
                List<PmdgAircraftModel> selectedAircrafts = AerosoftCrjAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
                if (selectedAircrafts == null || selectedAircrafts.Count == 0)
                {
                    AerosoftCrjStatusText.Text = "请至少勾选一个要更新的 Aerosoft CRJ 机模";
                    AerosoftCrjStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                // The combo is read again with this branch's own message, since the shared
                // revision check above is skipped for the CRJ.
                var crjInfo = (AerosoftCrjRevCombo?.SelectedItem as ComboBoxItem)?.Tag as DownloadFileInfo;
                if (crjInfo == null || string.IsNullOrEmpty(crjInfo.url))
                {
                    AerosoftCrjStatusText.Text = "请先为 CRJ 选择数据版本";
                    AerosoftCrjStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                AerosoftCrjStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                AerosoftCrjInstallProgress.Visibility = Visibility.Visible;
                AerosoftCrjInstallProgress.IsIndeterminate = false;
                AerosoftCrjInstallProgress.Value = 0;
                AddLog($"开始安装 Aerosoft CRJ 导航数据 ({selectedAircrafts.Count} 个机模)");
                isOperationRunning = true;

                try
                {
                    _aerosoftCrjCts = new CancellationTokenSource();
                    _aerosoftCrjPauseEvent = new ManualResetEventSlim(true);
                    if (AerosoftCrjDownloadControls != null) AerosoftCrjDownloadControls.Visibility = Visibility.Visible;
                    if (AerosoftCrjPauseBtn != null) AerosoftCrjPauseBtn.Content = "暂停";
                    if (AerosoftCrjPauseBtn != null && AerosoftCrjCancelBtn != null) AerosoftCrjPauseBtn.IsEnabled = AerosoftCrjCancelBtn.IsEnabled = true;

                    // The backup runs before the download, so a failed backup stops the run before
                    // any network traffic. The simulator version comes from the CRJ tab state and
                    // is passed to the backup helper.
                    if (doBackup)
                    {
                        AerosoftCrjStatusText.Text = "正在为选定的 CRJ 机模备份旧数据...";
                        AerosoftCrjInstallProgress.IsIndeterminate = true;
                        string gameVer = TabAerosoftCrj2024.IsChecked == true ? "2024" : "2020";
                        await Task.Run(() => BackupAerosoftCrjAircrafts(selectedAircrafts, gameVer, baseDir));
                        AerosoftCrjInstallProgress.IsIndeterminate = false;
                    }

                    // The helper reuses the session cache; this call is not given the token or the
                    // pause event (the helper reads the CRJ fields itself).
                    await DownloadAerosoftCrjPackageAsync(crjInfo, zipFilePath, proxy);

                    // Each aircraft can take two extractions, so the step counter counts to twice
                    // the number of aircraft. Both steps are shown even when one of the paths is
                    // empty and its step is skipped.
                    int total = selectedAircrafts.Count;
                    for (int i = 0; i < total; i++)
                    {
                        var aircraft = selectedAircrafts[i];
                        // Cancellation is checked once before each aircraft. Aircraft finished
                        // earlier keep their new data, and the cancel handler reports the run as
                        // cancelled.
                        _aerosoftCrjCts?.Token.ThrowIfCancellationRequested();

                        if (!string.IsNullOrEmpty(aircraft.NavDataPath))
                        {
                            // Worked counter: with 3 aircraft, the second one (i = 1) shows (3/6)
                            // for Community and (4/6) for the cache.
                            AerosoftCrjStatusText.Text = $"({i * 2 + 1}/{total * 2}) 正在解压 {aircraft.DisplayName} → Community...";
                            // The whole target folder is deleted and recreated, so anything else
                            // stored in NavDataPath is lost; no backup of it is made here unless
                            // the toggle ran the backup above.
                            if (Directory.Exists(aircraft.NavDataPath)) Directory.Delete(aircraft.NavDataPath, true);
                            Directory.CreateDirectory(aircraft.NavDataPath);
                            await ExtractZipAsync(zipFilePath, aircraft.NavDataPath, false);
                            AddLog("已解压到 Community 数据目录: " + aircraft.NavDataPath);
                        }

                        if (!string.IsNullOrEmpty(aircraft.CacheDataPath))
                        {
                            AerosoftCrjStatusText.Text = $"({i * 2 + 2}/{total * 2}) 正在解压 {aircraft.DisplayName} → 缓存...";
                            // The cache folder is replaced in the same way, so it ends up holding
                            // exactly the zip's contents.
                            if (Directory.Exists(aircraft.CacheDataPath)) Directory.Delete(aircraft.CacheDataPath, true);
                            Directory.CreateDirectory(aircraft.CacheDataPath);
                            await ExtractZipAsync(zipFilePath, aircraft.CacheDataPath, false);
                            AddLog("已解压到机模缓存目录: " + aircraft.CacheDataPath);
                        }
                    }

                    AerosoftCrjInstallProgress.IsIndeterminate = false;
                    AerosoftCrjInstallProgress.Value = 100;
                    AerosoftCrjStatusText.Text = "Aerosoft CRJ 数据更新完成";
                    AerosoftCrjStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("Aerosoft CRJ 安装任务完成");
                    ShowToast("安装成功", "Aerosoft CRJ 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans using the CRJ path text so the list shows the new data state.
                    RefreshAerosoftAllScans(AerosoftCrjPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    AerosoftCrjStatusText.Text = "下载已取消";
                    AerosoftCrjStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] Aerosoft CRJ 下载已取消");
                }
                catch (Exception ex)
                {
                    AerosoftCrjStatusText.Text = "安装发生错误，请查看日志";
                    AerosoftCrjStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    // This branch logs the exception type and the full exception text, including
                    // the stack and inner exceptions, in addition to the message.
                    AddLog("[错误] Aerosoft CRJ 安装中止: " + ex.GetType().Name + ": " + ex.Message);
                    AddLog($"[错误] 详细信息:\n{ex}");
                }
                finally
                {
                    // Only the zip needs removing, since this branch never extracts into the
                    // shared temp folder.
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                    }
                    catch { }
                    isOperationRunning = false;
                    AerosoftCrjInstallProgress.Visibility = Visibility.Collapsed;
                    if (AerosoftCrjDownloadControls != null) AerosoftCrjDownloadControls.Visibility = Visibility.Collapsed;
                    _aerosoftCrjCts?.Dispose();
                    _aerosoftCrjCts = null;
                    _aerosoftCrjPauseEvent?.Dispose();
                    _aerosoftCrjPauseEvent = null;
                    button.Content = $"更新选中的 {AerosoftCrjAircraftListView?.SelectedItems.Count ?? 0} 个机模";
                    button.IsEnabled = true;
                }
            }
            else if (isIni)
            {
                // iniBuilds branch: one extraction into temp, then db.s3db and cycle.json are
                // copied into each aircraft's cache folder.
                List<PmdgAircraftModel> selectedAircrafts = IniAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
                if (selectedAircrafts == null || selectedAircrafts.Count == 0)
                {
                    IniStatusText.Text = "请至少勾选一个要更新的 iniBuilds 机模";
                    IniStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                IniStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                IniInstallProgress.Visibility = Visibility.Visible;
                IniInstallProgress.IsIndeterminate = false;
                IniInstallProgress.Value = 0;
                AddLog($"开始安装 iniBuilds 导航数据 (共 {selectedAircrafts.Count} 个机模)");
                isOperationRunning = true;
                // Declared before the try so the finally block can remove the folder whichever way
                // the run ends.
                string extractDir = Path.Combine(tempDir, "ini_extract");

                try
                {
                    // The backup runs before this run's token and pause event exist, so during the
                    // backup the fields are still null from the previous finally and the download
                    // controls are still hidden.
                    if (doBackup)
                    {
                        IniStatusText.Text = "正在为选定的机模备份旧数据...";
                        IniInstallProgress.IsIndeterminate = true;
                        await Task.Run(() => BackupIniAircrafts(selectedAircrafts, baseDir));
                        IniInstallProgress.IsIndeterminate = false;
                    }

                    IniStatusText.Text = "正在下载导航数据...";
                    _iniCts = new CancellationTokenSource();
                    _iniPauseEvent = new ManualResetEventSlim(true);
                    if (IniDownloadControls != null) IniDownloadControls.Visibility = Visibility.Visible;
                    if (IniPauseBtn != null) IniPauseBtn.Content = "暂停";
                    if (IniPauseBtn != null && IniCancelBtn != null) IniPauseBtn.IsEnabled = IniCancelBtn.IsEnabled = true;

                    // Same session cache as the other non-PMDG branches, keyed by URL. A hit skips
                    // the network entirely and copies the cached package into place.
                    string cacheDir = GetIniCacheDir();
                    string cachedZip = Path.Combine(cacheDir, GetIniCacheKey(fileInfo.url));
                    if (File.Exists(cachedZip))
                    {
                        File.Copy(cachedZip, zipFilePath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        var threadBars = GenerateThreadBars(IniThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipFilePath, IniInstallProgress, IniStatusText, proxy, _iniCts.Token, _iniPauseEvent, downloadThreadCount, threadBars);
                        // Filling the cache is best effort; a failure only means the next run
                        // downloads again.
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipFilePath, cachedZip, true);
                        }
                        catch { }
                    }

                    AddLog("下载完成，正在解析数据包...");
                    IniInstallProgress.IsIndeterminate = true;
                    // The extraction folder is wiped first so the cycle.json search cannot find a
                    // file left over from an earlier package.
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    Directory.CreateDirectory(extractDir);
                    await ExtractZipAsync(zipFilePath, extractDir, false);

                    // The data folder is taken from the first cycle.json found. A package without
                    // cycle.json is rejected even if it contains a database.
                    string dataDir = "";
                    string[] cycleFiles = Directory.GetFiles(extractDir, "cycle.json", SearchOption.AllDirectories);
                    if (cycleFiles.Length != 0) dataDir = Path.GetDirectoryName(cycleFiles[0]) ?? "";
                    if (string.IsNullOrEmpty(dataDir)) throw new Exception("安装包内未找到有效的 iniBuilds 导航数据文件");

                    // Only these two files are copied. A file missing from the package is skipped
                    // without a log entry, so a cache folder can end up with cycle.json alone.
                    string[] dataFiles = { "db.s3db", "cycle.json" };
                    foreach (var aircraft in selectedAircrafts)
                    {
                        IniStatusText.Text = "正在向 " + aircraft.DisplayName + " 缓存目录写入数据...";
                        // Aircraft without a resolvable cache folder are logged and skipped, and
                        // the run still ends as a success.
                        if (string.IsNullOrEmpty(aircraft.CacheDataPath))
                        {
                            AddLog(aircraft.DisplayName + " 无法确定缓存目录，跳过");
                            continue;
                        }

                        // Only top-level files are deleted, each in its own try, and subfolders
                        // are kept. A locked file is logged and left; the copy below can then fail
                        // to overwrite it, which reaches the general catch.
                        if (Directory.Exists(aircraft.CacheDataPath))
                        {
                            foreach (string cacheFile in Directory.GetFiles(aircraft.CacheDataPath))
                            {
                                try
                                {
                                    File.Delete(cacheFile);
                                    AddLog("已清理机模缓存: " + Path.GetFileName(cacheFile));
                                }
                                catch (Exception ex)
                                {
                                    AddLog("清理缓存文件失败 (可能被占用): " + Path.GetFileName(cacheFile) + " - " + ex.Message);
                                }
                            }
                        }

                        // CreateDirectory does nothing when the folder exists and creates it (with
                        // any parents) when it does not, so a new cache folder needs no special
                        // case.
                        Directory.CreateDirectory(aircraft.CacheDataPath);
                        foreach (string fileName in dataFiles)
                        {
                            string sourceFile = Path.Combine(dataDir, fileName);
                            if (File.Exists(sourceFile))
                            {
                                File.Copy(sourceFile, Path.Combine(aircraft.CacheDataPath, fileName), true);
                            }
                        }
                        AddLog("已成功写入机模缓存目录: " + aircraft.CacheDataPath);
                    }

                    IniInstallProgress.IsIndeterminate = false;
                    IniInstallProgress.Value = 100;
                    IniStatusText.Text = "iniBuilds 机模数据更新完成";
                    IniStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("iniBuilds 安装任务完成");
                    ShowToast("安装成功", "iniBuilds 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans from the current iniBuilds path text so the version columns refresh.
                    ScanIniAircrafts(IniCurrentPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    IniStatusText.Text = "下载已取消";
                    IniStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] iniBuilds 下载已取消");
                }
                catch (Exception ex)
                {
                    IniStatusText.Text = "安装发生错误，请查看日志";
                    IniStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] iniBuilds 安装中止: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    }
                    catch { }
                    isOperationRunning = false;
                    IniInstallProgress.Visibility = Visibility.Collapsed;
                    if (IniDownloadControls != null) IniDownloadControls.Visibility = Visibility.Collapsed;
                    _iniCts?.Dispose();
                    _iniCts = null;
                    _iniPauseEvent?.Dispose();
                    _iniPauseEvent = null;
                    button.Content = $"更新选中的 {IniAircraftListView?.SelectedItems.Count ?? 0} 个机模";
                    button.IsEnabled = true;
                }
            }
            else if (isFycyc)
            {
                // FYCYC branch: the same flow as iniBuilds, except that each copied cycle.json has
                // its name field replaced.
                List<PmdgAircraftModel> selectedAircrafts = FYCYCAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
                if (selectedAircrafts == null || selectedAircrafts.Count == 0)
                {
                    FYCYCStatusText.Text = "请至少勾选一个要更新的 FYCYC 机模";
                    FYCYCStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                FYCYCStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                FYCYCInstallProgress.Visibility = Visibility.Visible;
                FYCYCInstallProgress.IsIndeterminate = false;
                FYCYCInstallProgress.Value = 0;
                AddLog($"开始安装 FYCYC 导航数据 (共 {selectedAircrafts.Count} 个机模)");
                isOperationRunning = true;
                // Declared outside the try so finally can remove it after success, cancellation or
                // error.
                string extractDir = Path.Combine(tempDir, "fycyc_extract");

                try
                {
                    // The backup runs before this run's token and pause event are created, so no
                    // pause or cancel control is shown during it.
                    if (doBackup)
                    {
                        FYCYCStatusText.Text = "正在为选定的机模备份旧数据...";
                        FYCYCInstallProgress.IsIndeterminate = true;
                        await Task.Run(() => BackupFycycAircrafts(selectedAircrafts, baseDir));
                        FYCYCInstallProgress.IsIndeterminate = false;
                    }

                    FYCYCStatusText.Text = "正在下载导航数据...";
                    _fycycCts = new CancellationTokenSource();
                    _fycycPauseEvent = new ManualResetEventSlim(true);
                    if (FYCYCDownloadControls != null) FYCYCDownloadControls.Visibility = Visibility.Visible;
                    if (FYCYCPauseBtn != null) FYCYCPauseBtn.Content = "暂停";
                    if (FYCYCPauseBtn != null && FYCYCCancelBtn != null) FYCYCPauseBtn.IsEnabled = FYCYCCancelBtn.IsEnabled = true;

                    // Shared session cache lookup keyed by URL; on a hit the download and its
                    // thread bars are skipped.
                    string cacheDir = GetIniCacheDir();
                    string cachedZip = Path.Combine(cacheDir, GetIniCacheKey(fileInfo.url));
                    if (File.Exists(cachedZip))
                    {
                        File.Copy(cachedZip, zipFilePath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        var threadBars = GenerateThreadBars(FYCYCThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipFilePath, FYCYCInstallProgress, FYCYCStatusText, proxy, _fycycCts.Token, _fycycPauseEvent, downloadThreadCount, threadBars);
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipFilePath, cachedZip, true);
                        }
                        catch { }
                    }

                    AddLog("下载完成，正在解析数据包...");
                    FYCYCInstallProgress.IsIndeterminate = true;
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    Directory.CreateDirectory(extractDir);
                    await ExtractZipAsync(zipFilePath, extractDir, false);

                    // The data folder is wherever the first cycle.json sits; without one the
                    // package is rejected.
                    string dataDir = "";
                    string[] cycleFiles = Directory.GetFiles(extractDir, "cycle.json", SearchOption.AllDirectories);
                    if (cycleFiles.Length != 0) dataDir = Path.GetDirectoryName(cycleFiles[0]) ?? "";
                    if (string.IsNullOrEmpty(dataDir)) throw new Exception("安装包内未找到有效的 FYCYC 导航数据文件");

                    string[] dataFiles = { "db.s3db", "cycle.json" };
                    foreach (var aircraft in selectedAircrafts)
                    {
                        FYCYCStatusText.Text = "正在向 " + aircraft.DisplayName + " 缓存目录写入数据...";
                        if (string.IsNullOrEmpty(aircraft.CacheDataPath))
                        {
                            AddLog(aircraft.DisplayName + " 无法确定缓存目录，跳过");
                            continue;
                        }

                        // Top-level cache files are removed one by one; failures are logged and
                        // the file stays.
                        if (Directory.Exists(aircraft.CacheDataPath))
                        {
                            foreach (string cacheFile in Directory.GetFiles(aircraft.CacheDataPath))
                            {
                                try
                                {
                                    File.Delete(cacheFile);
                                    AddLog("已清理机模缓存: " + Path.GetFileName(cacheFile));
                                }
                                catch (Exception ex)
                                {
                                    AddLog("清理缓存文件失败 (可能被占用): " + Path.GetFileName(cacheFile) + " - " + ex.Message);
                                }
                            }
                        }

                        Directory.CreateDirectory(aircraft.CacheDataPath);
                        foreach (string fileName in dataFiles)
                        {
                            string sourceFile = Path.Combine(dataDir, fileName);
                            // Missing package files are skipped without a message.
                            if (!File.Exists(sourceFile)) continue;

                            string targetFile = Path.Combine(aircraft.CacheDataPath, fileName);
                            File.Copy(sourceFile, targetFile, true);
                            // Only the copied cycle.json is modified: its name field becomes FYCYC
                            // DFDv2 and the file is saved back indented. A failure is logged and
                            // leaves the plain copy.
                            if (fileName == "cycle.json")
                            {
                                try
                                {
                                    if (JsonNode.Parse(File.ReadAllText(targetFile)) is JsonObject cycleObject)
                                    {
                                        cycleObject["name"] = "FYCYC DFDv2";
                                        File.WriteAllText(targetFile, cycleObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AddLog("修改 cycle.json 名称失败: " + ex.Message);
                                }
                            }
                        }
                        AddLog("已成功写入机模缓存目录: " + aircraft.CacheDataPath);
                    }

                    FYCYCInstallProgress.IsIndeterminate = false;
                    FYCYCInstallProgress.Value = 100;
                    FYCYCStatusText.Text = "FYCYC 机模数据更新完成";
                    FYCYCStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("FYCYC 安装任务完成");
                    ShowToast("安装成功", "FYCYC 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans from the FYCYC path text.
                    ScanFycycAircrafts(FYCYCPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    FYCYCStatusText.Text = "下载已取消";
                    FYCYCStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] FYCYC 下载已取消");
                }
                catch (Exception ex)
                {
                    FYCYCStatusText.Text = "安装发生错误，请查看日志";
                    FYCYCStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] FYCYC 安装中止: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    }
                    catch { }
                    isOperationRunning = false;
                    FYCYCInstallProgress.Visibility = Visibility.Collapsed;
                    if (FYCYCDownloadControls != null) FYCYCDownloadControls.Visibility = Visibility.Collapsed;
                    _fycycCts?.Dispose();
                    _fycycCts = null;
                    _fycycPauseEvent?.Dispose();
                    _fycycPauseEvent = null;
                    button.Content = $"更新选中的 {FYCYCAircraftListView?.SelectedItems.Count ?? 0} 个机模";
                    button.IsEnabled = true;
                }
            }
            else if (isIfly)
            {
                // iFly branch: no temp extraction. The cached or downloaded zip is extracted
                // straight into each aircraft's Community data folder and cache folder.
                List<PmdgAircraftModel> selectedAircrafts = IflyAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
                if (selectedAircrafts == null || selectedAircrafts.Count == 0)
                {
                    IflyStatusText.Text = "请至少勾选一个要更新的 iFly 机模";
                    IflyStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                IflyStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                IflyInstallProgress.Visibility = Visibility.Visible;
                IflyInstallProgress.IsIndeterminate = false;
                IflyInstallProgress.Value = 0;
                AddLog($"开始安装 iFly 导航数据 (共 {selectedAircrafts.Count} 个机模)");
                isOperationRunning = true;

                try
                {
                    // Backup first, while the old folders still exist, because both are deleted
                    // wholesale below.
                    if (doBackup)
                    {
                        IflyStatusText.Text = "正在为选定的机模备份旧数据...";
                        IflyInstallProgress.IsIndeterminate = true;
                        await Task.Run(() => BackupIflyAircrafts(selectedAircrafts, baseDir));
                        IflyInstallProgress.IsIndeterminate = false;
                    }

                    IflyStatusText.Text = "正在下载导航数据...";
                    _iflyCts = new CancellationTokenSource();
                    _iflyPauseEvent = new ManualResetEventSlim(true);
                    if (IflyDownloadControls != null) IflyDownloadControls.Visibility = Visibility.Visible;
                    if (IflyPauseBtn != null) IflyPauseBtn.Content = "暂停";
                    if (IflyPauseBtn != null && IflyCancelBtn != null) IflyPauseBtn.IsEnabled = IflyCancelBtn.IsEnabled = true;

                    // Session cache lookup keyed by URL, shared with the other non-PMDG branches.
                    string cacheDir = GetIniCacheDir();
                    string cachedZip = Path.Combine(cacheDir, GetIniCacheKey(fileInfo.url));
                    if (File.Exists(cachedZip))
                    {
                        File.Copy(cachedZip, zipFilePath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        var threadBars = GenerateThreadBars(IflyThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipFilePath, IflyInstallProgress, IflyStatusText, proxy, _iflyCts.Token, _iflyPauseEvent, downloadThreadCount, threadBars);
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipFilePath, cachedZip, true);
                        }
                        catch { }
                    }

                    AddLog("下载完成，开始分两次解压...");
                    IflyInstallProgress.IsIndeterminate = true;

                    // Each aircraft can take up to two extractions of the full zip, counted in the
                    // status text as steps out of twice the aircraft count.
                    int total = selectedAircrafts.Count;
                    for (int i = 0; i < total; i++)
                    {
                        var aircraft = selectedAircrafts[i];
                        // Checked once per aircraft, so a cancel takes effect between aircraft
                        // rather than inside an extraction.
                        _iflyCts?.Token.ThrowIfCancellationRequested();

                        if (!string.IsNullOrEmpty(aircraft.NavDataPath))
                        {
                            IflyStatusText.Text = $"({i * 2 + 1}/{total * 2}) 正在解压 {aircraft.DisplayName} → Community...";
                            // The folder is deleted entirely and recreated before extraction, so
                            // it ends up holding exactly the zip's contents.
                            if (Directory.Exists(aircraft.NavDataPath)) Directory.Delete(aircraft.NavDataPath, true);
                            Directory.CreateDirectory(aircraft.NavDataPath);
                            await ExtractZipAsync(zipFilePath, aircraft.NavDataPath, false);
                            AddLog("已解压到 Community 数据目录: " + aircraft.NavDataPath);
                        }

                        if (!string.IsNullOrEmpty(aircraft.CacheDataPath))
                        {
                            IflyStatusText.Text = $"({i * 2 + 2}/{total * 2}) 正在解压 {aircraft.DisplayName} → 缓存...";
                            // The cache folder is replaced the same way as the Community folder.
                            if (Directory.Exists(aircraft.CacheDataPath)) Directory.Delete(aircraft.CacheDataPath, true);
                            Directory.CreateDirectory(aircraft.CacheDataPath);
                            await ExtractZipAsync(zipFilePath, aircraft.CacheDataPath, false);
                            AddLog("已解压到机模缓存目录: " + aircraft.CacheDataPath);
                        }
                    }

                    IflyInstallProgress.IsIndeterminate = false;
                    IflyInstallProgress.Value = 100;
                    IflyStatusText.Text = "iFly 机模数据更新完成";
                    IflyStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("iFly 安装任务完成");
                    ShowToast("安装成功", "iFly 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans from the iFly path text.
                    ScanIflyAircrafts(IflyPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    IflyStatusText.Text = "下载已取消";
                    IflyStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] iFly 下载已取消");
                }
                catch (Exception ex)
                {
                    IflyStatusText.Text = "安装发生错误，请查看日志";
                    IflyStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] iFly 安装中止: " + ex.Message);
                }
                finally
                {
                    // Only the zip is cleaned up; no temp extraction folder exists in this branch.
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                    }
                    catch { }
                    isOperationRunning = false;
                    IflyInstallProgress.Visibility = Visibility.Collapsed;
                    if (IflyDownloadControls != null) IflyDownloadControls.Visibility = Visibility.Collapsed;
                    _iflyCts?.Dispose();
                    _iflyCts = null;
                    _iflyPauseEvent?.Dispose();
                    _iflyPauseEvent = null;
                    button.Content = $"更新选中的 {IflyAircraftListView?.SelectedItems.Count ?? 0} 个机模";
                    button.IsEnabled = true;
                }
            }
            else if (isTfdi)
            {
                // TFDi branch: the same per-aircraft double extraction as iFly, but the cache
                // folder is emptied rather than deleted.
                List<PmdgAircraftModel> selectedAircrafts = TfdiAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
                if (selectedAircrafts == null || selectedAircrafts.Count == 0)
                {
                    TfdiStatusText.Text = "请至少勾选一个要更新的 TFDi 机模";
                    TfdiStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                TfdiStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                TfdiInstallProgress.Visibility = Visibility.Visible;
                TfdiInstallProgress.IsIndeterminate = false;
                TfdiInstallProgress.Value = 0;
                AddLog($"开始安装 TFDi 导航数据 (共 {selectedAircrafts.Count} 个机模)");
                isOperationRunning = true;

                try
                {
                    // Backup before download so the old data is captured before anything is
                    // removed.
                    if (doBackup)
                    {
                        TfdiStatusText.Text = "正在为选定的机模备份旧数据...";
                        TfdiInstallProgress.IsIndeterminate = true;
                        await Task.Run(() => BackupTfdiAircrafts(selectedAircrafts, baseDir));
                        TfdiInstallProgress.IsIndeterminate = false;
                    }

                    TfdiStatusText.Text = "正在下载导航数据...";
                    _tfdiCts = new CancellationTokenSource();
                    _tfdiPauseEvent = new ManualResetEventSlim(true);
                    if (TfdiDownloadControls != null) TfdiDownloadControls.Visibility = Visibility.Visible;
                    if (TfdiPauseBtn != null) TfdiPauseBtn.Content = "暂停";
                    if (TfdiPauseBtn != null && TfdiCancelBtn != null) TfdiPauseBtn.IsEnabled = TfdiCancelBtn.IsEnabled = true;

                    // Session cache lookup keyed by URL; a hit skips the download entirely.
                    string cacheDir = GetIniCacheDir();
                    string cachedZip = Path.Combine(cacheDir, GetIniCacheKey(fileInfo.url));
                    if (File.Exists(cachedZip))
                    {
                        File.Copy(cachedZip, zipFilePath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        var threadBars = GenerateThreadBars(TfdiThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipFilePath, TfdiInstallProgress, TfdiStatusText, proxy, _tfdiCts.Token, _tfdiPauseEvent, downloadThreadCount, threadBars);
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipFilePath, cachedZip, true);
                        }
                        catch { }
                    }

                    AddLog("下载完成，开始解压...");
                    TfdiInstallProgress.IsIndeterminate = true;

                    int total = selectedAircrafts.Count;
                    for (int i = 0; i < total; i++)
                    {
                        var aircraft = selectedAircrafts[i];
                        // Cancellation check between aircraft; extractions already done stay in
                        // place.
                        _tfdiCts?.Token.ThrowIfCancellationRequested();

                        if (!string.IsNullOrEmpty(aircraft.NavDataPath))
                        {
                            TfdiStatusText.Text = $"({i * 2 + 1}/{total * 2}) 正在解压 {aircraft.DisplayName} → Community...";
                            // The Community data folder is deleted and recreated.
                            if (Directory.Exists(aircraft.NavDataPath)) Directory.Delete(aircraft.NavDataPath, true);
                            Directory.CreateDirectory(aircraft.NavDataPath);
                            await ExtractZipAsync(zipFilePath, aircraft.NavDataPath, false);
                            AddLog("已解压到 Community 数据目录: " + aircraft.NavDataPath);
                        }

                        if (!string.IsNullOrEmpty(aircraft.CacheDataPath))
                        {
                            TfdiStatusText.Text = $"({i * 2 + 2}/{total * 2}) 正在解压 {aircraft.DisplayName} → 缓存...";
                            // The cache folder is created first, so it exists when
                            // ClearDirectoryContents runs. Its contents are then cleared while the
                            // folder itself is kept, unlike the Community folder above, which is
                            // deleted outright.
                            Directory.CreateDirectory(aircraft.CacheDataPath);
                            ClearDirectoryContents(aircraft.CacheDataPath);
                            await ExtractZipAsync(zipFilePath, aircraft.CacheDataPath, false);
                            AddLog("已解压到机模缓存目录: " + aircraft.CacheDataPath);
                        }
                    }

                    TfdiInstallProgress.IsIndeterminate = false;
                    TfdiInstallProgress.Value = 100;
                    TfdiStatusText.Text = "TFDi 机模数据更新完成";
                    TfdiStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("TFDi 安装任务完成");
                    ShowToast("安装成功", "TFDi 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans from the TFDi path text.
                    ScanTfdiAircrafts(TfdiPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    TfdiStatusText.Text = "下载已取消";
                    TfdiStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] TFDi 下载已取消");
                }
                catch (Exception ex)
                {
                    TfdiStatusText.Text = "安装发生错误，请查看日志";
                    TfdiStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] TFDi 安装中止: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                    }
                    catch { }
                    isOperationRunning = false;
                    TfdiInstallProgress.Visibility = Visibility.Collapsed;
                    if (TfdiDownloadControls != null) TfdiDownloadControls.Visibility = Visibility.Collapsed;
                    _tfdiCts?.Dispose();
                    _tfdiCts = null;
                    _tfdiPauseEvent?.Dispose();
                    _tfdiPauseEvent = null;
                    button.Content = $"更新选中的 {TfdiAircraftListView?.SelectedItems.Count ?? 0} 个机模";
                    button.IsEnabled = true;
                }
            }
            else if (isFsl)
            {
                // FSL branch: a single target folder, whose contents are replaced by the package.
                // The path only has to be non-blank.
                string installPath = FslPath.Text;
                if (string.IsNullOrWhiteSpace(installPath))
                {
                    FslStatusText.Text = "请提供有效的 FSL 数据目录路径";
                    FslStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                FslStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                FslInstallProgress.Visibility = Visibility.Visible;
                FslInstallProgress.IsIndeterminate = false;
                FslInstallProgress.Value = 0;
                AddLog("开始安装 FSL 导航数据");
                AddLog("目标版本: " + fileInfo.name);
                isOperationRunning = true;

                try
                {
                    // The backup reads the existing folder before it is cleared further down.
                    if (doBackup)
                    {
                        FslStatusText.Text = "正在备份旧数据...";
                        FslInstallProgress.IsIndeterminate = true;
                        await Task.Run(() => BackupFslData(installPath, baseDir));
                        FslInstallProgress.IsIndeterminate = false;
                    }

                    FslStatusText.Text = "正在下载导航数据...";
                    _fslCts = new CancellationTokenSource();
                    _fslPauseEvent = new ManualResetEventSlim(true);
                    if (FslDownloadControls != null) FslDownloadControls.Visibility = Visibility.Visible;
                    if (FslPauseBtn != null) FslPauseBtn.Content = "暂停";
                    if (FslPauseBtn != null && FslCancelBtn != null) FslPauseBtn.IsEnabled = FslCancelBtn.IsEnabled = true;

                    // Session cache lookup keyed by URL, shared with the other non-PMDG branches.
                    string cacheDir = GetIniCacheDir();
                    string cachedZip = Path.Combine(cacheDir, GetIniCacheKey(fileInfo.url));
                    if (File.Exists(cachedZip))
                    {
                        File.Copy(cachedZip, zipFilePath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        var threadBars = GenerateThreadBars(FslThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipFilePath, FslInstallProgress, FslStatusText, proxy, _fslCts.Token, _fslPauseEvent, downloadThreadCount, threadBars);
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipFilePath, cachedZip, true);
                        }
                        catch { }
                    }

                    AddLog("下载完成，开始解压...");
                    FslInstallProgress.IsIndeterminate = true;
                    // The folder is created if needed and emptied before extraction, so nothing
                    // from the old data remains alongside the new.
                    Directory.CreateDirectory(installPath);
                    ClearDirectoryContents(installPath);
                    await ExtractZipAsync(zipFilePath, installPath, false);

                    AddLog("数据已写入: " + installPath);
                    // Deleted on success; finally deletes it again after a failure or cancel.
                    if (File.Exists(zipFilePath)) File.Delete(zipFilePath);

                    FslInstallProgress.IsIndeterminate = false;
                    FslInstallProgress.Value = 100;
                    FslStatusText.Text = "FSL 数据安装完成！";
                    FslStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("FSL 安装任务完成");
                    ShowToast("安装成功", "FSL 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans from the FSL path text.
                    ScanFslAircrafts(FslPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    FslStatusText.Text = "下载已取消";
                    FslStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] FSL 下载已取消");
                }
                catch (Exception ex)
                {
                    FslStatusText.Text = "安装发生错误，请查看日志";
                    FslStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] FSL 安装中止: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                    }
                    catch { }
                    isOperationRunning = false;
                    FslInstallProgress.Visibility = Visibility.Collapsed;
                    if (FslDownloadControls != null) FslDownloadControls.Visibility = Visibility.Collapsed;
                    _fslCts?.Dispose();
                    _fslCts = null;
                    _fslPauseEvent?.Dispose();
                    _fslPauseEvent = null;
                    button.Content = "开始安装 FSL 数据";
                    button.IsEnabled = true;
                }
            }
            else if (isFss)
            {
                // FSS branch: the package is a single .vfs file, optionally checked against a
                // SHA-256 value and then handed to InstallFssNavData for each selected aircraft.
                List<PmdgAircraftModel> selectedAircrafts = FssAircraftListView?.SelectedItems.Cast<PmdgAircraftModel>().ToList();
                if (selectedAircrafts == null || selectedAircrafts.Count == 0)
                {
                    FssStatusText.Text = "请至少勾选一个要更新的 FSS 机模";
                    FssStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                // The revision comes from the FSS combo as FssRevision, which carries a URL and an
                // optional hash; a missing selection or empty URL returns before any state
                // changes.
                var revision = (FssRevCombo?.SelectedItem as ComboBoxItem)?.Tag as FssRevision;
                if (revision == null || string.IsNullOrEmpty(revision.url))
                {
                    FssStatusText.Text = "请先选择 FSS 数据版本";
                    FssStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                // The stored URL is resolved once, and that resolved URL is used for both the
                // download and the cache key.
                string downloadUrl = ResolveFssUrl(revision.url);
                FssStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                FssInstallProgress.Visibility = Visibility.Visible;
                FssInstallProgress.IsIndeterminate = false;
                FssInstallProgress.Value = 0;

                // FSS uses its own subfolder under temp; finally deletes this whole folder, so
                // zipFilePath plays no part in this branch.
                string fssTempDir = Path.Combine(tempDir, "fss");
                Directory.CreateDirectory(fssTempDir);
                string downloadPath = Path.Combine(fssTempDir, "navdata.download.vfs");
                AddLog($"开始安装 FSS 导航数据 ({selectedAircrafts.Count} 个机模)");
                isOperationRunning = true;

                try
                {
                    // The pause and cancel buttons are not re-enabled here; finally re-enables
                    // both at the end of every run.
                    _fssCts = new CancellationTokenSource();
                    _fssPauseEvent = new ManualResetEventSlim(true);
                    if (FssDownloadControls != null) FssDownloadControls.Visibility = Visibility.Visible;
                    if (FssPauseBtn != null) FssPauseBtn.Content = "暂停";

                    // The backup runs after the pause and cancel controls are shown but before any
                    // download.
                    if (doBackup)
                    {
                        FssStatusText.Text = "正在为选定的机模备份旧数据...";
                        FssInstallProgress.IsIndeterminate = true;
                        string gameVer = TabFss2024.IsChecked == true ? "2024" : "2020";
                        await Task.Run(() => BackupFssAircrafts(selectedAircrafts, gameVer, baseDir));
                        FssInstallProgress.IsIndeterminate = false;
                    }

                    string cacheDir = GetIniCacheDir();
                    // Same cache folder and key function, with .zip in the key replaced by .vfs. A
                    // key of abc.zip becomes abc.vfs; a key without .zip is used unchanged.
                    string cachedFile = Path.Combine(cacheDir, GetIniCacheKey(downloadUrl).Replace(".zip", ".vfs"));
                    if (File.Exists(cachedFile))
                    {
                        File.Copy(cachedFile, downloadPath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        FssStatusText.Text = "正在下载导航数据...";
                        FssInstallProgress.IsIndeterminate = false;
                        var threadBars = GenerateThreadBars(FssThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(downloadUrl, downloadPath, FssInstallProgress, FssStatusText, proxy, _fssCts.Token, _fssPauseEvent, downloadThreadCount, threadBars);
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(downloadPath, cachedFile, true);
                        }
                        catch { }
                    }

                    // Verification happens only when the revision supplies a hash, and it covers
                    // cache hits as well as fresh downloads.
                    if (!string.IsNullOrWhiteSpace(revision.sha256))
                    {
                        string actualHash;
                        using (var stream = File.OpenRead(downloadPath))
                        {
                            // Convert.ToHexString returns uppercase hex, so it is lowercased; the
                            // expected value is trimmed and lowercased too, and the two are
                            // compared ordinally.
                            actualHash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                        }
                        if (!string.Equals(actualHash, revision.sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                        {
                            // On a mismatch both the download and the cached copy are removed,
                            // each ignoring errors, so the next attempt downloads again instead of
                            // reusing a bad file. The InvalidDataException is reported by the
                            // general catch, which logs its type name.
                            try { File.Delete(downloadPath); } catch { }
                            try { File.Delete(cachedFile); } catch { }
                            throw new InvalidDataException($"SHA256 校验失败（期望 {revision.sha256}，实际 {actualHash}），已丢弃下载文件");
                        }
                        AddLog("SHA256 校验通过");
                    }

                    // The verified file is copied under its final name, and that copy is what each
                    // aircraft install reads.
                    string vfsPath = Path.Combine(fssTempDir, "navdata.vfs");
                    File.Copy(downloadPath, vfsPath, true);

                    int total = selectedAircrafts.Count;
                    for (int i = 0; i < total; i++)
                    {
                        // Checked before each aircraft, so a cancel stops between aircraft;
                        // aircraft already written keep the new data.
                        _fssCts?.Token.ThrowIfCancellationRequested();
                        var aircraft = selectedAircrafts[i];
                        FssStatusText.Text = $"({i + 1}/{total}) 正在写入 {aircraft.DisplayName}...";
                        // InstallFssNavData runs synchronously on the UI thread for each aircraft;
                        // the log line then records both of its target paths.
                        InstallFssNavData(vfsPath, aircraft);
                        AddLog($"已写入 {aircraft.FolderName}: 缓存 {aircraft.CacheDataPath} / Community {aircraft.NavDataPath}");
                    }

                    FssInstallProgress.IsIndeterminate = false;
                    FssInstallProgress.Value = 100;
                    FssStatusText.Text = "FSS 数据更新完成";
                    FssStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("FSS 安装任务完成");
                    ShowToast("安装成功", "FSS 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans from the FSS path text.
                    ScanFssAircrafts(FssPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    FssStatusText.Text = "下载已取消";
                    FssStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] FSS 下载已取消");
                }
                catch (Exception ex)
                {
                    FssStatusText.Text = "安装发生错误，请查看日志";
                    FssStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] FSS 安装中止: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // Removes the whole FSS temp folder, including the download and the
                        // renamed copy, ignoring errors.
                        if (Directory.Exists(fssTempDir)) Directory.Delete(fssTempDir, true);
                    }
                    catch { }
                    isOperationRunning = false;
                    FssInstallProgress.Visibility = Visibility.Collapsed;
                    if (FssDownloadControls != null) FssDownloadControls.Visibility = Visibility.Collapsed;
                    // The thread-bar panel is hidden only in this branch's cleanup.
                    if (FssThreadProgressPanel != null) FssThreadProgressPanel.Visibility = Visibility.Collapsed;
                    _fssCts?.Dispose();
                    _fssCts = null;
                    _fssPauseEvent?.Dispose();
                    _fssPauseEvent = null;
                    // Re-enabling both buttons here means the next FSS run starts with working
                    // pause and cancel controls.
                    if (FssCancelBtn != null) FssCancelBtn.IsEnabled = true;
                    if (FssPauseBtn != null) FssPauseBtn.IsEnabled = true;
                    int selectedCount = FssAircraftListView?.SelectedItems.Count ?? 0;
                    // With nothing selected any more, the label falls back to a generic install
                    // text instead of showing 0 aircraft.
                    button.Content = selectedCount > 0 ? $"更新选中的 {selectedCount} 个机模" : "安装 FSS 数据";
                    button.IsEnabled = true;
                }
            }
            else if (isCss)
            {
                // CSS branch: data is written into css-core\Data\NavData\Active under the chosen
                // Community folder.
                string communityPath = CSSPath.Text;
                if (string.IsNullOrWhiteSpace(communityPath))
                {
                    CSSStatusText.Text = "请先选择 Community 路径";
                    CSSStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                string activePath = Path.Combine(communityPath, "css-core", "Data", "NavData", "Active");
                // Only the css-core folder has to exist; the Active folder is created later if it
                // is missing.
                if (!Directory.Exists(Path.Combine(communityPath, "css-core")))
                {
                    CSSStatusText.Text = "未检测到 css-core 文件夹";
                    CSSStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                CSSStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                CSSInstallProgress.Visibility = Visibility.Visible;
                CSSInstallProgress.IsIndeterminate = false;
                CSSInstallProgress.Value = 0;
                AddLog("开始安装 CSS 导航数据");
                isOperationRunning = true;
                string extractDir = Path.Combine(tempDir, "css_extract");

                try
                {
                    // A backup happens only when the toggle is on and Active already holds at
                    // least one top-level file, so an empty or missing folder skips the backup
                    // step.
                    if (doBackup && Directory.Exists(activePath) && Directory.GetFiles(activePath).Length != 0)
                    {
                        CSSStatusText.Text = "正在备份旧数据...";
                        CSSInstallProgress.IsIndeterminate = true;
                        await Task.Run(() => BackupCssData(activePath, baseDir));
                        CSSInstallProgress.IsIndeterminate = false;
                    }

                    CSSStatusText.Text = "正在下载导航数据...";
                    _cssCts = new CancellationTokenSource();
                    _cssPauseEvent = new ManualResetEventSlim(true);
                    if (CSSDownloadControls != null) CSSDownloadControls.Visibility = Visibility.Visible;
                    if (CSSPauseBtn != null) CSSPauseBtn.Content = "暂停";
                    if (CSSPauseBtn != null && CSSCancelBtn != null) CSSPauseBtn.IsEnabled = CSSCancelBtn.IsEnabled = true;

                    // Session cache lookup keyed by URL, shared with the other non-PMDG branches.
                    string cacheDir = GetIniCacheDir();
                    string cachedZip = Path.Combine(cacheDir, GetIniCacheKey(fileInfo.url));
                    if (File.Exists(cachedZip))
                    {
                        File.Copy(cachedZip, zipFilePath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        var threadBars = GenerateThreadBars(CSSThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipFilePath, CSSInstallProgress, CSSStatusText, proxy, _cssCts.Token, _cssPauseEvent, downloadThreadCount, threadBars);
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipFilePath, cachedZip, true);
                        }
                        catch { }
                    }

                    AddLog("下载完成，正在解析数据包...");
                    CSSInstallProgress.IsIndeterminate = true;
                    // The extraction folder is wiped before use so the searches only see this
                    // package.
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    Directory.CreateDirectory(extractDir);
                    await ExtractZipAsync(zipFilePath, extractDir, false);

                    // The data folder is the folder of the first cycle.json; a package without one
                    // is rejected before Active is touched.
                    string dataDir = "";
                    string[] cycleFiles = Directory.GetFiles(extractDir, "cycle.json", SearchOption.AllDirectories);
                    if (cycleFiles.Length != 0) dataDir = Path.GetDirectoryName(cycleFiles[0]) ?? "";
                    if (string.IsNullOrEmpty(dataDir)) throw new Exception("安装包内未找到有效的导航数据文件");

                    CSSStatusText.Text = "正在写入 CSS 导航数据...";
                    // After CreateDirectory the folder always exists, so the following check
                    // always passes.
                    Directory.CreateDirectory(activePath);
                    if (Directory.Exists(activePath))
                    {
                        // Old top-level files are removed before the new database is located. If
                        // the package has no database, Active ends up with only cycle.json.
                        foreach (string oldFile in Directory.GetFiles(activePath))
                        {
                            try
                            {
                                File.Delete(oldFile);
                            }
                            catch (Exception ex)
                            {
                                AddLog("清理旧文件失败: " + Path.GetFileName(oldFile) + " - " + ex.Message);
                            }
                        }
                    }

                    // The database is looked for first at the top level of the data folder, then
                    // anywhere in the extracted tree. With none found, no database is copied and
                    // no error is raised.
                    string dbFile = Directory.GetFiles(dataDir, "*.s3db").FirstOrDefault()
                        ?? Directory.GetFiles(extractDir, "*.s3db", SearchOption.AllDirectories).FirstOrDefault();
                    if (dbFile != null)
                    {
                        string cycle = "";
                        try
                        {
                            // The database is opened read-only just to read its cycle. Pooling is
                            // disabled so that disposing the connection releases the file before
                            // it is copied.
                            var connectionString = new SqliteConnectionStringBuilder
                            {
                                DataSource = dbFile,
                                Mode = SqliteOpenMode.ReadOnly,
                                Pooling = false
                            }.ToString();
                            using var connection = new SqliteConnection(connectionString);
                            connection.Open();
                            var command = connection.CreateCommand();
                            command.CommandText = "SELECT cycle FROM tbl_hdr_header LIMIT 1";
                            // A null or missing result becomes an empty string, and any exception
                            // from opening or querying is swallowed below.
                            cycle = command.ExecuteScalar()?.ToString() ?? "";
                        }
                        catch { }

                        // With cycle 2401 the file is saved as ng_jeppesen_fwdfd_2401.s3db; when
                        // the cycle cannot be read, the original file name is kept.
                        string targetName = !string.IsNullOrEmpty(cycle) ? "ng_jeppesen_fwdfd_" + cycle + ".s3db" : Path.GetFileName(dbFile);
                        File.Copy(dbFile, Path.Combine(activePath, targetName), true);
                        AddLog("已复制数据库: " + targetName);
                    }

                    // cycle.json is copied from the data folder, and its name field is set to CSS
                    // 737-500 and saved back indented; a failure there is only logged.
                    string sourceCycleJson = Path.Combine(dataDir, "cycle.json");
                    if (File.Exists(sourceCycleJson))
                    {
                        string targetCycleJson = Path.Combine(activePath, "cycle.json");
                        File.Copy(sourceCycleJson, targetCycleJson, true);
                        try
                        {
                            if (JsonNode.Parse(File.ReadAllText(targetCycleJson)) is JsonObject cycleObject)
                            {
                                cycleObject["name"] = "CSS 737-500";
                                File.WriteAllText(targetCycleJson, cycleObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                            }
                        }
                        catch (Exception ex)
                        {
                            AddLog("修改 cycle.json 名称失败: " + ex.Message);
                        }
                        AddLog("已复制 cycle.json");
                    }

                    CSSInstallProgress.IsIndeterminate = false;
                    CSSInstallProgress.Value = 100;
                    CSSStatusText.Text = "CSS 导航数据安装完成！";
                    CSSStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("CSS 安装任务完成");
                    ShowToast("安装成功", "CSS 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans the CSS install status from the Community path text.
                    ScanCssInstallStatus(CSSPath?.Text ?? "");
                }
                catch (OperationCanceledException)
                {
                    CSSStatusText.Text = "下载已取消";
                    CSSStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] CSS 下载已取消");
                }
                catch (Exception ex)
                {
                    CSSStatusText.Text = "安装发生错误，请查看日志";
                    CSSStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] CSS 安装中止: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    }
                    catch { }
                    isOperationRunning = false;
                    CSSInstallProgress.Visibility = Visibility.Collapsed;
                    if (CSSDownloadControls != null) CSSDownloadControls.Visibility = Visibility.Collapsed;
                    _cssCts?.Dispose();
                    _cssCts = null;
                    _cssPauseEvent?.Dispose();
                    _cssPauseEvent = null;
                    button.Content = "安装 CSS 数据";
                    button.IsEnabled = true;
                }
            }
            else
            {
                // PMDG branch, also reached for any unrecognised button name. This list view is
                // used without a null check, unlike those of the other branches.
                List<PmdgAircraftModel> selectedAircrafts = PMDGAircraftListView.SelectedItems.Cast<PmdgAircraftModel>().ToList();
                if (selectedAircrafts.Count == 0)
                {
                    PMDGStatusText.Text = "请至少勾选一个要更新的 PMDG 机模";
                    PMDGStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    return;
                }

                PMDGStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                button.IsEnabled = false;
                PMDGInstallProgress.Visibility = Visibility.Visible;
                PMDGInstallProgress.IsIndeterminate = false;
                PMDGInstallProgress.Value = 0;
                AddLog($"开始安装 PMDG 导航数据 (共 {selectedAircrafts.Count} 个机模)");
                isOperationRunning = true;
                string extractDir = Path.Combine(tempDir, "pmdg_extract");

                try
                {
                    if (doBackup)
                    {
                        PMDGStatusText.Text = "正在为选定的机模备份旧数据...";
                        PMDGInstallProgress.IsIndeterminate = true;
                        await Task.Run(() => BackupPmdgAircrafts(selectedAircrafts, baseDir));
                        PMDGInstallProgress.IsIndeterminate = false;
                    }

                    PMDGStatusText.Text = "正在下载导航数据...";
                    _pmdgCts = new CancellationTokenSource();
                    _pmdgPauseEvent = new ManualResetEventSlim(true);
                    if (PMDGDownloadControls != null) PMDGDownloadControls.Visibility = Visibility.Visible;
                    if (PMDGPauseBtn != null) PMDGPauseBtn.Content = "暂停";
                    if (PMDGPauseBtn != null && PMDGCancelBtn != null) PMDGPauseBtn.IsEnabled = PMDGCancelBtn.IsEnabled = true;

                    // PMDG has its own cache folder and key function, so its packages are stored
                    // apart from the shared session cache used by the other branches.
                    string cacheDir = GetPmdgCacheDir();
                    string cachedZip = Path.Combine(cacheDir, GetPmdgCacheKey(fileInfo.url));
                    if (File.Exists(cachedZip))
                    {
                        File.Copy(cachedZip, zipFilePath, true);
                        AddLog("命中会话缓存，跳过下载");
                    }
                    else
                    {
                        var threadBars = GenerateThreadBars(PMDGThreadProgressPanel, downloadThreadCount);
                        await DownloadFileParallelAsync(fileInfo.url, zipFilePath, PMDGInstallProgress, PMDGStatusText, proxy, _pmdgCts.Token, _pmdgPauseEvent, downloadThreadCount, threadBars);
                        try
                        {
                            Directory.CreateDirectory(cacheDir);
                            File.Copy(zipFilePath, cachedZip, true);
                        }
                        catch { }
                    }

                    AddLog("下载完成，正在解析数据包...");
                    PMDGInstallProgress.IsIndeterminate = true;
                    if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    Directory.CreateDirectory(extractDir);
                    // The package is extracted to a clean temp folder, and the PMDG database marks
                    // where the data files are.
                    await ExtractZipAsync(zipFilePath, extractDir, false);

                    string dataDir = "";
                    // The data folder is the folder of the first e_dfd_PMDG.s3db found; cycle.json
                    // alone is not enough for this branch.
                    string[] dbFiles = Directory.GetFiles(extractDir, "e_dfd_PMDG.s3db", SearchOption.AllDirectories);
                    if (dbFiles.Length != 0) dataDir = Path.GetDirectoryName(dbFiles[0]) ?? "";
                    if (string.IsNullOrEmpty(dataDir)) throw new Exception("安装包内未找到有效的 PMDG 导航数据文件");

                    // The three files are copied into every aircraft's navdata folder and, when
                    // set, its cache folder. A file missing from the package is skipped.
                    string[] dataFiles = { "cycle.json", "cycle_info.txt", "e_dfd_PMDG.s3db" };
                    foreach (var aircraft in selectedAircrafts)
                    {
                        PMDGStatusText.Text = "正在向 " + aircraft.DisplayName + " 写入数据...";
                        // NavDataPath is used without an empty check, so every selected aircraft
                        // must have one.
                        Directory.CreateDirectory(aircraft.NavDataPath);
                        foreach (string fileName in dataFiles)
                        {
                            string sourceFile = Path.Combine(dataDir, fileName);
                            string targetFile = Path.Combine(aircraft.NavDataPath, fileName);
                            if (File.Exists(sourceFile)) File.Copy(sourceFile, targetFile, true);
                        }
                        AddLog("已成功写入机模目录: " + aircraft.NavDataPath);

                        // The cache copy is optional per aircraft and runs only after that
                        // aircraft's navdata folder is written.
                        if (!string.IsNullOrEmpty(aircraft.CacheDataPath))
                        {
                            if (Directory.Exists(aircraft.CacheDataPath))
                            {
                                // Cache files are deleted without a per-file catch, so a locked
                                // file stops the whole run in the general catch. Aircraft already
                                // processed keep their new data.
                                foreach (string cacheFile in Directory.GetFiles(aircraft.CacheDataPath))
                                {
                                    File.Delete(cacheFile);
                                    // The log call is queued on the dispatcher instead of being
                                    // made inline, so these entries are written after this handler
                                    // yields, not in order with the surrounding AddLog lines. Each
                                    // lambda captures its own aircraft and cacheFile because
                                    // foreach variables are scoped per iteration.
                                    DispatcherQueue.TryEnqueue(() => LogPmdgCacheFileDeleted(aircraft, cacheFile));
                                }
                            }

                            Directory.CreateDirectory(aircraft.CacheDataPath);
                            foreach (string fileName in dataFiles)
                            {
                                string sourceFile = Path.Combine(dataDir, fileName);
                                string targetFile = Path.Combine(aircraft.CacheDataPath, fileName);
                                if (File.Exists(sourceFile)) File.Copy(sourceFile, targetFile, true);
                            }
                            // Queued the same way, so the sync message for an aircraft can appear
                            // after later log lines.
                            DispatcherQueue.TryEnqueue(() => LogPmdgCacheSynced(aircraft));
                        }
                    }

                    PMDGInstallProgress.IsIndeterminate = false;
                    PMDGInstallProgress.Value = 100;
                    PMDGStatusText.Text = "PMDG 机模数据更新完成";
                    PMDGStatusText.Foreground = new SolidColorBrush(Colors.Green);
                    AddLog("PMDG 安装任务完成");
                    ShowToast("安装成功", "PMDG 导航数据已安装完成", InfoBarSeverity.Success);
                    // Rescans from PMDGCurrentPath, which is also used without a null check.
                    ScanPmdgAircrafts(PMDGCurrentPath.Text);
                }
                catch (OperationCanceledException)
                {
                    PMDGStatusText.Text = "下载已取消";
                    PMDGStatusText.Foreground = new SolidColorBrush(Colors.Gray);
                    AddLog("[取消] PMDG 下载已取消");
                }
                catch (Exception ex)
                {
                    PMDGStatusText.Text = "安装发生错误，请查看日志";
                    PMDGStatusText.Foreground = new SolidColorBrush(Colors.Red);
                    AddLog("[错误] PMDG 安装中止: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // Cleanup of the zip and extraction folder ignores errors, so the flag
                        // reset below always runs.
                        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                        if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
                    }
                    catch { }
                    isOperationRunning = false;
                    PMDGInstallProgress.Visibility = Visibility.Collapsed;
                    if (PMDGDownloadControls != null) PMDGDownloadControls.Visibility = Visibility.Collapsed;
                    _pmdgCts?.Dispose();
                    _pmdgCts = null;
                    _pmdgPauseEvent?.Dispose();
                    _pmdgPauseEvent = null;
                    // The label is rebuilt from the current selection count, as in the other
                    // multi-aircraft branches.
                    button.Content = $"更新选中的 {PMDGAircraftListView.SelectedItems.Count} 个机模";
                    button.IsEnabled = true;
                }
            }
        }
    }
}
