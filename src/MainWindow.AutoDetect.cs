/*
 * Finds install folders and pushes them into the window's path boxes, version tabs and scan
 * routines. AutoDetectFolders handles one add-on page per section. Each section reads the
 * simulator's UserCfg.opt files through FindPathInOpts, stores the result in that page's 2020 and
 * 2024 fields along with a store flag, then picks a tab and hands the chosen path to that page's
 * scanner. Fields that already hold a value are left alone, so detection only fills gaps.
 * FindFenixPath walks fixed drives, FindStorePackageRoot derives a package folder from the same
 * opt location, and PickFolderAsync runs the shell folder browser off the UI thread so the user
 * can pick a folder by hand.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI; 
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.IO;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Json;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Windows.UI.ViewManagement;
using Windows.Storage;

namespace RalvoRio
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Runs every page's detection one after another. It must run where the window's controls
        /// can be touched, because it sets Text and IsChecked directly. Sections are independent:
        /// each fills only its own fields. For every section except FSL, a failed lookup leaves an
        /// empty string, never null, because each FindPathInOpts result is coalesced with ?? "".
        /// Later sections therefore test with IsNullOrEmpty.
        /// </summary>
        private void AutoDetectFolders()
        {
            // Detection for this box runs only when the box is empty, so a path that was typed or
            // restored is never overwritten. The version label is refreshed only when a folder was
            // actually found.
            if (string.IsNullOrEmpty(FenixPath.Text))
            {
                string fxDetected = FindFenixPath();
                if (fxDetected != null) { FenixPath.Text = fxDetected; AddLog($"成功检测到 Fenix 路径: {fxDetected}"); UpdateFenixCurrentVersion(fxDetected); }
            }

            // Roaming and local AppData roots. Every section below uses them to build the two
            // candidate UserCfg.opt locations for each simulator build.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Same fill-only-if-empty rule as above, with FindFenixV3Root supplying the folder and
            // UpdateFenixV3CurrentVersion refreshing its version label.
            if (string.IsNullOrEmpty(FenixV3Path.Text))
            {
                string fx3Detected = FindFenixV3Root();
                if (fx3Detected != null) { FenixV3Path.Text = fx3Detected; AddLog($"成功检测到 Fenix V3 安装目录: {fx3Detected}"); UpdateFenixV3CurrentVersion(fx3Detected); }
            }

            // The opt file in the package folder under LocalAppData is tried first, and the
            // roaming opt only as a fallback, so when both resolve the package-folder result wins.
            // Each call passes a one-element array so the store flag can record which source
            // succeeded.
            if (string.IsNullOrEmpty(pmdgPath2020))
            {
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                pmdgPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                // isPmdg2020Store is true only when the first lookup succeeded. The fallback
                // branch resets it to false, and it also stays false when neither file yields a
                // folder.
                isPmdg2020Store = !string.IsNullOrEmpty(pmdgPath2020);
                if (string.IsNullOrEmpty(pmdgPath2020))
                {
                    pmdgPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? "";
                    isPmdg2020Store = false;
                }
                if (!string.IsNullOrEmpty(pmdgPath2020)) { AddLog($"成功检测到 MSFS 2020 ({(isPmdg2020Store ? "MS Store" : "Steam")}) Community 路径: {pmdgPath2020}"); }
            }

            // Same two-step lookup for the 2024 build, using its own pair of opt locations and its
            // own flag.
            if (string.IsNullOrEmpty(pmdgPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                pmdgPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                isPmdg2024Store = !string.IsNullOrEmpty(pmdgPath2024);
                if (string.IsNullOrEmpty(pmdgPath2024))
                {
                    pmdgPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? "";
                    isPmdg2024Store = false;
                }
                if (!string.IsNullOrEmpty(pmdgPath2024)) { AddLog($"成功检测到 MSFS 2024 ({(isPmdg2024Store ? "MS Store" : "Steam")}) Community 路径: {pmdgPath2024}"); }
            }

            // Tab choice: when exactly one build was found, its tab is checked. When both or
            // neither were found, the tabs keep whatever state they already had. If either tab
            // control is null, the tab and text update is skipped, but the fields keep the
            // detected values.
            if (TabPMDG2020 != null && TabPMDG2024 != null)
            {
                // Example: pmdgPath2020 is "" and pmdgPath2024 is "D:\Sim\Community", so the 2024
                // tab is checked and the 2020 branch is not reached.
                if (string.IsNullOrEmpty(pmdgPath2020) && !string.IsNullOrEmpty(pmdgPath2024)) TabPMDG2024.IsChecked = true;
                else if (!string.IsNullOrEmpty(pmdgPath2020) && string.IsNullOrEmpty(pmdgPath2024)) TabPMDG2020.IsChecked = true;

                if (PMDGCurrentPath != null)
                {
                    // The path is read from whichever tab is checked now. An unchecked 2020 tab
                    // always selects the 2024 field, even when that field is empty.
                    bool is2020 = TabPMDG2020.IsChecked == true;
                    string autoPath = is2020 ? pmdgPath2020 : pmdgPath2024;
                    PMDGCurrentPath.Text = autoPath;
                    // The scan is called even with an empty string when the selected build was not
                    // found.
                    ScanPmdgAircrafts(autoPath);
                }
            }

                // The ini page repeats the same lookups against the same opt files. It normally
                // ends up with the same folders as the pmdg page, but stores them in its own
                // fields and flags.
                if (string.IsNullOrEmpty(iniPath2020))
            {
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                iniPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                isIni2020Store = !string.IsNullOrEmpty(iniPath2020);
                if (string.IsNullOrEmpty(iniPath2020)) { iniPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? ""; isIni2020Store = false; }
                if (!string.IsNullOrEmpty(iniPath2020)) { AddLog($"成功检测到 MSFS 2020 ({(isIni2020Store ? "MS Store" : "Steam")}) Community 路径 (ini): {iniPath2020}"); }
            }

            if (string.IsNullOrEmpty(iniPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                iniPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                isIni2024Store = !string.IsNullOrEmpty(iniPath2024);
                if (string.IsNullOrEmpty(iniPath2024)) { iniPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? ""; isIni2024Store = false; }
                if (!string.IsNullOrEmpty(iniPath2024)) { AddLog($"成功检测到 MSFS 2024 ({(isIni2024Store ? "MS Store" : "Steam")}) Community 路径 (ini): {iniPath2024}"); }
            }

            // Same one-found tab rule and scan hand-off as the pmdg page, feeding IniCurrentPath
            // and ScanIniAircrafts.
            if (TabIni2020 != null && TabIni2024 != null)
            {
                if (string.IsNullOrEmpty(iniPath2020) && !string.IsNullOrEmpty(iniPath2024)) TabIni2024.IsChecked = true;
                else if (!string.IsNullOrEmpty(iniPath2020) && string.IsNullOrEmpty(iniPath2024)) TabIni2020.IsChecked = true;

                if (IniCurrentPath != null)
                {
                    bool is2020 = TabIni2020.IsChecked == true;
                    string autoPath = is2020 ? iniPath2020 : iniPath2024;
                    IniCurrentPath.Text = autoPath;
                    ScanIniAircrafts(autoPath);
                }
            }

            // ---- BlueBird 自动检测 ----
            if (string.IsNullOrEmpty(blueBirdPath2020))
            {
                // Unlike the other pages, this one keeps no store flag and writes no log line. It
                // only fills the two path fields, still trying the package-folder opt before the
                // roaming one.
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                blueBirdPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                if (string.IsNullOrEmpty(blueBirdPath2020))
                    blueBirdPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? "";
            }
            if (string.IsNullOrEmpty(blueBirdPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                blueBirdPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                if (string.IsNullOrEmpty(blueBirdPath2024))
                    blueBirdPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? "";
            }
            // Same one-found tab rule as above, then BlueBirdCurrentPath is filled and scanned
            // from the checked tab's field.
            if (TabBlueBird2020 != null && TabBlueBird2024 != null)
            {
                if (string.IsNullOrEmpty(blueBirdPath2020) && !string.IsNullOrEmpty(blueBirdPath2024)) TabBlueBird2024.IsChecked = true;
                else if (!string.IsNullOrEmpty(blueBirdPath2020) && string.IsNullOrEmpty(blueBirdPath2024)) TabBlueBird2020.IsChecked = true;

                if (BlueBirdCurrentPath != null)
                {
                    bool is2020 = TabBlueBird2020.IsChecked == true;
                    string autoPath = is2020 ? blueBirdPath2020 : blueBirdPath2024;
                    BlueBirdCurrentPath.Text = autoPath;
                    ScanBlueBirdAircrafts(autoPath);
                }
            }

            // ---- Aerosoft 自动检测 ----
            if (string.IsNullOrEmpty(aerosoftPath2020))
            {
                // Same store-first lookup. The log line here omits the store label even though the
                // flag is set.
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                aerosoftPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                isAerosoft2020Store = !string.IsNullOrEmpty(aerosoftPath2020);
                if (string.IsNullOrEmpty(aerosoftPath2020))
                {
                    aerosoftPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? "";
                    isAerosoft2020Store = false;
                }
                if (!string.IsNullOrEmpty(aerosoftPath2020))
                {
                    AddLog($"成功检测到 MSFS 2020 Community 路径 (aerosoft): {aerosoftPath2020}");
                }
            }
            if (string.IsNullOrEmpty(aerosoftPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                aerosoftPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                isAerosoft2024Store = !string.IsNullOrEmpty(aerosoftPath2024);
                if (string.IsNullOrEmpty(aerosoftPath2024))
                {
                    aerosoftPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? "";
                    isAerosoft2024Store = false;
                }
                if (!string.IsNullOrEmpty(aerosoftPath2024))
                {
                    AddLog($"成功检测到 MSFS 2024 Community 路径 (aerosoft): {aerosoftPath2024}");
                }
            }
            if (TabAerosoft2020 != null && TabAerosoft2024 != null)
            {
                if (string.IsNullOrEmpty(aerosoftPath2020) && !string.IsNullOrEmpty(aerosoftPath2024))
                    TabAerosoft2024.IsChecked = true;
                else if (!string.IsNullOrEmpty(aerosoftPath2020) && string.IsNullOrEmpty(aerosoftPath2024))
                    TabAerosoft2020.IsChecked = true;

                // Same one-found tab rule, applied to the main aerosoft tabs before AerosoftPath
                // is filled.
                if (AerosoftPath != null)
                {
                    bool is2020 = TabAerosoft2020.IsChecked == true;
                    string autoPath = is2020 ? aerosoftPath2020 : aerosoftPath2024;
                    AerosoftPath.Text = autoPath;
                    // This page refreshes all of its scans from the one chosen path, rather than
                    // running a single aircraft scan.
                    RefreshAerosoftAllScans(autoPath);
                }

                // The CRJ box shares the aerosoft fields but has its own tab pair. It is only ever
                // forced to the 2024 tab, never to 2020, and no scan runs for it here.
                if (AerosoftCrjPath != null)  // 填充CRJ页路径
                {
                    // 2020没装就强制切2024
                    if (string.IsNullOrEmpty(aerosoftPath2020) && !string.IsNullOrEmpty(aerosoftPath2024))
                    {
                        TabAerosoftCrj2024.IsChecked = true;
                    }
                    // If the condition above did not apply, the CRJ tabs keep their prior state
                    // and the path follows whichever is checked.
                    bool is2020 = TabAerosoftCrj2020.IsChecked == true;
                    string autoPath = is2020 ? aerosoftPath2020 : aerosoftPath2024;
                    AerosoftCrjPath.Text = autoPath;
                }
            }

            // ---- FYCYC 自动检测（首次启动：2020 无则 2024）----
            if (string.IsNullOrEmpty(fycycPath2020))
            {
                // Same store-first lookup, flag handling and logging for the fycyc page.
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                fycycPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                isFycyc2020Store = !string.IsNullOrEmpty(fycycPath2020);
                if (string.IsNullOrEmpty(fycycPath2020))
                {
                    fycycPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? "";
                    isFycyc2020Store = false;
                }
                if (!string.IsNullOrEmpty(fycycPath2020)) { AddLog($"成功检测到 MSFS 2020 Community 路径 (fycyc): {fycycPath2020}"); }
            }
            if (string.IsNullOrEmpty(fycycPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                fycycPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                isFycyc2024Store = !string.IsNullOrEmpty(fycycPath2024);
                if (string.IsNullOrEmpty(fycycPath2024))
                {
                    fycycPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? "";
                    isFycyc2024Store = false;
                }
                if (!string.IsNullOrEmpty(fycycPath2024)) { AddLog($"成功检测到 MSFS 2024 Community 路径 (fycyc): {fycycPath2024}"); }
            }

            // Same one-found tab rule, then FYCYCPath is filled and ScanFycycAircrafts runs on the
            // checked tab's path.
            if (TabFycyc2020 != null && TabFycyc2024 != null)
            {
                if (string.IsNullOrEmpty(fycycPath2020) && !string.IsNullOrEmpty(fycycPath2024)) TabFycyc2024.IsChecked = true;
                else if (!string.IsNullOrEmpty(fycycPath2020) && string.IsNullOrEmpty(fycycPath2024)) TabFycyc2020.IsChecked = true;

                if (FYCYCPath != null)
                {
                    bool is2020 = TabFycyc2020.IsChecked == true;
                    string autoPath = is2020 ? fycycPath2020 : fycycPath2024;
                    FYCYCPath.Text = autoPath;
                    ScanFycycAircrafts(autoPath);
                }
            }

            // Same lookup for the css page, written in compact form.
            if (string.IsNullOrEmpty(cssPath2020))
            {
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                cssPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                isCss2020Store = !string.IsNullOrEmpty(cssPath2020);
                if (string.IsNullOrEmpty(cssPath2020)) { cssPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? ""; isCss2020Store = false; }
                if (!string.IsNullOrEmpty(cssPath2020)) { AddLog($"成功检测到 MSFS 2020 Community 路径 (css): {cssPath2020}"); }
            }

            if (string.IsNullOrEmpty(cssPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                cssPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                isCss2024Store = !string.IsNullOrEmpty(cssPath2024);
                if (string.IsNullOrEmpty(cssPath2024)) { cssPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? ""; isCss2024Store = false; }
                if (!string.IsNullOrEmpty(cssPath2024)) { AddLog($"成功检测到 MSFS 2024 Community 路径 (css): {cssPath2024}"); }
            }

            if (TabCss2020 != null && TabCss2024 != null)
            {
                // Here tab selection is delegated to SelectCssActiveTab instead of the inline
                // one-found rule used by the other pages. The path is then read from whichever tab
                // that call left checked.
                SelectCssActiveTab();
                if (CSSPath != null)
                {
                    bool isCss2020 = TabCss2020.IsChecked == true;
                    string autoPath = isCss2020 ? cssPath2020 : cssPath2024;
                    CSSPath.Text = autoPath;
                    // ScanCssInstallStatus receives the checked tab's path, which is empty when
                    // that build was not found.
                    ScanCssInstallStatus(autoPath);
                }
            }

            // ---- IFLY 33-40 自动检测 ----
            if (string.IsNullOrEmpty(iflyPath2020))
            {
                // Same store-first lookup and logging for the ifly page.
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                iflyPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                isIfly2020Store = !string.IsNullOrEmpty(iflyPath2020);
                if (string.IsNullOrEmpty(iflyPath2020))
                {
                    iflyPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? "";
                    isIfly2020Store = false;
                }
                if (!string.IsNullOrEmpty(iflyPath2020))
                {
                    AddLog($"成功检测到 MSFS 2020 Community 路径 (ifly): {iflyPath2020}");
                }
            }
            if (string.IsNullOrEmpty(iflyPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                iflyPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                isIfly2024Store = !string.IsNullOrEmpty(iflyPath2024);
                if (string.IsNullOrEmpty(iflyPath2024))
                {
                    iflyPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? "";
                    isIfly2024Store = false;
                }
                if (!string.IsNullOrEmpty(iflyPath2024))
                {
                    AddLog($"成功检测到 MSFS 2024 Community 路径 (ifly): {iflyPath2024}");
                }
            }
            // Same one-found tab rule before IflyPath is filled and scanned.
            if (TabIfly2020 != null && TabIfly2024 != null)
            {
                if (string.IsNullOrEmpty(iflyPath2020) && !string.IsNullOrEmpty(iflyPath2024))
                    TabIfly2024.IsChecked = true;
                else if (!string.IsNullOrEmpty(iflyPath2020) && string.IsNullOrEmpty(iflyPath2024))
                    TabIfly2020.IsChecked = true;

                if (IflyPath != null)
                {
                    bool is2020 = TabIfly2020.IsChecked == true;
                    string autoPath = is2020 ? iflyPath2020 : iflyPath2024;
                    IflyPath.Text = autoPath;
                    ScanIflyAircrafts(autoPath);
                }
            }

            // ---- TFDi MD-11 自动检测 ----
            if (string.IsNullOrEmpty(tfdiPath2020))
            {
                // Same store-first lookup and logging for the tfdi page.
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                tfdiPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                isTfdi2020Store = !string.IsNullOrEmpty(tfdiPath2020);
                if (string.IsNullOrEmpty(tfdiPath2020))
                {
                    tfdiPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? "";
                    isTfdi2020Store = false;
                }
                if (!string.IsNullOrEmpty(tfdiPath2020))
                {
                    AddLog($"成功检测到 MSFS 2020 Community 路径 (tfdi): {tfdiPath2020}");
                }
            }
            if (string.IsNullOrEmpty(tfdiPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                tfdiPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                isTfdi2024Store = !string.IsNullOrEmpty(tfdiPath2024);
                if (string.IsNullOrEmpty(tfdiPath2024))
                {
                    tfdiPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? "";
                    isTfdi2024Store = false;
                }
                if (!string.IsNullOrEmpty(tfdiPath2024))
                {
                    AddLog($"成功检测到 MSFS 2024 Community 路径 (tfdi): {tfdiPath2024}");
                }
            }
            // Same one-found tab rule before TfdiPath is filled and scanned.
            if (TabTfdi2020 != null && TabTfdi2024 != null)
            {
                if (string.IsNullOrEmpty(tfdiPath2020) && !string.IsNullOrEmpty(tfdiPath2024))
                    TabTfdi2024.IsChecked = true;
                else if (!string.IsNullOrEmpty(tfdiPath2020) && string.IsNullOrEmpty(tfdiPath2024))
                    TabTfdi2020.IsChecked = true;

                if (TfdiPath != null)
                {
                    bool is2020 = TabTfdi2020.IsChecked == true;
                    string autoPath = is2020 ? tfdiPath2020 : tfdiPath2024;
                    TfdiPath.Text = autoPath;
                    ScanTfdiAircrafts(autoPath);
                }
            }

            // ---- FSL 自动检测 ----
            if (string.IsNullOrEmpty(fslPath2020))
            {
                // This section does not use the opt files. The candidate is a fixed NavData folder
                // under roaming AppData, and it is stored only in fslPath2020; no 2024 field is
                // touched.
                string fslNavData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FSLabs_NavData", "NavData");
                // The existence test is made on the parent FSLabs_NavData folder, so the NavData
                // path is accepted whenever that parent exists, whether or not NavData itself
                // does.
                if (System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(fslNavData) ?? ""))
                {
                    fslPath2020 = fslNavData;
                    AddLog($"成功检测到 FSL 数据目录: {fslNavData}");
                }
            }
            // There is no tab pair here. The box is filled and scanned whenever it exists,
            // including with an empty path, and fslPath2020 could still be null at this point if
            // it was never set.
            if (FslPath != null)
            {
                FslPath.Text = fslPath2020;
                ScanFslAircrafts(fslPath2020);
            }

            // ---- FSS 自动检测（首次启动：2020 无则 2024）----
            if (string.IsNullOrEmpty(fssPath2020))
            {
                // Same store-first lookup and logging for the fss page.
                string opt2020Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2020Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator\UserCfg.opt");
                fssPath2020 = FindPathInOpts(new[] { opt2020Ms }) ?? "";
                isFss2020Store = !string.IsNullOrEmpty(fssPath2020);
                if (string.IsNullOrEmpty(fssPath2020))
                {
                    fssPath2020 = FindPathInOpts(new[] { opt2020Std }) ?? "";
                    isFss2020Store = false;
                }
                if (!string.IsNullOrEmpty(fssPath2020)) { AddLog($"成功检测到 MSFS 2020 Community 路径 (fss): {fssPath2020}"); }
            }
            if (string.IsNullOrEmpty(fssPath2024))
            {
                string opt2024Ms = System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
                string opt2024Std = System.IO.Path.Combine(appData, @"Microsoft Flight Simulator 2024\UserCfg.opt");
                fssPath2024 = FindPathInOpts(new[] { opt2024Ms }) ?? "";
                isFss2024Store = !string.IsNullOrEmpty(fssPath2024);
                if (string.IsNullOrEmpty(fssPath2024))
                {
                    fssPath2024 = FindPathInOpts(new[] { opt2024Std }) ?? "";
                    isFss2024Store = false;
                }
                if (!string.IsNullOrEmpty(fssPath2024)) { AddLog($"成功检测到 MSFS 2024 Community 路径 (fss): {fssPath2024}"); }
            }

            // Same one-found tab rule before FssPath is filled and ScanFssAircrafts runs.
            if (TabFss2020 != null && TabFss2024 != null)
            {
                if (string.IsNullOrEmpty(fssPath2020) && !string.IsNullOrEmpty(fssPath2024)) TabFss2024.IsChecked = true;
                else if (!string.IsNullOrEmpty(fssPath2020) && string.IsNullOrEmpty(fssPath2024)) TabFss2020.IsChecked = true;

                if (FssPath != null)
                {
                    bool is2020 = TabFss2020.IsChecked == true;
                    string autoPath = is2020 ? fssPath2020 : fssPath2024;
                    FssPath.Text = autoPath;
                    ScanFssAircrafts(autoPath);
                }
            }
        }

        /// <summary>
        /// Reads each given opt file in order and returns the first Community folder that exists,
        /// or null if none does. Within a file, every line containing InstalledPackagesPath is
        /// tried, not just the first. A later matching line can therefore still succeed when an
        /// earlier one points to a folder that is missing.
        /// </summary>
        private string? FindPathInOpts(string[] optPaths)
        {
            foreach (var opt in optPaths)
            {
                // A missing file is skipped silently and the next path in the array is tried.
                if (File.Exists(opt))
                {
                    // Any read error, such as a locked or inaccessible file, is swallowed for this
                    // file only, and the loop moves on to the next path.
                    try
                    {
                        foreach (var line in File.ReadAllLines(opt))
                        {
                            if (line.Contains("InstalledPackagesPath"))
                            {
                                int firstQuote = line.IndexOf('"');
                                int lastQuote = line.LastIndexOf('"');
                                // The value is the text between the first and the last double
                                // quote on the line; a line with fewer than two quotes is skipped.
                                // Example: InstalledPackagesPath "D:\Sim Packages" gives D:\Sim
                                // Packages, which becomes D:\Sim Packages\Community.
                                if (firstQuote != -1 && lastQuote != -1 && lastQuote > firstQuote)
                                {
                                    string basePath = line.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
                                    string communityPath = System.IO.Path.Combine(basePath, "Community");
                                    // A candidate is returned only when its Community subfolder
                                    // exists on disk. Otherwise scanning continues with the
                                    // remaining lines.
                                    if (Directory.Exists(communityPath)) return communityPath;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            // Reached when no file exists, no file has a usable quoted line, or no candidate
            // Community folder exists.
            return null;
        }

        // 返回整个 Community 文件夹所在的根容器目录
        private static string? FindStorePackageRoot(bool isMsfs2024)
        {
            // Derives the folder from where the opt file lives and nothing else; the file's
            // InstalledPackagesPath value is never read.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string opt = isMsfs2024
                ? System.IO.Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt")
                : System.IO.Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt");
            // Returns null when the chosen build's opt file is not present under LocalAppData.
            if (!File.Exists(opt)) return null;
            // Two GetDirectoryName steps strip first the file name and then LocalCache. For
            // example, ...\Packages\<package>\LocalCache\UserCfg.opt becomes
            // ...\Packages\<package>.
            return System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(opt));
        }

        /// <summary>
        /// Shows the shell folder browser on a thread-pool thread and returns the chosen path, or
        /// null on cancel or failure. Callers can await it without blocking the UI thread.
        /// </summary>
        private Task<string?> PickFolderAsync()
        {
            // The window handle is taken before Task.Run so the dialog is owned by this window
            // even though it runs on another thread.
            IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            return Task.Run(() => {
                try {
                    // Only the owner, flags and title are set; every other field keeps its default
                    // of zero.
                    BROWSEINFO bi = new BROWSEINFO { hwndOwner = hwnd, ulFlags = 0x00000001, lpszTitle = "请选择目录"}; 
                    IntPtr pidl = SHBrowseForFolder(ref bi);
                    // A zero item-ID list means no folder was chosen, so null is returned without
                    // allocating anything.
                    if (pidl != IntPtr.Zero) {
                        // 520 bytes hold 260 UTF-16 characters, which is the buffer the path
                        // conversion writes into.
                        IntPtr path = System.Runtime.InteropServices.Marshal.AllocHGlobal(520);
                        if (SHGetPathFromIDList(pidl, path)) {
                            string? selectedPath = System.Runtime.InteropServices.Marshal.PtrToStringUni(path);
                            // On success, both the buffer and the item-ID list are released before
                            // the string is returned. The path is read out first, because it lives
                            // in the buffer being freed.
                            System.Runtime.InteropServices.Marshal.FreeHGlobal(path);
                            CoTaskMemFree(pidl);
                            return selectedPath;
                        }
                        // When the item cannot be turned into a file-system path, the same two
                        // releases happen and the method falls through to return null.
                        System.Runtime.InteropServices.Marshal.FreeHGlobal(path);
                        CoTaskMemFree(pidl); 
                    }
                    return null;
                } catch (Exception) {
                    // The toast is queued to the window's dispatcher because this code runs on a
                    // pool thread and UI work must happen on the UI thread. The task still
                    // completes with null.
                    DispatcherQueue.TryEnqueue(() => { ShowToast("浏览失败", "系统组件损坏，请手动在上方文本框粘贴路径", InfoBarSeverity.Error); });
                    return null;
                }
            }); 
        }

        /// <summary>
        /// Searches every fixed, ready drive in the order GetDrives returns them and stops at the
        /// first folder SearchForFenixDir reports. Removable, network and not-ready drives are
        /// skipped.
        /// </summary>
        private string? FindFenixPath()
        {
            var drives = DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    string root = drive.RootDirectory.FullName;
                    // Each drive's search starts at its root, and the first drive with a result
                    // wins, so later drives are never searched.
                    string? result = SearchForFenixDir(root, 0);
                    if (result != null) return result;
                }
            }
            // Null means no fixed drive produced a match, and the caller then leaves FenixPath
            // empty.
            return null;
        }
    }
}
