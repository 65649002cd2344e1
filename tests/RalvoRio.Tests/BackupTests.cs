/*
 * Checks the window's backup and restore steps against real files in temp folders, calling
 * MainWindow members by name through Win. Each archive test writes source files, runs a backup,
 * then inspects where the zip lands, its entries and what its name gives the restore page; the
 * restore tests extract or sync and compare contents. ProgramData uses a Harmony prefix on
 * Environment.GetFolderPath so that, inside ProgramData.Run and only in that async flow,
 * CommonApplicationData points at the test's folder.
 */
using System.IO.Compression;
using System.Reflection;
using HarmonyLib;
using RalvoRio;
using Xunit;

/// <summary>
/// %ProgramData% is /usr/share on Linux; SyncFenixNavCache writes there. For the calling test only,
/// Environment.GetFolderPath(CommonApplicationData) points into a temp folder.
/// </summary>
static class ProgramData
{
    /// <summary>
    /// AsyncLocal confines the redirect to the flow that called Run, so tests running in parallel
    /// still see the real folder.
    /// </summary>
    static readonly AsyncLocal<string> Dir = new();

    /// <summary>
    /// Runs once, on first use, and patches only the one-argument overload for the rest of the
    /// process; Redirect is looked up as non-public static, so making it public would make the
    /// lookup return null.
    /// </summary>
    static ProgramData() => new Harmony("ralvorio.tests.programdata").Patch(
        typeof(Environment).GetMethod(nameof(Environment.GetFolderPath), new[] { typeof(Environment.SpecialFolder) }),
        prefix: new HarmonyMethod(typeof(ProgramData).GetMethod(nameof(Redirect), BindingFlags.Static | BindingFlags.NonPublic)));

    public static void Run(string dir, Action work)
    {
        Dir.Value = dir;
        // The finally clears the folder even when work throws, so later calls in the same flow get
        // the real path again.
        try { work(); } finally { Dir.Value = null; }
    }

    /// <summary>
    /// Returning true lets the real method run for any other folder or when no redirect is set;
    /// returning false skips it and Harmony returns __result, a parameter name Harmony requires.
    /// </summary>
    static bool Redirect(Environment.SpecialFolder folder, ref string __result)
    {
        if (folder != Environment.SpecialFolder.CommonApplicationData || Dir.Value == null) return true;
        __result = Dir.Value;
        return false;
    }
}

/// <summary>
/// J42 backups before an install, J43 the restore page's reading of backup names and restore's
/// extraction and cache sync, J44 backup management. The handlers (ShowRestorePage,
/// RestoreConfirm_Click, RefreshBackupManage) build WinUI rows, so the tests run the steps they call.
/// </summary>
public class BackupTests
{
    /// <summary>
    /// nav and cache default to empty, which gives an aircraft with no NavDataPath or
    /// CacheDataPath.
    /// </summary>
    static MainWindow.PmdgAircraftModel Aircraft(string folder, string display, string nav = "", string cache = "") =>
        new() { FolderName = folder, DisplayName = display, NavDataPath = nav, CacheDataPath = cache };

    static string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts)).FullName;

    /// <summary>
    /// Names are normalized to '/' and sorted, so assertions ignore the separator and the archive
    /// order.
    /// </summary>
    static string[] Entries(string zip)
    {
        using var z = ZipFile.OpenRead(zip);
        return z.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n).ToArray();
    }

    [Fact]
    public async Task FssBackup_IsNamedForTheRestorePage_AndRestoresCommunityAndCache()
    {
        string root = Win.TempDir("fss-backup");
        const string folder = "fss-aircraft-e19x";
        string cache = Dir(root, "work");
        File.WriteAllText(Path.Combine(cache, "navdata.vfs"), "vfs-2402");
        var w = Win.New();
        Win.Call(w, "BackupFssAircrafts", new List<MainWindow.PmdgAircraftModel> { Aircraft(folder, "[2024] E19X", cache: cache) }, "2024", root);
        // Changing the cache after the backup lets the final check prove that restore brings back
        // the archived "vfs-2402", not the current file.
        File.WriteAllText(Path.Combine(cache, "navdata.vfs"), "vfs-2403");

        string zip = Directory.GetFiles(Path.Combine(root, "backup", "fss"), "*.zip", SearchOption.AllDirectories).Single();
        Assert.Equal(new[] { "navdata.vfs" }, Entries(zip));
        // ShowRestorePage / RestoreConfirm_Click: folder from the name, sim year from the grandparent folder.
        string named = Win.Static<string>("FssFolderFromBackupName", Path.GetFileNameWithoutExtension(zip));
        Assert.Equal(folder, named);
        Assert.Equal("E19X", Win.Static<string>("FolderDisplayName", named));
        Assert.Equal("2024", new DirectoryInfo(Path.GetDirectoryName(zip)!).Parent!.Name);

        string temp = Path.Combine(root, "fss_restore");
        await (Task)Win.Call(w, "ExtractZipAsync", zip, temp, false);
        string nav = Path.Combine(root, "Community", folder, "fss-wasm-data", "navdata.vfs");
        // The extracted file goes to the Community nav path and to the cache, so both must read
        // the archived text.
        Win.Static("InstallFssNavData", Path.Combine(temp, "navdata.vfs"), Aircraft(folder, "E19X", nav, cache));
        Assert.Equal(("vfs-2402", "vfs-2402"), (File.ReadAllText(nav), File.ReadAllText(Path.Combine(cache, "navdata.vfs"))));
    }

    [Fact]
    public void AircraftBackups_AreFiledByVendorSimYearAndFolder()
    {
        string root = Win.TempDir("aircraft-backup");
        string iniCache = Dir(root, "ini-work");
        File.WriteAllText(Path.Combine(iniCache, "db.s3db"), "db");
        File.WriteAllText(Path.Combine(iniCache, "cycle.json"), "{}");
        var w = Win.New();
        Win.Call(w, "BackupIniAircrafts", new List<MainWindow.PmdgAircraftModel> { Aircraft("inibuilds-aircraft-a350", "[2024] A350", cache: iniCache) }, root);

        // The call passes no year, so the 2024 folder comes from the "[2024]" prefix of the
        // display name.
        string zip = Directory.GetFiles(Path.Combine(root, "backup", "ini", "2024", "a350")).Single();
        Assert.Equal(new[] { "cycle.json", "db.s3db" }, Entries(zip));
        // RestoreConfirm_Click reads the aircraft folder from the second '_' field.
        Assert.Equal("inibuilds-aircraft-a350", Path.GetFileNameWithoutExtension(zip).Split('_')[1]);

        // BlueBird: an empty cache folder falls back to the Community NavigationData folder.
        string bbNav = Dir(root, "bb", "Data", "NavigationData");
        File.WriteAllText(Path.Combine(bbNav, "db.s3db"), "bb");
        // The cache folder passed is empty, so the archived db.s3db must come from NavigationData;
        // the 2020 folder again comes from the display name.
        Win.Call(w, "BackupBlueBirdData", root, new List<MainWindow.PmdgAircraftModel> { Aircraft("bluebirdsim-aircraft-757-200", "[2020] 757", bbNav, Dir(root, "bb-work")) });
        zip = Directory.GetFiles(Path.Combine(root, "backup", "bluebird", "2020")).Single();
        Assert.StartsWith("bluebird_bluebirdsim-aircraft-757-200_", Path.GetFileName(zip));
        Assert.Equal(new[] { "db.s3db" }, Entries(zip));
    }

    [Fact]
    public void FenixBackup_ZipsOnlyItsDataFiles()
    {
        string root = Win.TempDir("fenix-backup");
        string install = Dir(root, "DefaultData");
        // other.db3 must stay out: only nd.db3 and cycle.json belong in the archive.
        foreach (var f in new[] { "nd.db3", "cycle.json", "other.db3" }) File.WriteAllText(Path.Combine(install, f), f);
        Win.Call(Win.New(), "BackupFenixData", install, root);

        string zip = Directory.GetFiles(Path.Combine(root, "backup", "fenix")).Single();
        // The archive sits directly in backup/fenix, with no year folder, and is named with an
        // 8-digit and a 6-digit stamp.
        Assert.Matches(@"^fenix_backup_\d{8}_\d{6}\.zip$", Path.GetFileName(zip));
        Assert.Equal(new[] { "cycle.json", "nd.db3" }, Entries(zip));
    }

    [Fact]
    public void Restore_SyncsTheSimAndFenixCaches()
    {
        string root = Win.TempDir("restore-sync");
        // Aerosoft CRJ: the cache is emptied, then mirrors the restored folder, subfolders included.
        string restored = Dir(root, "Community", "aerosoft-crj", "Data", "NavData");
        File.WriteAllText(Path.Combine(Dir(restored, "sub"), "b.dat"), "b");
        File.WriteAllText(Path.Combine(restored, "a.dat"), "a");
        string cache = Dir(root, "work", "Data", "NavData");
        File.WriteAllText(Path.Combine(Dir(cache, "old"), "x.dat"), "x");
        File.WriteAllText(Path.Combine(cache, "stale.dat"), "s");
        // Clearing first removes old/x.dat and stale.dat; the copy then recreates sub/, so the
        // cache mirrors the restored tree.
        Win.Static("ClearDirectoryContents", cache);
        Win.Static("CopyDirectoryContents", restored, cache);
        Assert.Equal(new[] { "a.dat", "sub/b.dat" },
            Directory.GetFiles(cache, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(cache, f)).OrderBy(f => f));

        // Fenix: nd.db3 becomes the only database, imported.db3, in ProgramData\Fenix\Navdata.
        string install = Dir(root, "DefaultData");
        File.WriteAllText(Path.Combine(install, "nd.db3"), "2403");
        File.WriteAllText(Path.Combine(install, "cycle.json"), "{\"cycle\":\"2403\"}");
        string fenixCache = Dir(root, "ProgramData", "Fenix", "Navdata");
        foreach (var f in new[] { "imported.db3", "navdata-2401.db3" }) File.WriteAllText(Path.Combine(fenixCache, f), "2401");
        // With the redirect, the sync overwrites imported.db3 with nd.db3's contents, copies
        // cycle.json and deletes navdata-2401.db3.
        ProgramData.Run(Path.Combine(root, "ProgramData"), () => Win.Call(Win.New(), "SyncFenixNavCache", install));
        Assert.Equal(new[] { "cycle.json", "imported.db3" }, Directory.GetFiles(fenixCache).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal("2403", File.ReadAllText(Path.Combine(fenixCache, "imported.db3")));
    }

    [Fact]
    public void BackupManage_SizesAndDeletesAVendorsBackups()
    {
        // This uses the real WritableDir, so files left in backup/tfdi would change the totals.
        string vendor = Path.Combine(Win.Get<string>(null, "WritableDir"), "backup", "tfdi");
        File.WriteAllBytes(Path.Combine(Dir(vendor, "2024", "md11"), "a.zip"), new byte[10]);
        File.WriteAllBytes(Path.Combine(Dir(vendor, "2020", "md11"), "b.zip"), new byte[20]);
        var w = Win.New();
        Assert.Equal(30L, Win.Call<long>(w, "GetDirTotalBytes", vendor));

        // The object array returns the by-reference second parameter: afterwards args[1] is 2, and
        // the vendor folder remains but is empty.
        var args = new object[] { "Tfdi", 0 };
        Assert.True((bool)Win.Call(w, "DeleteVendorBackups", args));
        Assert.Equal(2, args[1]);
        Assert.Empty(Directory.GetFileSystemEntries(vendor));
    }

    [Fact]
    public void BackupAndRestore_EmptyMissingOrMalformedInput()
    {
        string root = Win.TempDir("backup-edges");
        var w = Win.New();
        foreach (var path in new[] { "", null, Path.Combine(root, "missing") })
            Assert.Equal(0L, Win.Call<long>(w, "GetDirTotalBytes", path));
        // An unknown vendor still succeeds, and its count is overwritten from -1 to 0.
        var args = new object[] { "NoSuchVendor", -1 };
        Assert.True((bool)Win.Call(w, "DeleteVendorBackups", args));
        Assert.Equal(0, args[1]);
        Win.Static("ClearDirectoryContents", Path.Combine(root, "missing"));

        // Names the FSS restore cannot place: too few fields, another vendor, an unknown folder.
        foreach (var name in new[] { "fss_20240131_142507", "bluebird_fss-aircraft-e19x_20240131_142507", "fss_fss-aircraft-a320_20240131_142507" })
            Assert.Equal("", Win.Static<string>("FssFolderFromBackupName", name));

        // Nothing to back up writes no archive; an aircraft without paths gets nothing installed.
        Win.Call(w, "BackupFenixData", Dir(root, "empty"), root);
        // An aircraft with no cache path gives no archive, so no zip exists anywhere under root.
        Win.Call(w, "BackupFssAircrafts", new List<MainWindow.PmdgAircraftModel> { Aircraft("fss-aircraft-e17x", "[2020] E17X") }, "2020", root);
        Assert.Empty(Directory.GetFiles(root, "*.zip", SearchOption.AllDirectories));
        File.WriteAllText(Path.Combine(root, "navdata.vfs"), "v");
        // With neither path set, InstallFssNavData writes nothing, leaving the source navdata.vfs
        // as the only file.
        Win.Static("InstallFssNavData", Path.Combine(root, "navdata.vfs"), Aircraft("fss-aircraft-e17x", "E17X"));
        Assert.Single(Directory.GetFiles(root, "*", SearchOption.AllDirectories));
    }
}
