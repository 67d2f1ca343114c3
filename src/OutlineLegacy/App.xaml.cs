/*
 * Runs application startup in a fixed order. It first claims the single-instance lock and quits if
 * that fails or if another instance was activated. Next it sets up HTTP defaults and the global
 * crash handlers, rejects unsupported Windows versions and prepares the data directory. Finally it
 * runs either the self-test or the main window. On exit it shuts the window down and then releases
 * the single-instance lock, with each step guarded separately. Crash handlers write to a log file
 * and show a dialog that includes a short error code.
 */
using System;
using System.Linq;
using System.IO;
using System.CodeDom.Compiler;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace OutlineLegacy
{
    public partial class App : Application
    {
        private Outline.Legacy.Services.SingleInstanceCoordinator _singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _singleInstance = new Outline.Legacy.Services.SingleInstanceCoordinator();
            // This check runs before any other setup, so a second launch does no work beyond
            // handing off to the running instance.
            var instanceResult = _singleInstance.Acquire();
            if (instanceResult == Outline.Legacy.Services.SingleInstanceAcquireResult.ActivatedExisting)
            {
                // Exit code 0: another instance was found and activated, so this one leaves
                // quietly.
                Shutdown(0);
                return;
            }
            if (instanceResult == Outline.Legacy.Services.SingleInstanceAcquireResult.Error)
            {
                // Failure may be null even when the result is Error, so a generic exception stands
                // in for logging and display.
                var instanceFailure = _singleInstance.Failure
                    ?? new InvalidOperationException("未知单实例初始化错误");
                CrashLog.Write("single-instance", instanceFailure);
                MessageBox.Show(
                    "Windows 无法建立客户端单实例保护。" + "为避免同时运行多个 VPN 实例，客户端已安全停止。" +
                    "\n\n错误信息：" + instanceFailure.Message +
                    "\n诊断日志：" + CrashLog.Path,
                    "Outline - 启动错误",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                // Exit code 3 marks a single-instance failure, while exit code 2 marks an
                // unsupported OS.
                Shutdown(3);
                return;
            }
            // Sets TLS 1.2 for HTTP calls made through ServicePointManager. Expect100Continue is
            // turned off so that request bodies are sent without first waiting for a 100-continue
            // reply.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.Expect100Continue = false;
            // The handlers are registered only after the single-instance check, so errors raised
            // before this point are not written to the crash log by them.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            if (!LegacyPlatform.IsSupported)
            {
                MessageBox.Show("此通用版支持 Windows 7 SP1 至 Windows 11。Windows 7 请先安装 SP1。",
                    "系统版本不受支持", MessageBoxButton.OK, MessageBoxImage.Hand);
                Shutdown(2);
                return;
            }

            // Must run before either branch below, because the self-test and the window both
            // expect the data and log directories to exist.
            LegacyPaths.EnsureCreated();
            if (e.Args.Any(a => string.Equals(a, "--self-test", StringComparison.OrdinalIgnoreCase)))
            {
                // With explicit shutdown mode, the app keeps running with no window open. The
                // self-test call is not awaited, so OnStartup returns right away.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                SelfTestRunner.RunAndExitAsync(this);
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            // The window is attached to the single-instance coordinator before it is shown.
            _singleInstance.Attach(window);
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The window shutdown and the lock release each have their own try block, so a failure
            // in the first cannot skip the second. Window errors are logged, while disposal errors
            // are ignored.
            try
            {
                if (MainWindow as MainWindow != null)
                {
                    ((MainWindow)MainWindow).ShutdownSynchronously();
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write("exit", ex);
            }
            try
            {
                if (_singleInstance != null)
                {
                    _singleInstance.Dispose();
                }
            }
            catch
            {
            }
            base.OnExit(e);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not always an Exception, so a generic one takes its place for
            // logging.
            var exception = e.ExceptionObject as Exception ?? new Exception("未知运行错误");
            CrashLog.Write("appdomain", exception);
            ShowFatal(exception);
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            CrashLog.Write("task", e.Exception);
            // Marks the exception as observed after logging it, so the runtime treats it as
            // handled.
            e.SetObserved();
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            CrashLog.Write("dispatcher", e.Exception);
            // Setting Handled keeps the dispatcher running, so the app continues after the dialog
            // is closed.
            e.Handled = true;
            ShowFatal(e.Exception);
        }

        private static void ShowFatal(Exception exception)
        {
            // The error number is the absolute string hash of the type's full name plus the
            // message, printed in hex and padded to at least eight digits.
            string summary = Math.Abs((exception.GetType().FullName + exception.Message).GetHashCode()).ToString("x8");
            MessageBox.Show(
                "客户端遇到错误，已保存诊断信息。" +
                "\n\n错误类型：" + exception.GetType().Name +
                "\n错误摘要：" + exception.Message +
                "\n错误编号：" + summary +
                "\n\n诊断日志：" + CrashLog.Path,
                "Outline - 运行错误", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }

    internal static class LegacyPlatform
    {
        public static bool IsSupported
        {
            get
            {
                var version = Environment.OSVersion.Version;
                // Rejects anything older than 6.1 and also rejects 6.0. For example, 5.1 and 6.0
                // fail here, while 6.2 and 10.0 go on to pass.
                if (version.Major < 6 || (version.Major == 6 && version.Minor == 0))
                {
                    return false;
                }
                // A 6.1 system passes only when a service pack string is reported. An empty
                // string, as on a system without a service pack, fails.
                if (version.Major == 6 && version.Minor == 1 &&
                    string.IsNullOrEmpty(Environment.OSVersion.ServicePack))
                {
                    return false;
                }
                return true;
            }
        }
    }

    internal static class LegacyPaths
    {
        /// <summary>
        /// Every path is built once from BrandConfig.DataDirectory the first time this class is
        /// used.
        /// </summary>
        public static readonly string Root = Outline.Legacy.Services.BrandConfig.DataDirectory;
        public static readonly string Config = Path.Combine(Root, "config.yaml");
        public static readonly string CandidateConfig = Path.Combine(Root, "config.candidate.yaml");
        public static readonly string CandidateValidationCoreHome = Path.Combine(Root, "candidate-validation-core");
        public static readonly string Settings = Path.Combine(Root, "settings.json");
        public static readonly string LogDirectory = Path.Combine(Root, "diagnostics");

        /// <summary>
        /// Creates the data and log folders, then copies the bundled data files from the Runtime
        /// folder next to the executable. A file is copied only if it exists there and the target
        /// is missing or differs in length. A changed file with the same length is not copied
        /// again. Missing source files are skipped.
        /// </summary>
        public static void EnsureCreated()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(LogDirectory);
            string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime");
            foreach (string name in new[] {"ASN.mmdb", "GEOIP.dat", "GEOIP.metadb", "GEOSITE.dat"})
            {
                string source = Path.Combine(runtime, name);
                string target = Path.Combine(Root, name);
                if (File.Exists(source) && (!File.Exists(target) ||
                    new FileInfo(target).Length != new FileInfo(source).Length))
                {
                    File.Copy(source, target, true);
                }
            }
        }
    }

    internal static class CrashLog
    {
        public static string Path
        {
            get
            {
                return System.IO.Path.Combine(LegacyPaths.LogDirectory, "application-errors.log");
            }
        }

        public static void Write(string stage, Exception exception)
        {
            try
            {
                // Recreates the log directory before writing. Any failure is swallowed so the crash
                // handlers never throw.
                Directory.CreateDirectory(LegacyPaths.LogDirectory);
                // Each entry holds a round-trip ISO 8601 local timestamp, the stage tag and the
                // full exception text with its stack, followed by a blank line.
                File.AppendAllText(Path,
                    DateTimeOffset.Now.ToString("O") + " [" + stage + "] " + exception +
                    Environment.NewLine + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
