/*
 * Exercises SettingsStore in a fresh temporary folder for each test, which Dispose removes. The
 * tests cover a save and load round trip, keeping the session out of the plain settings file, and
 * updating settings without touching the session. They also cover falling back to defaults for
 * unreadable, oversized or out-of-range content.
 */
using System;
using System.IO;
using Outline.Legacy.Models;
using Outline.Legacy.Services;
using Xunit;

namespace OutlineLegacy.Tests
{
    public sealed class SettingsStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "outline-settings-" + Guid.NewGuid().ToString("N"));
        private string SettingsPath => Path.Combine(_folder, "settings.json");

        public void Dispose()
        {
            // Recursive delete. The folder is missing if a test never saved.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void SessionIsKeptBySaveSettingsAndEmptiedByClearSession()
        {
            var store = new SettingsStore(SettingsPath);
            var settings = new AppSettings { Email = "user@example.invalid", MixedPort = 7891, Mode = "Global" };
            settings.SelectedProxies["节点选择"] = "香港";
            store.Save(settings, "auth-token");

            var loaded = store.Load();
            Assert.Equal("auth-token", loaded.AuthData);
            Assert.Equal("user@example.invalid", loaded.Settings.Email);
            Assert.Equal(7891, loaded.Settings.MixedPort);
            Assert.Equal("Global", loaded.Settings.Mode);
            Assert.Equal("香港", loaded.Settings.SelectedProxies["节点选择"]);
            // The token is kept out of the settings text, so the raw file must not contain it.
            Assert.DoesNotContain("auth-token", File.ReadAllText(SettingsPath));

            loaded.Settings.MixedPort = 7892;
            // SaveSettings writes settings only, and the session saved earlier survives.
            store.SaveSettings(loaded.Settings);
            Assert.Equal("auth-token", store.Load().AuthData);
            Assert.Equal(7892, store.Load().Settings.MixedPort);

            // ClearSession empties only the session, and port 7892 stays.
            store.ClearSession();
            Assert.Equal(string.Empty, store.Load().AuthData);
            Assert.Equal(7892, store.Load().Settings.MixedPort);
        }

        [Fact]
        public void UnreadableOrOversizedFileGivesDefaults()
        {
            var store = new SettingsStore(SettingsPath);
            Directory.CreateDirectory(_folder);
            File.WriteAllText(SettingsPath, "{ not json");
            // Malformed JSON gives defaults (port 7890) and no session, not an exception.
            var broken = store.Load();
            Assert.Equal(7890, broken.Settings.MixedPort);
            Assert.Equal(string.Empty, broken.AuthData);

            store.Save(new AppSettings { MixedPort = 7891 }, "auth-token");
            // Appending 262144 spaces keeps the JSON valid but makes the file too large. Load then
            // refuses it and returns defaults, session included.
            File.AppendAllText(SettingsPath, new string(' ', 262144));
            var oversized = store.Load();
            Assert.Equal(7890, oversized.Settings.MixedPort);
            Assert.Equal(string.Empty, oversized.AuthData);
        }

        [Fact]
        public void OutOfRangeValuesAreNormalized()
        {
            var store = new SettingsStore(SettingsPath);
            // Each value is out of range: a port above 65535, an unknown theme and mode, a blank
            // color and a null dictionary.
            store.Save(new AppSettings { MixedPort = 70000, ThemeMode = "neon", Mode = "direct", ThemeColor = " ", SelectedProxies = null }, string.Empty);
            var settings = store.Load().Settings;
            // Each falls back to its default: 7890, system, rule, green and a non-null dictionary.
            Assert.Equal(7890, settings.MixedPort);
            Assert.Equal("system", settings.ThemeMode);
            Assert.Equal("rule", settings.Mode);
            Assert.Equal("green", settings.ThemeColor);
            Assert.NotNull(settings.SelectedProxies);
        }
    }
}
