using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RalvoRio;

// Tests point process-wide folders (XDG_*) at their own data, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches MainWindow without a window: an uninitialized instance runs every method that touches
/// no WinUI object, and reflection reaches the private members the jobs are made of.
/// </summary>
static class Win
{
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>The program's writable folder (%LOCALAPPDATA%\RalvoRio) points into a temp folder.</summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "ralvorio-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void PointDataHome()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        InertBrushes();
    }

    /// <summary>
    /// The window-less instance has no window system behind it. The aircraft rows colour their
    /// version with a SolidColorBrush from Microsoft.UI.Colors: here the colour getters give a plain
    /// Color and the brush constructors do nothing, so the rows' text and paths can be checked.
    /// The work the jobs hand to the UI thread (progress, status text) is dropped, and AddLog
    /// keeps only its update.log line.
    /// </summary>
    static void InertBrushes()
    {
        var harmony = new Harmony("ralvorio.tests");
        HarmonyMethod Prefix(string name) => new(typeof(Win).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        foreach (var ctor in typeof(Microsoft.UI.Xaml.Media.SolidColorBrush).GetConstructors())
            harmony.Patch(ctor, prefix: Prefix(nameof(SkipOriginal)));
        foreach (var p in typeof(Microsoft.UI.Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
            harmony.Patch(p.GetGetMethod(), prefix: Prefix(nameof(PlainColor)));
        harmony.Patch(typeof(Microsoft.UI.Xaml.Window).GetProperty("DispatcherQueue")!.GetGetMethod(), prefix: Prefix(nameof(NoQueue)));
        foreach (var m in typeof(Microsoft.UI.Dispatching.DispatcherQueue).GetMethods().Where(m => m.Name == "TryEnqueue"))
            harmony.Patch(m, prefix: Prefix(nameof(Dropped)));
        harmony.Patch(typeof(MainWindow).GetMethod("AddLog", All), prefix: Prefix(nameof(LogFileOnly)));
    }

    static bool SkipOriginal() => false;

    static bool NoQueue(ref Microsoft.UI.Dispatching.DispatcherQueue __result)
    {
        __result = (Microsoft.UI.Dispatching.DispatcherQueue)RuntimeHelpers.GetUninitializedObject(typeof(Microsoft.UI.Dispatching.DispatcherQueue));
        return false;
    }

    static bool Dropped(ref bool __result)
    {
        __result = true;
        return false;
    }

    static bool LogFileOnly(string message)
    {
        Static("WriteUpdateLog", message);
        return false;
    }

    static bool PlainColor(ref Windows.UI.Color __result)
    {
        __result = new Windows.UI.Color { A = 255 };
        return false;
    }

    public static MainWindow New() => (MainWindow)RuntimeHelpers.GetUninitializedObject(typeof(MainWindow));

    static MethodInfo Find(string name, object[] args)
    {
        var found = typeof(MainWindow).GetMethods(All)
            .Where(m => m.Name == name && m.GetParameters().Length == args.Length)
            .ToList();
        if (found.Count == 0) throw new MissingMethodException(nameof(MainWindow), name);
        return found.Count == 1 ? found[0] : found.First(m => m.GetParameters()
            .Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a) ||
                                 (p.ParameterType.IsByRef && p.ParameterType.GetElementType()!.IsInstanceOfType(a)))
            .All(ok => ok));
    }

    /// <summary>Calls a method by name; ref/out arguments come back in <paramref name="args"/>.</summary>
    public static object Call(object target, string name, params object[] args)
    {
        try { return Find(name, args).Invoke(target, args); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    public static T Call<T>(object target, string name, params object[] args) => (T)Call(target, name, args);

    public static object Static(string name, params object[] args) => Call(null, name, args);

    public static T Static<T>(string name, params object[] args) => (T)Call(null, name, args);

    public static async Task<T> CallAsync<T>(object target, string name, params object[] args) =>
        await (Task<T>)Call(target, name, args);

    public static T Get<T>(object target, string field) =>
        (T)typeof(MainWindow).GetField(field, All)!.GetValue(target);

    public static void Set(object target, string field, object value) =>
        typeof(MainWindow).GetField(field, All)!.SetValue(target, value);

    /// <summary>A fresh empty folder under the test temp root.</summary>
    public static string TempDir(string name)
    {
        var dir = Path.Combine(DataHome, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>
/// A small HTTP server on 127.0.0.1 serving fixed bytes per path, with HEAD and Range support,
/// for the download steps that run without a window.
/// </summary>
sealed class LocalServer : IDisposable
{
    readonly HttpListener _listener;
    public readonly Dictionary<string, byte[]> Files = new();
    /// <summary>Answers every GET with 200 and the whole file, as a server without range support does.</summary>
    public bool IgnoreRange;
    public string BaseUrl { get; }

    public LocalServer()
    {
        for (int port = 47000 + Environment.ProcessId % 1000; ; port++)
        {
            var listener = new HttpListener();
            try
            {
                BaseUrl = $"http://127.0.0.1:{port}/";
                listener.Prefixes.Add(BaseUrl);
                listener.Start();
                _listener = listener;
                break;
            }
            catch (HttpListenerException) when (port < 47990) { }
        }
        _ = Task.Run(Loop);
    }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var res = ctx.Response;
            if (!Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
            {
                res.StatusCode = 404;
                res.Close();
                continue;
            }
            long from = 0, to = body.Length - 1;
            var range = ctx.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=") && !IgnoreRange)
            {
                var parts = range[6..].Split('-');
                from = long.Parse(parts[0]);
                if (parts[1].Length > 0) to = Math.Min(long.Parse(parts[1]), body.Length - 1);
                res.StatusCode = 206;
                res.Headers["Content-Range"] = $"bytes {from}-{to}/{body.Length}";
            }
            res.Headers["Accept-Ranges"] = "bytes";
            res.ContentLength64 = to - from + 1;
            if (ctx.Request.HttpMethod != "HEAD")
            {
                try { await res.OutputStream.WriteAsync(body.AsMemory((int)from, (int)(to - from + 1))); } catch { }
            }
            res.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
