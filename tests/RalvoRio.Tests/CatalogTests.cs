using System.Text;
using System.Text.Json;
using App1;
using Xunit;

/// <summary>
/// J21: the catalogue (latest.json), the product manifests and the FSS manifest, read into the data
/// the cycle and revision pickers show. The pickers themselves only fill ComboBoxes (WinUI), so the
/// tests stop at the data step.
/// </summary>
public class CatalogTests
{
    static readonly JsonSerializerOptions Options = Win.Get<JsonSerializerOptions>(null, "JsonLowerCaseOptions");

    const string LatestJson = """
        { "schema": 1,
          "Products": { "ini": { "Current": { "cycle": "2403", "rev": 2 },
                                 "manifest_url": "https://dl.navdata.example/navdata_sep/ini/manifest.json" } },
          "update_notes": { "title": "AIRAC 2403", "date": "2024-03-21", "changes": [ "A350", "A340" ] },
          "cover_image": "https://dl.navdata.example/navdata_sep/cover.jpg" }
        """;

    const string IniManifestJson = """
        { "schema": 1, "product": "ini", "current": { "cycle": "2403", "rev": 2 },
          "releases": {
            "2402": { "cycle": "2402", "revisions": [ { "rev": 1, "file": { "version": "2402.1", "url": "u1", "size": 1 } } ] },
            "2403": { "cycle": "2403", "revisions": [
                { "rev": 1, "file": { "version": "2403.1", "url": "u2", "size": 5767168 } },
                { "rev": 2, "file": { "Version": "2403.2", "URL": "u3", "size": 7, "sha256": "ab",
                                      "volumes": [ { "index": 0, "name": "p.z01", "size": 4 } ] } } ] } } }
        """;

    const string FssManifestJson = """
        { "schema": 1, "product": "fss", "current": { "cycle": "2403", "rev": "2" },
          "cycles": { "2403": { "revisions": [
              { "rev": "9",   "url": "files/9.vfs",   "size": 10 },
              { "rev": "002", "url": "files/2.vfs",   "size": 1572864, "sha256": "cd" },
              { "rev": "10",  "url": "files/10.vfs",  "size": 12 } ] } } }
        """;

    [Fact]
    public async Task Manifests_ReadIntoCycleAndRevisionData()
    {
        var latest = JsonSerializer.Deserialize<RootLatest>(LatestJson, Options);
        Assert.Equal("2403", latest.products["ini"].current.cycle);
        Assert.Equal(2, latest.products["ini"].current.rev);
        Assert.EndsWith("/ini/manifest.json", latest.products["ini"].manifest_url);
        Assert.Equal(new[] { "A350", "A340" }, latest.update_notes.changes);

        var ini = JsonSerializer.Deserialize<ProductManifest>(IniManifestJson, Options);
        Assert.Equal(new[] { "2402", "2403" }, ini.releases.Keys.OrderBy(k => k));
        var rev2 = ini.releases[ini.current.cycle].revisions.Single(r => r.rev == ini.current.rev).file;
        Assert.Equal(("2403.2", "u3", 7L, "p.z01"), (rev2.version, rev2.url, rev2.size, rev2.volumes[0].name));

        // FetchAllManifestsAsync: fetch (cache-busting "?t=") and parse the FSS manifest the program's way.
        using var server = new LocalServer();
        server.Files["/fss/manifest.json"] = Encoding.UTF8.GetBytes(FssManifestJson);
        var w = Win.New();
        Assert.Equal("", Win.Call<string>(w, "FssLatestVersionKey")); // no manifest yet: nothing is outdated
        var json = await Win.CallAsync<string>(w, "FetchWithFallbackAsync", server.BaseUrl + "fss/manifest.json", null);
        var fss = JsonSerializer.Deserialize<FssManifest>(json, Options);
        Win.Set(w, "fssManifest", fss);

        // The installed-vs-latest key pads the manifest's "2" to the revisions' "002".
        Assert.Equal("2403002", Win.Call<string>(w, "FssLatestVersionKey"));
    }
}
