/*
 * Loads and saves the app settings and a protected auth string as one JSON file, by default
 * settings.json in the brand data directory. Load never throws: a missing, empty, oversized or
 * unreadable file yields default settings and an empty auth string. Save and the helpers built on
 * it write the file whole through WriteAtomically. Both directions pass the settings through
 * Normalize, so callers always see values in the accepted ranges.
 */
using Outline.Legacy.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace Outline.Legacy.Services {
    public sealed class SettingsStore {
        /// <summary>
        /// Extra entropy for DPAPI: data protected with one value can only be unprotected with the
        /// same one, so changing it makes every stored protected_auth read back as empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Outline-lat-6.1.2.Legacy.Session.v1");
        private readonly string _settingsPath;
        public SettingsStore(string settingsPath = null) { _settingsPath = settingsPath ?? Path.Combine(BrandConfig.DataDirectory, "settings.json"); }
        /// <summary>
        /// Files over 262144 bytes (256 KiB) are skipped. The "settings" node is serialized back to
        /// JSON and deserialized as AppSettings to get a typed object. Any exception discards
        /// everything read so far, including settings that already parsed.
        /// </summary>
        public StoredSession  Load(){var session = new StoredSession { Settings = new AppSettings(), AuthData = String.Empty };try{if(!File.Exists(_settingsPath))return session;var info = new FileInfo(_settingsPath);if(info.Length<=0||info.Length>262144)return session;var root=JsonHelper.ObjectMap (JsonHelper.Deserialize (File.ReadAllText(_settingsPath,Encoding.UTF8)));if(root==null)return session;object settings,protectedAuth;if(root.TryGetValue("settings",out settings)){var settingsJson=JsonHelper.Serialize(settings);session.Settings=new JavaScriptSerializer().Deserialize<AppSettings>(settingsJson)??new AppSettings();}if(root.TryGetValue("protected_auth",out protectedAuth))session.AuthData=Unprotect(JsonHelper.StringValue(protectedAuth));}catch{session=new StoredSession{Settings=new AppSettings(),AuthData=String.Empty};}Normalize(session.Settings);return session;}
        /// <summary>
        /// A null or blank authData is written as an empty protected_auth, which Load turns back
        /// into an empty string.
        /// </summary>
        public void Save(AppSettings settings, string authData){if(settings==null)settings=new AppSettings();Normalize(settings);var root=new Dictionary<String,Object>{{"version",1},{"settings",settings},{"protected_auth",Protect(authData)}};WriteAtomically(JsonHelper.Serialize(root));}
        /// <summary>
        /// Reads the file first so the stored auth survives; if it can't be unprotected, it is
        /// saved as empty.
        /// </summary>
        public void SaveSettings(AppSettings settings){ var current = Load(); Save(settings, current.AuthData); }
        public void ClearSession(AppSettings settings=null){Save(settings??Load().Settings,String.Empty);}
        /// <summary>
        /// The new content goes to a ".new" file first, so the real file is swapped only once the
        /// write has finished. If File.Replace throws, the file is overwritten by copying instead.
        /// </summary>
        private void WriteAtomically(String json){Directory.CreateDirectory(Path.GetDirectoryName (_settingsPath));var newPath=_settingsPath+".new";File.WriteAllText(newPath,json,new UTF8Encoding (false));if (File.Exists (_settingsPath)) { try { File.Replace (newPath, _settingsPath, null); } catch { File.Copy (newPath, _settingsPath, true); File.Delete (newPath); } } else { File.Move (newPath, _settingsPath); }}
        /// <summary>
        /// The plaintext byte copy is cleared even when protection throws.
        /// </summary>
        private static String Protect(String value){if(String.IsNullOrWhiteSpace(value))return String.Empty;var bytes=Encoding.UTF8.GetBytes(value);try{return Convert.ToBase64String(ProtectedData.Protect(bytes,Entropy,DataProtectionScope.CurrentUser));}finally{Array.Clear (bytes, 0, bytes.Length);}}
        private static String Unprotect(String value){if(String.IsNullOrWhiteSpace(value))return String.Empty;byte[] encrypted=null,plain=null;try{encrypted=Convert.FromBase64String(value);plain=ProtectedData.Unprotect(encrypted,Entropy,DataProtectionScope.CurrentUser);return Encoding.UTF8.GetString (plain);}catch{return String.Empty;}finally{if(encrypted!=null)Array.Clear (encrypted, 0, encrypted.Length);if(plain!=null)Array.Clear (plain, 0, plain.Length);}}
        /// <summary>
        /// Out-of-range values are replaced, not rejected: a port of 0 becomes 7890, and a theme of
        /// "blue" becomes "system". Theme and mode are compared case-insensitively but kept as
        /// given, so "Dark" stays "Dark".
        /// </summary>
        private static void Normalize(AppSettings settings){if(settings.MixedPort<1||settings.MixedPort>65535)settings.MixedPort=7890;var theme=(settings.ThemeMode??String.Empty).ToLowerInvariant();if(theme!="light" && theme!="dark" && theme!="system")settings.ThemeMode="system";var mode=(settings.Mode??String.Empty).ToLowerInvariant();if(mode!="rule" && mode!="global")settings.Mode="rule";if(String.IsNullOrWhiteSpace(settings.ThemeColor))settings.ThemeColor="green";if(settings.SelectedProxies==null)settings.SelectedProxies=new Dictionary<String,String>();}
    }
}
