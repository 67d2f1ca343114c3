// Stand-in for the proxy core FlClashCore.exe, which cannot be had. CoreClient starts it with the
// pipe path \\.\pipe\NAME; it connects as the pipe's client and answers CoreClient's requests
// (4-byte little-endian length, then UTF-8 JSON) from the configuration it is given. The proxy
// engine itself is not rebuilt: the mixed port is a plain TCP listener that only counts traffic.
// hostedFallbackRequest makes a real HTTPS request through the given candidate addresses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using YamlDotNet.Serialization;

namespace FlClashCore
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        private static readonly object WriteGate = new object();
        private static readonly object StateGate = new object();
        private static NamedPipeClientStream _pipe;
        private static string _homeDirectory;
        private static string _testUrl;
        private static int _mixedPort = 7890;
        private static string _mode = "rule";
        private static bool _tun;
        private static Dictionary<string, Dictionary<string, object>> _proxies = new Dictionary<string, Dictionary<string, object>>();
        private static Dictionary<string, string> _selected = new Dictionary<string, string>();
        private static TcpListener _listener;
        private static long _up;
        private static long _down;

        private static int Main(string[] args)
        {
            // "\\.\pipe\NAME" names the pipe NAME on this machine. Mono's argument parsing may drop
            // one of the leading backslashes, so only the part after "\pipe\" is used.
            string path = args.Length == 1 ? args[0] : string.Empty;
            int at = path.IndexOf(@"\pipe\", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return 2;
            _pipe = new NamedPipeClientStream(".", path.Substring(at + 6), PipeDirection.InOut, PipeOptions.Asynchronous);
            _pipe.Connect(15000);
            var header = new byte[4];
            while (ReadExactly(header))
            {
                var payload = new byte[BitConverter.ToUInt32(header, 0)];
                if (payload.Length == 0 || !ReadExactly(payload)) break;
                var request = Json.DeserializeObject(Encoding.UTF8.GetString(payload)) as IDictionary<string, object>;
                if (request == null) continue;
                if (Text(request, "method") == "shutdown")
                {
                    Reply(request, 0, string.Empty);
                    break;
                }
                // Requests are answered as they finish, so a slow one does not hold up the rest.
                Task.Run(() => Handle(request));
            }
            StopListener();
            return 0;
        }

        private static bool ReadExactly(byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = _pipe.Read(buffer, offset, buffer.Length - offset);
                if (read == 0) return false;
                offset += read;
            }
            return true;
        }

        private static void Reply(IDictionary<string, object> request, int code, object data)
        {
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
            {
                { "id", Text(request, "id") },
                { "method", Text(request, "method") },
                { "code", code },
                { "data", data }
            }));
            lock (WriteGate)
            {
                _pipe.Write(BitConverter.GetBytes((uint)payload.Length), 0, 4);
                _pipe.Write(payload, 0, payload.Length);
                _pipe.Flush();
            }
        }

        private static void Handle(IDictionary<string, object> request)
        {
            object result;
            try
            {
                object data;
                request.TryGetValue("data", out data);
                result = Invoke(Text(request, "method"), data);
            }
            catch (Exception e)
            {
                Reply(request, 1, e.Message);
                return;
            }
            Reply(request, 0, result);
        }

        private static object Invoke(string method, object data)
        {
            switch (method)
            {
                case "initClash":
                    _homeDirectory = Text(Parameters(data), "home-dir");
                    Directory.CreateDirectory(_homeDirectory);
                    return string.Empty;
                case "validateConfig":
                    LoadProxies(Convert.ToString(data, CultureInfo.InvariantCulture));
                    return string.Empty;
                case "setupConfig":
                    return SetupConfig(Parameters(data));
                case "updateConfig":
                    var update = Parameters(data);
                    lock (StateGate)
                    {
                        _mixedPort = Convert.ToInt32(update["mixed-port"], CultureInfo.InvariantCulture);
                        _mode = Text(update, "mode");
                        _tun = Convert.ToBoolean(((IDictionary<string, object>)update["tun"])["enable"], CultureInfo.InvariantCulture);
                    }
                    return string.Empty;
                case "startListener":
                    StartListener();
                    return string.Empty;
                case "stopListener":
                    StopListener();
                    return string.Empty;
                case "getProxies":
                    return Json.Serialize(new Dictionary<string, object> { { "proxies", ProxyStates() } });
                case "changeProxy":
                    ChangeProxy(Parameters(data));
                    return string.Empty;
                case "asyncTestDelay":
                    return TestDelay(Parameters(data));
                case "getTraffic":
                    return Json.Serialize(new Dictionary<string, object> { { "up", Interlocked.Read(ref _up) }, { "down", Interlocked.Read(ref _down) } });
                case "hostedFallbackRequest":
                    return Json.Serialize(HostedRequest(Parameters(data)));
                default:
                    throw new InvalidOperationException("不支持的核心方法：" + method);
            }
        }

        /// <summary>
        /// Reads a configuration and returns its proxies and groups by name, with the built-in
        /// DIRECT and REJECT; a file that does not parse or holds no proxies throws.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> LoadProxies(string path)
        {
            IDictionary root;
            try
            {
                root = new DeserializerBuilder().Build().Deserialize<object>(File.ReadAllText(path, Encoding.UTF8)) as IDictionary;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("配置文件无法解析：" + e.Message);
            }
            var proxies = root == null ? null : root["proxies"] as IList;
            if (proxies == null || proxies.Count == 0) throw new InvalidOperationException("配置文件中没有可用的代理节点。");
            var result = new Dictionary<string, Dictionary<string, object>>
            {
                { "DIRECT", new Dictionary<string, object> { { "name", "DIRECT" }, { "type", "Direct" } } },
                { "REJECT", new Dictionary<string, object> { { "name", "REJECT" }, { "type", "Reject" } } }
            };
            var groups = root.Contains("proxy-groups") ? root["proxy-groups"] as IList : null;
            foreach (var item in proxies.Cast<object>().Concat(groups == null ? new object[0] : groups.Cast<object>()))
            {
                var map = item as IDictionary;
                if (map == null || !map.Contains("name")) throw new InvalidOperationException("配置文件中的节点缺少名称。");
                var entry = map.Keys.Cast<object>().ToDictionary(key => Convert.ToString(key, CultureInfo.InvariantCulture), key => map[key]);
                result[Convert.ToString(map["name"], CultureInfo.InvariantCulture)] = entry;
            }
            return result;
        }

        private static object SetupConfig(IDictionary<string, object> parameters)
        {
            var proxies = LoadProxies(Text(parameters, "config-path"));
            var selected = new Dictionary<string, string>();
            foreach (var group in proxies.Values.Where(IsSelectGroup))
            {
                selected[Convert.ToString(group["name"], CultureInfo.InvariantCulture)] = Members(group).FirstOrDefault();
            }
            var wanted = parameters["selected-map"] as IDictionary<string, object>;
            if (wanted != null)
            {
                foreach (var choice in wanted)
                {
                    Dictionary<string, object> group;
                    var name = Convert.ToString(choice.Value, CultureInfo.InvariantCulture);
                    if (proxies.TryGetValue(choice.Key, out group) && IsSelectGroup(group) && Members(group).Contains(name)) selected[choice.Key] = name;
                }
            }
            lock (StateGate)
            {
                _proxies = proxies;
                _selected = selected;
                _testUrl = Text(parameters, "test-url");
            }
            return string.Empty;
        }

        private static bool IsSelectGroup(Dictionary<string, object> proxy)
        {
            return proxy.ContainsKey("proxies") && string.Equals(Convert.ToString(proxy["type"], CultureInfo.InvariantCulture), "select", StringComparison.OrdinalIgnoreCase);
        }

        private static List<string> Members(Dictionary<string, object> proxy)
        {
            object members;
            var list = proxy.TryGetValue("proxies", out members) ? members as IList : null;
            return list == null ? new List<string>() : list.Cast<object>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// Group types are reported under the core's names (select is Selector); proxies keep the
        /// type of the configuration.
        /// </summary>
        private static Dictionary<string, object> ProxyStates()
        {
            var groupTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "select", "Selector" }, { "fallback", "Fallback" }, { "url-test", "URLTest" }, { "load-balance", "LoadBalance" }, { "relay", "Relay" }
            };
            var result = new Dictionary<string, object>();
            lock (StateGate)
            {
                foreach (var proxy in _proxies)
                {
                    var type = Convert.ToString(proxy.Value["type"], CultureInfo.InvariantCulture);
                    var state = new Dictionary<string, object> { { "name", proxy.Key }, { "type", type } };
                    if (proxy.Value.ContainsKey("proxies"))
                    {
                        string groupType;
                        state["type"] = groupTypes.TryGetValue(type, out groupType) ? groupType : type;
                        state["all"] = Members(proxy.Value);
                        if (IsSelectGroup(proxy.Value)) state["now"] = _selected[proxy.Key];
                    }
                    result[proxy.Key] = state;
                }
            }
            return result;
        }

        private static void ChangeProxy(IDictionary<string, object> parameters)
        {
            var groupName = Text(parameters, "group-name");
            var proxyName = Text(parameters, "proxy-name");
            lock (StateGate)
            {
                Dictionary<string, object> group;
                if (!_proxies.TryGetValue(groupName, out group) || !IsSelectGroup(group)) throw new InvalidOperationException("找不到可切换的代理组：" + groupName);
                if (!Members(group).Contains(proxyName)) throw new InvalidOperationException("代理组 " + groupName + " 中没有节点 " + proxyName);
                _selected[groupName] = proxyName;
            }
        }

        /// <summary>
        /// The TCP connect time to the proxy's server and port; a group is measured through its
        /// current member (the first one when it has no selection).
        /// </summary>
        private static string TestDelay(IDictionary<string, object> parameters)
        {
            var name = Text(parameters, "proxy-name");
            var timeout = Convert.ToInt32(parameters["timeout"], CultureInfo.InvariantCulture);
            string host = null;
            int port = 0;
            lock (StateGate)
            {
                var current = name;
                for (int depth = 0; depth < 8 && current != null; depth++)
                {
                    Dictionary<string, object> proxy;
                    if (!_proxies.TryGetValue(current, out proxy)) break;
                    if (!proxy.ContainsKey("proxies"))
                    {
                        object server, serverPort;
                        proxy.TryGetValue("server", out server);
                        proxy.TryGetValue("port", out serverPort);
                        host = server == null ? null : Convert.ToString(server, CultureInfo.InvariantCulture);
                        int.TryParse(Convert.ToString(serverPort, CultureInfo.InvariantCulture), out port);
                        break;
                    }
                    string selected;
                    current = _selected.TryGetValue(current, out selected) ? selected : Members(proxy).FirstOrDefault();
                }
            }
            int value = -1;
            if (!string.IsNullOrEmpty(host) && port > 0 && port < 65536)
            {
                using (var client = new TcpClient())
                {
                    var watch = Stopwatch.StartNew();
                    try
                    {
                        var connect = client.ConnectAsync(host, port);
                        if (connect.Wait(timeout) && client.Connected) value = (int)watch.ElapsedMilliseconds;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return Json.Serialize(new Dictionary<string, object> { { "name", name }, { "value", value } });
        }

        private static void StartListener()
        {
            lock (StateGate)
            {
                if (_listener != null) return;
                _listener = new TcpListener(IPAddress.Loopback, _mixedPort);
                _listener.Start();
                var listener = _listener;
                Task.Run(() => AcceptLoop(listener));
            }
        }

        private static void StopListener()
        {
            lock (StateGate)
            {
                if (_listener == null) return;
                _listener.Stop();
                _listener = null;
            }
        }

        /// <summary>
        /// Takes in what a client sends, answers 502 since there is no engine to carry it, and
        /// counts both directions.
        /// </summary>
        private static async Task AcceptLoop(TcpListener listener)
        {
            var answer = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            var stream = client.GetStream();
                            var buffer = new byte[16 * 1024];
                            var read = stream.ReadAsync(buffer, 0, buffer.Length);
                            if (await Task.WhenAny(read, Task.Delay(5000)).ConfigureAwait(false) == read && read.Result > 0)
                            {
                                Interlocked.Add(ref _up, read.Result);
                                await stream.WriteAsync(answer, 0, answer.Length).ConfigureAwait(false);
                                Interlocked.Add(ref _down, answer.Length);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Dials each candidate in turn (only the first with exact_candidates or single_route) and
        /// returns the first answer; a failure reports the stage the last attempt reached.
        /// </summary>
        private static Dictionary<string, object> HostedRequest(IDictionary<string, object> payload)
        {
            var uri = new Uri(Text(payload, "url"));
            var candidates = ((IList)payload["candidates"]).Cast<object>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)).Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
            if (payload.ContainsKey("exact_candidates") || payload.ContainsKey("single_route")) candidates = candidates.Take(1).ToList();
            int attemptTimeout = payload.ContainsKey("attempt_timeout_ms") ? Convert.ToInt32(payload["attempt_timeout_ms"], CultureInfo.InvariantCulture) : 15000;
            string stage = "connect";
            foreach (var candidate in candidates)
            {
                var attempt = new HostedAttempt(uri, candidate, attemptTimeout);
                try
                {
                    return attempt.Send(
                        Text(payload, "method").ToUpperInvariant(),
                        (IDictionary<string, object>)payload["headers"],
                        Convert.FromBase64String(Text(payload, "body")),
                        Convert.ToInt32(payload["max_response_bytes"], CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    stage = attempt.Stage;
                }
            }
            return new Dictionary<string, object> { { "ok", false }, { "error_stage", stage } };
        }

        private static IDictionary<string, object> Parameters(object data)
        {
            return (IDictionary<string, object>)Json.DeserializeObject(Convert.ToString(data, CultureInfo.InvariantCulture));
        }

        private static string Text(IDictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }
    }

    /// <summary>
    /// One HTTPS exchange with the URL's host as TLS server name and Host header, dialled at one
    /// candidate address. Stage tells how far it got.
    /// </summary>
    internal sealed class HostedAttempt
    {
        private readonly Uri _uri;
        private readonly string _candidate;
        private readonly int _timeoutMilliseconds;

        public HostedAttempt(Uri uri, string candidate, int timeoutMilliseconds)
        {
            _uri = uri;
            _candidate = candidate;
            _timeoutMilliseconds = timeoutMilliseconds;
            Stage = "connect";
        }

        public string Stage { get; private set; }

        public Dictionary<string, object> Send(string method, IDictionary<string, object> headers, byte[] body, int maximumResponseBytes)
        {
            using (var client = new TcpClient())
            using (var deadline = new CancellationTokenSource(_timeoutMilliseconds))
            using (deadline.Token.Register(client.Close))
            {
                client.ConnectAsync(_candidate, _uri.Port).Wait(deadline.Token);
                Stage = "tls";
                using (var tls = new SslStream(client.GetStream(), false))
                {
                    // Default validation: the chain must be trusted and the name must be the URL's host.
                    tls.AuthenticateAsClient(_uri.Host);
                    Stage = "send";
                    var request = new StringBuilder();
                    request.Append(method).Append(' ').Append(_uri.PathAndQuery).Append(" HTTP/1.0\r\n");
                    request.Append("Host: ").Append(_uri.IsDefaultPort ? _uri.Host : _uri.Authority).Append("\r\n");
                    foreach (var header in headers)
                    {
                        if (header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) || header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase)) continue;
                        request.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
                    }
                    if (body.Length > 0 || method == "POST") request.Append("Content-Length: ").Append(body.Length).Append("\r\n");
                    request.Append("Connection: close\r\n\r\n");
                    var head = Encoding.UTF8.GetBytes(request.ToString());
                    tls.Write(head, 0, head.Length);
                    tls.Write(body, 0, body.Length);
                    tls.Flush();
                    Stage = "receive";
                    return ReadResponse(tls, maximumResponseBytes);
                }
            }
        }

        /// <summary>
        /// Reads to the end of the connection; a body past maximumResponseBytes fails the attempt.
        /// </summary>
        private static Dictionary<string, object> ReadResponse(Stream stream, int maximumResponseBytes)
        {
            var received = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int headerEnd = -1;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                received.Write(buffer, 0, read);
                if (headerEnd < 0) headerEnd = IndexOfHeaderEnd(received.GetBuffer(), (int)received.Length);
                if (headerEnd < 0 ? received.Length > 64 * 1024 : received.Length - headerEnd - 4 > maximumResponseBytes)
                {
                    throw new InvalidDataException("response too large");
                }
            }
            if (headerEnd < 0) throw new InvalidDataException("incomplete response");
            var bytes = received.ToArray();
            var lines = Encoding.ASCII.GetString(bytes, 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var status = lines[0].Split(' ');
            var responseHeaders = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var name = line.Substring(0, colon).Trim();
                object values;
                if (!responseHeaders.TryGetValue(name, out values)) responseHeaders[name] = values = new List<string>();
                ((List<string>)values).Add(line.Substring(colon + 1).Trim());
            }
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "status_code", int.Parse(status[1], CultureInfo.InvariantCulture) },
                { "headers", responseHeaders },
                { "body", Convert.ToBase64String(bytes, headerEnd + 4, bytes.Length - headerEnd - 4) }
            };
        }

        private static int IndexOfHeaderEnd(byte[] bytes, int length)
        {
            for (int i = 0; i + 3 < length; i++)
            {
                if (bytes[i] == '\r' && bytes[i + 1] == '\n' && bytes[i + 2] == '\r' && bytes[i + 3] == '\n') return i;
            }
            return -1;
        }
    }
}
