using System.Reflection;
using System.Text;
using System.Xml.Linq;
using RalvoRio;
using Xunit;

/// <summary>
/// J18/J15 the close-behaviour setting and J03 the manual update check. LoadSettings and
/// SaveCloseBehaviorSetting go through the Windows registry (absent here) and the combo boxes;
/// CheckUpdateButton_Click shows its verdict only in the window.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// CloseBehaviorCombo_SelectionChanged stores (CloseBehavior)Tag, LoadSettings clamps the stored
    /// number to 0–2 and reselects the item whose Tag equals it: each choice must name its member.
    /// </summary>
    [Fact]
    public void CloseBehaviorChoices_MapToTheStoredValues()
    {
        var type = typeof(MainWindow).GetNestedType("CloseBehavior", BindingFlags.NonPublic)!;
        Assert.Equal(new[] { 0, 1, 2 }, Enum.GetValuesAsUnderlyingType(type).Cast<int>());

        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var combo = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "MainWindow.xaml")).Descendants()
            .Single(e => (string)e.Attribute(x + "Name") == "CloseBehaviorCombo");
        var choices = combo.Elements().ToDictionary(e => (string)e.Attribute("Content"), e => Enum.GetName(type, int.Parse((string)e.Attribute("Tag"))));
        Assert.Equal(new Dictionary<string, string>
        {
            ["每次询问"] = "ShowPrompt",
            ["最小化到托盘"] = "MinimizeToTray",
            ["直接退出"] = "ExitDirectly",
        }, choices);
    }

    /// <summary>
    /// J03 NaipClient.FetchLatestVersionAsync against 127.0.0.1 (its two release URLs are pointed
    /// at the test server), then the dotted-version extraction both update handlers compare with.
    /// </summary>
    [Fact]
    public async Task UpdateCheck_ReadsTheLatestReleaseAndItsVersion()
    {
        Win.Set(null, "_appUpdateCacheDir", Win.TempDir("update-cache"));
        var client = typeof(MainWindow).GetNestedType("NaipClient", BindingFlags.NonPublic)!;
        var urls = (string[])client.GetField("UpdateManifestUrls", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var saved = (string[])urls.Clone();
        using var server = new LocalServer();
        server.Files["/api/releases/latest"] = Encoding.UTF8.GetBytes("""
            { "tag_name": "v2.10.3", "assets": [ { "name": "notes.txt", "browser_download_url": "n" },
                                                 { "name": "RalvoRio-Setup.EXE", "browser_download_url": "https://updates.example/s.exe" } ] }
            """);
        object result;
        try
        {
            urls[0] = server.BaseUrl + "update.json"; // 404: falls through to the releases API
            urls[1] = server.BaseUrl + "api/releases/latest";
            var call = (Task)client.GetMethod("FetchLatestVersionAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
            await call;
            result = call.GetType().GetProperty("Result")!.GetValue(call)!;
        }
        finally { saved.CopyTo(urls, 0); }

        object Field(string name) => result.GetType().GetProperty(name)!.GetValue(result)!;
        Assert.Equal((true, "2.10.3", "https://updates.example/s.exe"), ((bool)Field("ok"), (string)Field("latest_version"), (string)Field("installer_url")));

        var extractors = typeof(MainWindow).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.Name.Contains("ExtractPureVersion")).ToList();
        Assert.Equal(2, extractors.Count);
        foreach (var extract in extractors)
            Assert.Equal(new[] { "2.10.3", "1.5", "1.2.3.4", "0.0.0" },
                new[] { "2.10.3", "v1.5", "1.2.3.4.5", "beta" }.Select(v => (string)extract.Invoke(null, new object[] { v })!));
    }
}
