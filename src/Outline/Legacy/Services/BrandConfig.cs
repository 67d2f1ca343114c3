using System;
using System.IO;

namespace Outline.Legacy.Services
{
    /// <summary>
    /// Names and addresses that identify this build: its data folder, its single-instance names
    /// and the hosted remote configuration.
    /// </summary>
    public static class BrandConfig
    {
        public static readonly string DataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Outline", "Legacy");

        public const string ActivationMessageName = "Outline.Legacy.Activate";

        public const string SingleInstanceMutexName = "Local\\Outline.Legacy.SingleInstance";

        public const string RemoteConfigUrl = "https://example.invalid/config/legacy-windows.json";
    }
}
