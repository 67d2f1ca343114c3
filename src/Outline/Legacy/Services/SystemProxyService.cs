using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace Outline.Legacy.Services {
    public static class SystemProxyService {
        /// <summary>
        /// WinINet option ids: per-connection option list, settings changed and refresh.
        /// </summary>
        private const int InternetOptionPerConnectionOption = 75; private const int InternetOptionSettingsChanged = 39; private const int InternetOptionRefresh = 37;
        private const int PerConnFlags = 1; private const int PerConnProxyServer = 2; private const int PerConnProxyBypass = 3;
        /// <summary>
        /// Enable sets both bits (direct plus proxy, with the bypass list deciding which hosts go
        /// direct), while Disable sets only the direct bit.
        /// </summary>
        private const int ProxyTypeDirect = 0x00000001; private const int ProxyTypeProxy = 0x00000002;
        /// <summary>
        /// ERROR_BUFFER_TOO_SMALL, returned by RasEnumEntries when sizing the buffer.
        /// </summary>
        private const int ErrorBufferTooSmall = 603; private const int ErrorSuccess = 0;
        [StructLayout(LayoutKind.Sequential)] private struct InternetPerConnOption { public int Option; public OptionValue Value; }
        /// <summary>
        /// A union: both fields start at offset 0, so the struct is pointer-sized and holds either
        /// a DWORD or a string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct OptionValue { [FieldOffset(0)] public int Dword; [FieldOffset(0)] public IntPtr Pointer; }
        [StructLayout(LayoutKind.Sequential)] private struct InternetPerConnOptionList { public int Size; public IntPtr Connection; public int OptionCount; public int OptionError; public IntPtr Options; }
        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int bufferLength);
        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)] private static extern int RasEnumEntries(string reserved, string phonebook, IntPtr entries, ref int bufferSize, out int entryCount);
        /// <summary>
        /// The Size field of the first entry tells RAS which struct version is in use, so it must
        /// hold this struct's marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct RasEntryName { public int Size; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)] public string EntryName; public int Flags; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 261)] public string PhonebookPath; }
        /// <summary>
        /// Blank items are dropped before joining: {"localhost","","10.*"} gives "localhost;10.*".
        /// The Win32 error is read right after the apply step, before the registry and notify calls
        /// can replace it.
        /// </summary>
        public static void Enable(Int32 port, IEnumerable<String> bypassDomains = null) { if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException("port", "代理端口必须在 1 到 65535 之间。"); var bypass = String.Join (";", (bypassDomains ?? DefaultBypassDomains()).Where (item => !String.IsNullOrWhiteSpace (item))); var server = "127.0.0.1:" + port.ToString(); var applied = ApplyToAllConnections (ProxyTypeDirect | ProxyTypeProxy, server, bypass); var error = Marshal.GetLastWin32Error (); WriteRegistry(true, server, bypass); NotifyChanged(); if (!applied) throw new System.ComponentModel.Win32Exception (error, "系统代理设置失败，请以管理员身份重试。"); }
        /// <summary>
        /// Only the flags option is sent, so the stored server and bypass strings are left on the
        /// connections.
        /// </summary>
        public static void Disable() { var applied = ApplyToAllConnections (ProxyTypeDirect, null, null); var error = Marshal.GetLastWin32Error (); WriteRegistry(false,String.Empty,String.Empty);NotifyChanged(); if (!applied) throw new System.ComponentModel.Win32Exception (error, "系统代理清理失败，请在系统设置中关闭代理。"); }
        /// <summary>
        /// Covers 172.16 to 172.31, one pattern for each second octet.
        /// </summary>
        public static IEnumerable<String> DefaultBypassDomains() => new[]{"<local>","localhost","127.*","10.*","172.16.*","172.17.*","172.18.*","172.19.*","172.20.*","172.21.*","172.22.*","172.23.*","172.24.*","172.25.*","172.26.*","172.27.*","172.28.*","172.29.*","172.30.*","172.31.*","192.168.*"};
        /// <summary>
        /// The null connection is the default LAN setting. Each call comes before "&amp;&amp;
        /// result", so every connection is attempted even after one fails, and the result is false
        /// if any of them failed.
        /// </summary>
        private static bool ApplyToAllConnections(int flags,string server,string bypass){var result=SetConnectionOptions(null,flags,server,bypass);foreach(var connection in EnumerateRasConnections())result=SetConnectionOptions(connection,flags,server,bypass)&&result;return result;}
        /// <summary>
        /// One option (flags) is sent for direct-only, and three (flags, server, bypass) otherwise.
        /// A null string leaves its pointer zero. All buffers are freed in the finally blocks after
        /// InternetSetOption returns.
        /// </summary>
        private static bool SetConnectionOptions(string connection,int flags,string server,string bypass){int optionCount=flags==ProxyTypeDirect?1:3;int optionSize=Marshal.SizeOf(typeof(InternetPerConnOption));IntPtr options=Marshal.AllocCoTaskMem(optionSize*optionCount),serverPtr=IntPtr.Zero,bypassPtr=IntPtr.Zero,connectionPtr=IntPtr.Zero;try{if(server!=null)serverPtr=Marshal.StringToHGlobalUni(server);if(bypass!=null)bypassPtr=Marshal.StringToHGlobalUni(bypass);if(connection!=null)connectionPtr=Marshal.StringToHGlobalUni(connection);WriteOption(options,0,optionSize,PerConnFlags,new OptionValue{Dword=flags});if(optionCount>1){WriteOption(options,1,optionSize,PerConnProxyServer,new OptionValue{Pointer=serverPtr});WriteOption(options,2,optionSize,PerConnProxyBypass,new OptionValue{Pointer=bypassPtr});}var list=new InternetPerConnOptionList{Size=Marshal.SizeOf(typeof(InternetPerConnOptionList)),Connection=connectionPtr,OptionCount=optionCount,OptionError=0,Options=options};var pointer=Marshal.AllocCoTaskMem(list.Size);try{Marshal.StructureToPtr(list,pointer,false);return InternetSetOption(IntPtr.Zero,InternetOptionPerConnectionOption,pointer,list.Size);}finally{Marshal.FreeCoTaskMem(pointer);}}finally{if(connectionPtr!=IntPtr.Zero)Marshal.FreeHGlobal(connectionPtr);if(serverPtr!=IntPtr.Zero)Marshal.FreeHGlobal(serverPtr);if(bypassPtr!=IntPtr.Zero)Marshal.FreeHGlobal(bypassPtr);Marshal.FreeCoTaskMem(options);}}
        /// <summary>
        /// Options are packed back to back: index 2 with a 16-byte struct on 64-bit lands at offset
        /// 32.
        /// </summary>
        private static void WriteOption(IntPtr basePointer,int index,int size,int option,OptionValue value){Marshal.StructureToPtr(new InternetPerConnOption{Option=option,Value=value},IntPtr.Add(basePointer,index*size),false);}
        /// <summary>
        /// The first call with no buffer only asks for the size and count. Each slot's Size field
        /// is stamped before the real call. Any other status from the first call yields nothing.
        /// Because this is an iterator, the finally frees the buffer when enumeration ends or is
        /// disposed.
        /// </summary>
        private static IEnumerable<String> EnumerateRasConnections(){int size=0,count=0;if(RasEnumEntries(null,null,IntPtr.Zero,ref size,out count)==ErrorBufferTooSmall&&size>0&&count>0){var buffer=Marshal.AllocHGlobal(size);try{int structSize=Marshal.SizeOf(typeof(RasEntryName));for(int i=0;i<count;i++)Marshal.WriteInt32(buffer,i*structSize,structSize);if(RasEnumEntries(null,null,buffer,ref size,out count)!=ErrorSuccess)yield break;for(int i=0;i<count;i++){var entry=(RasEntryName)Marshal.PtrToStructure(IntPtr.Add(buffer,i*structSize),typeof(RasEntryName));if(!String.IsNullOrWhiteSpace(entry.EntryName))yield return entry.EntryName;}}finally{Marshal.FreeHGlobal(buffer);}}}
        /// <summary>
        /// If the Internet Settings key can't be opened, the registry mirror is silently skipped.
        /// </summary>
        private static void WriteRegistry(Boolean enabled,String server,String bypass){using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings",true))if(key!=null){key.SetValue("ProxyEnable",enabled?1:0,RegistryValueKind.DWord);key.SetValue("ProxyServer",server??String.Empty,RegistryValueKind.String);key.SetValue("ProxyOverride",bypass??String.Empty,RegistryValueKind.String);}}
        /// <summary>
        /// Settings-changed followed by refresh makes running WinINet clients reload the proxy
        /// values just written.
        /// </summary>
        private static void NotifyChanged(){InternetSetOption(IntPtr.Zero,InternetOptionSettingsChanged,IntPtr.Zero,0);InternetSetOption(IntPtr.Zero,InternetOptionRefresh,IntPtr.Zero,0);}
    }
}
