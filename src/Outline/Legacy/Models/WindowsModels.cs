/*
 * Local client models: user settings with their defaults, the stored session that pairs settings
 * with auth data, and the event and exception types that carry the name of a core method. The
 * event and exception normalize missing text so that consumers never get a null method or an empty
 * error message.
 */
using System;
using System.Collections.Generic;

namespace Outline.Legacy.Models
{
    public sealed class AppSettings
    {
        /// <summary>
        /// Defaults for a first run: mixed port 7890, rule mode, system proxy and auto update on,
        /// TUN off, and no proxies selected yet. Email has no default and stays null.
        /// </summary>
        public AppSettings()
        {
            ThemeMode = "system";
            ThemeColor = "green";
            MixedPort = 7890;
            Mode = "rule";
            AutoUpdate = true;
            SystemProxy = true;
            TunMode = false;
            SelectedProxies = new Dictionary<string, string>();
        }
        public string ThemeMode { get; set; }
        public string ThemeColor { get; set; }
        public int MixedPort { get; set; }
        public string Mode { get; set; }
        public bool AutoUpdate { get; set; }
        public bool SystemProxy { get; set; }
        public bool TunMode { get; set; }
        public string Email { get; set; }
        public Dictionary<string, string> SelectedProxies { get; set; }
    }

    public sealed class StoredSession
    {
        public AppSettings Settings { get; set; }
        public string AuthData { get; set; }
    }

    public sealed class CoreEventArgs : EventArgs
    {
        public CoreEventArgs(string method, object data)
        {
            // A null method name becomes an empty string, so handlers can compare it without a
            // null check.
            Method = method ?? string.Empty;
            Data = data;
        }
        public string Method { get; private set; }
        public object Data { get; private set; }
    }

    public sealed class CoreInvocationException : Exception
    {
        /// <summary>
        /// A null, empty or whitespace message is replaced with a fixed fallback text, so the
        /// exception message is never blank.
        /// </summary>
        public CoreInvocationException(string method, string message)
            : base(string.IsNullOrWhiteSpace(message) ? "核心操作失败，请稍后重试。" : message)
        {
            Method = method;
        }
        public string Method { get; private set; }
    }

}
