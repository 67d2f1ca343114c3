using System;
using System.IO;

// The tests share the program's data directory (settings, manifest cache) and, under Mono, the
// user's key store behind ProtectedData, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OutlineLegacy.Tests
{
    /// <summary>
    /// The data files of the stand-in server in stubs/HostedServer, which .ci/test starts before
    /// the tests.
    /// </summary>
    internal static class StandInServer
    {
        public const string Email = "demo@example.invalid";
        public const string Password = "demo-password";

        public static string ReadData(string name)
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent;
            return File.ReadAllText(Path.Combine(folder.FullName, "stubs", "HostedServer", "data", name));
        }
    }
}
