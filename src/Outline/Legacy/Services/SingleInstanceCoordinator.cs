/*
 * Keeps a single running instance through a named mutex and a registered window message. The first
 * process to create the mutex becomes primary and hooks its main window's messages. A later
 * process finds the mutex taken, broadcasts the activation message and reports ActivatedExisting.
 * When the primary receives that message, it restores its window and brings it to the front.
 * Acquire should run before Attach, and Dispose releases the mutex only if this instance created
 * it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Outline.Legacy.Services
{
    internal sealed class SingleInstanceCoordinator : IDisposable
    {
        /// <summary>
        /// Action value passed to ChangeWindowMessageFilterEx to allow the message through.
        /// </summary>
        private const uint MsgfltAllow = 1;

        /// <summary>
        /// HWND_BROADCAST: PostMessage to this handle reaches every top-level window.
        /// </summary>
        private static readonly IntPtr BroadcastWindow = new IntPtr(0xffff);
        private Mutex _mutex;
        /// <summary>
        /// True only when this instance created the mutex; Dispose checks it before calling
        /// ReleaseMutex.
        /// </summary>
        private bool _ownsMutex;
        private Window _window;
        private HwndSource _windowSource;
        /// <summary>
        /// Zero means registration failed; every send and receive path checks for zero first.
        /// </summary>
        private readonly uint _activationMessage;

        [DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        private static extern uint RegisterWindowMessage(string message);
        [DllImport("user32.dll", SetLastError=true)]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr window);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll", SetLastError=true)]
        private static extern bool ChangeWindowMessageFilterEx(IntPtr window, uint message, uint action, ref ChangeFilterStruct changeInfo);

        public SingleInstanceCoordinator()
        {
            // RegisterWindowMessage returns the same id for the same name in every process, which
            // lets separate instances agree on the message.
            _activationMessage = RegisterWindowMessage(BrandConfig.ActivationMessageName);
        }

        public Exception Failure { get; private set; }

        public SingleInstanceAcquireResult Acquire()
        {
            try
            {
                bool createdNew;
                // Asking for initial ownership means the creator holds the mutex from this point.
                _mutex = new Mutex(true, BrandConfig.SingleInstanceMutexName, out createdNew);
                if (!createdNew)
                {
                    // The existing instance owns the name, so this handle is dropped and never
                    // released.
                    _mutex.Dispose();
                    _mutex = null;
                    RequestActivationBestEffort();
                    return SingleInstanceAcquireResult.ActivatedExisting;
                }
                _ownsMutex = true;
                // The mutex is still held here; without a message id the window could never be
                // activated, so this is reported as an error.
                if (_activationMessage == 0)
                {
                    Failure = new InvalidOperationException("Windows 无法注册客户端激活消息。");
                    return SingleInstanceAcquireResult.Error;
                }
                return SingleInstanceAcquireResult.Primary;
            }
            catch (UnauthorizedAccessException)
            {
                RequestActivationBestEffort();
                return SingleInstanceAcquireResult.ActivatedExisting;
            }
            catch (Exception ex)
            {
                Failure = ex;
                return SingleInstanceAcquireResult.Error;
            }
        }

        /// <summary>
        /// Subscribes to SourceInitialized and also hooks right away if the handle already exists.
        /// AttachWindowHook checks _windowSource, so when both paths run, the hook is added only
        /// once.
        /// </summary>
        public void Attach(Window window)
        {
            if (window == null) throw new ArgumentNullException("window");
            _window = window;
            window.SourceInitialized += OnWindowSourceInitialized;
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero) AttachWindowHook();
        }

        private void OnWindowSourceInitialized(object sender, EventArgs e)
        {
            AttachWindowHook();
        }

        private void AttachWindowHook()
        {
            if (_window == null || _windowSource != null) return;
            IntPtr handle = new WindowInteropHelper(_window).Handle;
            if (handle == IntPtr.Zero) return;
            _windowSource = HwndSource.FromHwnd(handle);
            if (_windowSource == null) return;
            _windowSource.AddHook(WindowMessageHook);
            // Lets the registered message pass the UIPI message filter, so a process at a
            // different integrity level can still activate this window.
            AllowActivationMessage(handle);
        }

        private IntPtr WindowMessageHook(IntPtr hwnd, int message, IntPtr wParam,
            IntPtr lParam, ref bool handled)
        {
            // The hook gets the message as an int, so the uint id is compared through an unchecked
            // cast.
            if (_activationMessage == 0 || message != unchecked((int)_activationMessage))
            {
                return IntPtr.Zero;
            }
            handled = true;
            RestoreExistingWindow();
            return new IntPtr(0x4F55544C);
        }

        private void RestoreExistingWindow()
        {
            if (_window == null) return;
            // The restore is queued at Send priority on the window's dispatcher rather than run
            // inside the hook. It shows the window, clears a minimized state, then uses Win32
            // calls to raise it, because WPF Activate alone may not bring it to the foreground.
            _window.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(delegate
            {
                var target = _window;
                if (target == null) return;
                target.Show();
                if (target.WindowState == WindowState.Minimized)
                    target.WindowState = WindowState.Normal;
                IntPtr hwnd = new WindowInteropHelper(target).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    ShowWindow(hwnd, 9); // SW_RESTORE
                    // Flags are SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED | SWP_SHOWWINDOW, and a
                    // zero insertAfter is HWND_TOP: the window is raised without moving or
                    // resizing it.
                    SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0020 | 0x0040);
                    BringWindowToTop(hwnd);
                    SetForegroundWindow(hwnd);
                }
                target.Activate();
            }));
        }

        private void RequestActivationBestEffort()
        {
            if (_activationMessage == 0) return;
            // The result is ignored. Only the window hooked in the primary instance handles the
            // broadcast.
            PostMessage(BroadcastWindow, _activationMessage, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// The return value is ignored; only a missing DLL or entry point is caught, and in that
        /// case the filter is left unchanged.
        /// </summary>
        private void AllowActivationMessage(IntPtr window)
        {
            try
            {
                var filter = new ChangeFilterStruct();
                filter.Size = (uint)Marshal.SizeOf(typeof(ChangeFilterStruct));
                ChangeWindowMessageFilterEx(window, _activationMessage, MsgfltAllow, ref filter);
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch (DllNotFoundException)
            {
            }
        }

        /// <summary>
        /// The hook and event are removed before the mutex is released. ApplicationException from
        /// ReleaseMutex, thrown when the calling thread doesn't own the mutex, is swallowed.
        /// </summary>
        public void Dispose()
        {
            if (_window != null)
            {
                _window.SourceInitialized -= OnWindowSourceInitialized;
            }
            if (_windowSource != null)
            {
                _windowSource.RemoveHook(WindowMessageHook);
                _windowSource = null;
            }
            if (_mutex != null)
            {
                if (_ownsMutex)
                {
                    try { _mutex.ReleaseMutex(); }
                    catch (ApplicationException) { }
                }
                _mutex.Dispose();
                _mutex = null;
            }
            _ownsMutex = false;
            _window = null;
        }

        /// <summary>
        /// Mirrors CHANGEFILTERSTRUCT; Size must be set to the marshalled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ChangeFilterStruct
        {
            public uint Size;
            public uint ExtendedStatus;
        }
    }
}
