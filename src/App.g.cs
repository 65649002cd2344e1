#pragma warning disable 1591

namespace RalvoRio
{
    /// <summary>
    /// App
    /// </summary>
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.RalvoRioVtableClasses.RalvoRio_AppWinRTTypeDetails))]
    public class App : global::Microsoft.UI.Xaml.Application, global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
    {

        private global::Microsoft.UI.Xaml.Window _window;
        private static global::System.Threading.Mutex _singleInstanceMutex;
        private const string SingleInstanceMutexName = @"Local\RalvoRio_SingleInstance";
        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private bool _contentLoaded;

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::RalvoRio.RalvoRio_XamlTypeInfo.XamlMetaDataProvider __appProvider;

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(global::System.IntPtr hWnd);

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsIconic(global::System.IntPtr hWnd);

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(global::System.IntPtr hWnd, int nCmdShow);

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool BringWindowToTop(global::System.IntPtr hWnd);

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, global::System.IntPtr lParam);

        [global::System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(global::System.IntPtr hWnd, out uint lpdwProcessId);

        private delegate bool EnumWindowsProc(global::System.IntPtr hWnd, global::System.IntPtr lParam);

        /// <summary>
        /// 初始化应用。
        /// </summary>
        public App()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 应用启动入口。
        /// 步骤：单例检查 → 创建 MainWindow → 激活。
        /// </summary>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // ① 单例检查：已有实例 → 激活已有窗口，当前进程直接退出
            if (!EnsureSingleInstance())
                return;

            // ② 创建主窗口并激活
            _window = new MainWindow();
            _window.Activate();
        }

        /// <summary>
        /// 单实例检查：创建命名 Mutex，若已有实例则激活已有窗口后退出当前进程。
        /// 返回 true 表示当前为第一个实例，false 表示已有实例（调用方应 return）。
        /// </summary>
        private static bool EnsureSingleInstance()
        {
            bool createdNew;
            _singleInstanceMutex = new global::System.Threading.Mutex(
                initiallyOwned: true,
                name: SingleInstanceMutexName,
                createdNew: out createdNew);

            if (createdNew)
                return true;

            // 已有实例在运行 → 释放 Mutex，激活已有窗口，退出自身
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            ActivateExistingInstance();
            global::System.Environment.Exit(0);
            return false;
        }

        /// <summary>
        /// 激活已有实例的窗口。
        /// 按进程名查找其他实例，优先使用其 MainWindowHandle，
        /// 否则通过 FindMainWindow 按进程 ID 枚举窗口定位句柄。
        /// </summary>
        private static void ActivateExistingInstance()
        {
            try
            {
                string processName;
                using (var currentProc = global::System.Diagnostics.Process.GetCurrentProcess())
                {
                    processName = currentProc.ProcessName;
                }

                // 查找其他同名实例（排除自己）
                global::System.Diagnostics.Process existing = null;
                foreach (var p in global::System.Diagnostics.Process.GetProcessesByName(processName))
                {
                    if (p.Id != global::System.Environment.ProcessId)
                    {
                        existing = p;
                        break;
                    }
                }

                if (existing == null)
                    return;

                // 优先用 MainWindowHandle，回退到枚举窗口
                var hWnd = existing.MainWindowHandle;
                if (hWnd == default)
                    hWnd = FindMainWindow(existing.Id);
                if (hWnd != default)
                {
                    if (IsIconic(hWnd))
                        ShowWindow(hWnd, SW_RESTORE);
                    ShowWindow(hWnd, SW_SHOW);
                    SetForegroundWindow(hWnd);
                    BringWindowToTop(hWnd);
                }
            }
            catch
            {
                // 静默失败 — 已有实例无窗口可激活时忽略
            }
        }

        /// <summary>
        /// 枚举顶层窗口，返回第一个属于指定进程的窗口句柄。
        /// </summary>
        private static global::System.IntPtr FindMainWindow(int processId)
        {
            global::System.IntPtr found = default;
            EnumWindows((hWnd, lParam) =>
            {
                GetWindowThreadProcessId(hWnd, out var pid);
                if (pid == processId)
                {
                    found = hWnd;
                    return false; // 找到后停止枚举
                }
                return true; // 继续枚举
            }, default);
            return found;
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            global::System.Uri resourceLocater = new global::System.Uri("ms-appx:///App.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocater);
        }

        /// <summary>
        /// Provides access to app resources.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        private global::RalvoRio.RalvoRio_XamlTypeInfo.XamlMetaDataProvider _AppProvider
        {
            get
            {
                if (__appProvider == null)
                {
                    __appProvider = new global::RalvoRio.RalvoRio_XamlTypeInfo.XamlMetaDataProvider();
                }
                return __appProvider;
            }
        }

        /// <summary>
        /// GetXamlType(Type)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type)
        {
            return _AppProvider.GetXamlType(type);
        }

        /// <summary>
        /// GetXamlType(String)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName)
        {
            return _AppProvider.GetXamlType(fullName);
        }

        /// <summary>
        /// GetXmlnsDefinitions()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions()
        {
            return _AppProvider.GetXmlnsDefinitions();
        }
    }
}

#pragma warning restore 1591
