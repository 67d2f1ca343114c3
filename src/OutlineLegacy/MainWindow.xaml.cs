/*
 * Provides the main window and its tray icon. Closing the window normally just hides it to the
 * tray, and so does minimizing it. A real close happens only after the tray Exit item or
 * CloseAfterResourceValidation sets _exiting. That close, and App.OnExit, call
 * ShutdownSynchronously to stop the view model and remove the tray icon. The view model is created
 * here and starts initializing once the window has loaded.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using Outline.Legacy.Services;
using ComponentModelCancel = System.ComponentModel.CancelEventArgs;
using OutlineLegacy.ViewModels;

namespace OutlineLegacy
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly NotifyIcon _trayIcon;
        private bool _exiting;

        public MainWindow() : this(false) { }

        /// <summary>
        /// In resource-validation mode only the XAML is built. _viewModel and _trayIcon stay null,
        /// which is why the later methods check for null.
        /// </summary>
        internal MainWindow(bool resourceValidationOnly)
        {
            InitializeComponent();
            Title = "Outline";
            if (resourceValidationOnly) return;
            _viewModel = new MainViewModel();
            DataContext = _viewModel;

            _trayIcon = new NotifyIcon
            {
                Icon = new System.Drawing.Icon(System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "app.ico")),
                Text = "Outline",
                Visible = true
            };
            _trayIcon.DoubleClick += (sender, e) => RestoreWindow();
            var menu = new ContextMenuStrip();
            menu.Items.Add("显示 Outline", null, (sender, e) => RestoreWindow());
            menu.Items.Add("退出", null, (sender, e) =>
            {
                // Sets _exiting before Close, so Window_OnClosing lets the close go through
                // instead of hiding the window.
                _exiting = true;
                Close();
            });
            _trayIcon.ContextMenuStrip = menu;

            // The view model starts initializing only after the window has finished loading.
            Loaded += async (sender, e) => await _viewModel.InitializeAsync();
        }

        public void ShutdownSynchronously()
        {
            // This is called both from Window_OnClosing and from App.OnExit. The null checks cover
            // the validation-only window.
            if (_viewModel != null)
            {
                _viewModel.ShutdownSynchronously();
                _viewModel.Dispose();
            }
            if (_trayIcon != null)
            {
                // The icon is hidden before it is disposed, so it is removed from the notification
                // area right away.
                _trayIcon.Visible = false;
                _trayIcon.Dispose();
            }
        }

        internal void CloseAfterResourceValidation()
        {
            _exiting = true;
            Close();
        }

        private void Window_OnClosing(object sender, ComponentModelCancel e)
        {
            if (!_exiting)
            {
                // Without an explicit exit, the close is cancelled and the window is hidden, so
                // the app keeps running in the tray.
                e.Cancel = true;
                Hide();
                return;
            }
            ShutdownSynchronously();
        }

        private void Window_OnStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized) Hide();
        }

        /// <summary>
        /// The password reaches the view model only from here, so it takes no WPF type.
        /// </summary>
        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The password is copied on every change, and only when a view model exists.
            if (_viewModel != null) _viewModel.Password = ((System.Windows.Controls.PasswordBox)sender).Password;
        }

        private void RestoreWindow()
        {
            Show();
            // The normal state is restored because minimizing had hidden the window.
            WindowState = WindowState.Normal;
            Activate();
        }
    }
}
