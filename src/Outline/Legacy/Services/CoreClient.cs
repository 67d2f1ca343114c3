/*
 * Runs an external core executable as a child process and exchanges length-prefixed UTF-8 JSON
 * frames with it over a named pipe that this class creates as the server. StartAsync creates the
 * pipe, launches the core with the pipe path, waits for it to connect, then starts a background
 * read loop and sends the initialisation request. Each request gets a fresh id and a completion in
 * _pending, is written under a single-writer gate, and is finished when the read loop sees a reply
 * with the same id; frames without an id are raised as events instead. The first failure anywhere
 * sets _connectionFaulted once, tears down the pipe and process and fails every waiting request,
 * after which IsConnected reports false until StartAsync runs again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Outline.Legacy.Models;

namespace Outline.Legacy.Services
{
    public sealed class CoreClient : IDisposable
    {
        /// <summary>
        /// Default and upper bound for writing one frame: WriteFrameAsync rejects any larger value,
        /// and FrameWriteTimeoutForRequest never returns more than this.
        /// </summary>
        internal static readonly TimeSpan FrameWriteTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// 32 MiB (33,554,432 bytes) cap on a frame's payload, not counting its 4-byte length
        /// header; checked for outgoing frames and for every length header the read loop receives.
        /// </summary>
        internal const int MaximumFrameBytes = 32 * 1024 * 1024;

        /// <summary>
        /// Request id to waiting completion. InvokeAsync adds and always removes its own entry,
        /// DispatchResponse completes it, and FailPending fails whatever is still present.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<CoreResponse>> _pending =
            new ConcurrentDictionary<string, TaskCompletionSource<CoreResponse>>();

        /// <summary>
        /// Allows one writer at a time so the header and payload of one frame cannot be interleaved
        /// with another frame's bytes on the pipe.
        /// </summary>
        private readonly SemaphoreSlim _writeGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Cancelled by ShutdownAsync and Dispose; it ends the read loop and is linked into every
        /// write deadline.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();

        private NamedPipeServerStream _pipe;

        private Process _process;

        private Task _readerTask;

        /// <summary>
        /// 0 while healthy, 1 once faulted; changed only through Interlocked so exactly one caller
        /// of FaultConnection or ProcessExited performs the teardown. StartAsync resets it to 0.
        /// </summary>
        private int _connectionFaulted;

        /// <summary>
        /// Set once by ShutdownAsync and never reset, so a second ShutdownAsync on the same
        /// instance returns at once.
        /// </summary>
        private int _stopped;

        /// <summary>
        /// Raised on the read-loop thread for frames that carry no id; an exception thrown by a
        /// handler ends the read loop and faults the connection.
        /// </summary>
        public event EventHandler<CoreEventArgs> EventReceived;

        public event EventHandler CoreExited;

        public bool IsConnected
        {
            get
            {
                try
                {
                    var pipe = _pipe;
                    var process = _process;
                    // The fields are copied first because StopProcess may dispose these objects on
                    // another thread; touching a disposed pipe or process throws, which the
                    // catches below turn into false.
                    return Volatile.Read(ref _connectionFaulted) == 0 && pipe != null && pipe.IsConnected && process != null &&
                           !process.HasExited;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Does nothing if already connected. A startupWriteTimeoutMilliseconds of 0 keeps the 10 s
        /// write limit and ignores the caller token during the write; any other value must lie in
        /// (0, 10000], for example 2500 gives the initialisation frame 2.5 s or until the caller
        /// cancels, and a value outside that range throws from WriteFrameAsync.
        /// </summary>
        public async Task StartAsync(
            string coreExecutablePath,
            string homeDirectory,
            int configVersion = 1,
            bool elevated = false,
            CancellationToken cancellationToken = default(CancellationToken),
            int startupWriteTimeoutMilliseconds = 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsConnected)
            {
                return;
            }
            // Clears an earlier fault so a restart can report connected again; the old pipe and
            // process fields are simply replaced below.
            Interlocked.Exchange(ref _connectionFaulted, 0);
            if (!File.Exists(coreExecutablePath))
            {
                // The file check happens before the try block, so this failure leaves the fault
                // flag and any earlier objects untouched.
                throw new FileNotFoundException("未找到代理核心文件，请重新安装客户端。", coreExecutablePath);
            }
            Directory.CreateDirectory(homeDirectory);

            // A new random name each start; the "N" format gives 32 hex digits with no separators.
            var pipeName = "FlClashCore_" + Guid.NewGuid().ToString("N");
            var pipeSecurity = new PipeSecurity();
            // Allow the de-elevated interactive app process to reconnect to the
            // elevated helper, while retaining administrator and service control.
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
                    WellKnownSidType.AuthenticatedUserSid,
                    null),
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes |
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes |
                PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.CreateNewInstance |
                PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
                    WellKnownSidType.LocalSystemSid,
                    null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
                    WellKnownSidType.BuiltinAdministratorsSid,
                    null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            // One instance only, byte stream mode, and asynchronous I/O, which the FromAsync wait
            // and the WriteAsync/ReadAsync calls below rely on.
            _pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                65536,
                65536,
                pipeSecurity);

            // The pipe path is passed as a single quoted argument. When elevated, shell execution
            // with the "runas" verb is used, and CreateNoWindow is set only when not elevated
            // because it has no effect under shell execution.
            _process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = coreExecutablePath,
                    Arguments = Quote("\\\\.\\pipe\\" + pipeName),
                    WorkingDirectory = Path.GetDirectoryName(coreExecutablePath),
                    UseShellExecute = elevated,
                    Verb = elevated ? "runas" : string.Empty,
                    CreateNoWindow = !elevated,
                    WindowStyle = ProcessWindowStyle.Hidden
                },
                EnableRaisingEvents = true
            };
            // Subscribed before Start, with EnableRaisingEvents set, so an exit during startup is
            // still seen and marks the session faulted.
            _process.Exited += ProcessExited;
            try
            {
                if (!_process.Start())
                {
                    throw new InvalidOperationException("代理核心启动失败，请重启客户端后再试。");
                }
                Task connected = Task.Factory.FromAsync(
                    _pipe.BeginWaitForConnection,
                    _pipe.EndWaitForConnection,
                    null);
                // The caller's token also ends this delay, so on cancellation the delay still wins
                // the race; the next line turns that case into OperationCanceledException, and a
                // plain 15 s expiry into TimeoutException.
                Task timeout = Task.Delay(TimeSpan.FromSeconds(15), cancellationToken);
                Task winner = await Task.WhenAny(connected, timeout).ConfigureAwait(false);
                if (winner != connected)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("代理核心启动超时，请检查安全软件是否拦截。");
                }
                // Awaited again so an error from the connection wait is rethrown rather than
                // ignored.
                await connected.ConfigureAwait(false);
                // The reader must be running before initialisation, because the reply to initClash
                // only reaches _pending through the read loop; without it the request would wait
                // its full 30 s.
                _readerTask = Task.Run(() => ReadLoopAsync(_lifetime.Token));
                await InitializeAsync(
                        homeDirectory,
                        configVersion,
                        cancellationToken,
                        startupWriteTimeoutMilliseconds != 0
                            ? TimeSpan.FromMilliseconds(startupWriteTimeoutMilliseconds)
                            : (TimeSpan?)null,
                        startupWriteTimeoutMilliseconds != 0)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any failure after the pipe exists disposes it, kills the child and marks the
                // session faulted before the exception reaches the caller.
                FaultConnection(exception);
                throw;
            }
        }

        /// <summary>
        /// Sends "initClash"; the parameters go through InvokeJsonAsync, so the frame's data field
        /// is a JSON text string, not a nested object.
        /// </summary>
        public Task<object> InitializeAsync(
            string homeDirectory,
            int configVersion,
            CancellationToken cancellationToken,
            TimeSpan? frameWriteTimeout = null,
            bool frameWriteUsesCallerDeadline = false)
        {
            return InvokeJsonAsync(
                "initClash",
                new Dictionary<string, object>
                {
                    {"home-dir", homeDirectory},
                    {"version", configVersion}
                },
                cancellationToken,
                frameWriteTimeout,
                frameWriteUsesCallerDeadline);
        }

        /// <summary>
        /// The path is sent as the data value itself, not wrapped in a JSON object.
        /// </summary>
        public Task<object> ValidateConfigAsync(string configPath, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync(
                "validateConfig",
                configPath,
                cancellationToken);
        }

        public Task<object> SetupConfigAsync(
            string configPath,
            IDictionary<string, string> selectedMap,
            string testUrl,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Null arguments become an empty map, a fixed default test address and an empty path,
            // so the core always receives all three keys.
            return InvokeJsonAsync(
                "setupConfig",
                new Dictionary<string, object>
                {
                    {"selected-map", selectedMap ?? new Dictionary<string, string>()},
                    {"test-url", string.IsNullOrWhiteSpace(testUrl) ? "https://www.gstatic.com/generate_204" : testUrl},
                    {"config-path", configPath ?? string.Empty}
                },
                cancellationToken);
        }

        public Task<object> UpdateRuntimeAsync(bool tunEnabled, int mixedPort, string mode = "rule", string stack = "mixed", CancellationToken cancellationToken = default(CancellationToken))
        {
            // Only enable and stack vary; a null stack is sent as null, unlike mode, which falls
            // back to "rule" below.
            var tun = new Dictionary<string, object>
            {
                {"enable", tunEnabled},
                {"device", "Outline"},
                {"stack", stack},
                {"auto-route", true},
                {"dns-hijack", new[] {"any:53", "tcp://any:53"}},
                {"route-address", new string[0]}
            };
            // Every other runtime setting in this request is fixed, so each call overwrites them
            // with these values.
            return InvokeJsonAsync(
                "updateConfig",
                new Dictionary<string, object>
                {
                    {"tun", tun},
                    {"mixed-port", mixedPort},
                    {"allow-lan", false},
                    {"find-process-mode", "off"},
                    {"mode", mode ?? "rule"},
                    {"log-level", "info"},
                    {"ipv6", false},
                    {"tcp-concurrent", true},
                    {"external-controller", ""},
                    {"unified-delay", true},
                    {"geo-auto-update", false},
                    {"geo-update-interval", 24}
                },
                cancellationToken);
        }

        public Task<object> GetProxiesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync("getProxies", null, cancellationToken);
        }

        public Task<object> ChangeProxyAsync(string groupName, string proxyName, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeJsonAsync(
                "changeProxy",
                new Dictionary<string, object>
                {
                    {"group-name", groupName},
                    {"proxy-name", proxyName}
                },
                cancellationToken);
        }

        /// <summary>
        /// The timeout is only forwarded to the core; the client still waits the default 30 s for a
        /// reply, so a value above 30000 ms lets the client give up first.
        /// </summary>
        public Task<object> TestDelayAsync(string proxyName, int timeoutMilliseconds = 5000, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeJsonAsync(
                "asyncTestDelay",
                new Dictionary<string, object>
                {
                    {"proxy-name", proxyName},
                    {"test-url", "https://www.gstatic.com/generate_204"},
                    {"timeout", timeoutMilliseconds}
                },
                cancellationToken);
        }

        /// <summary>
        /// The payload is built and validated before anything is sent, and since this method is not
        /// async, an invalid combination throws directly from the call rather than from the
        /// returned task.
        /// </summary>
        public Task<object> HostedFallbackRequestAsync(
            string url,
            string method,
            IDictionary<string, string> headers,
            byte[] body,
            IEnumerable<string> serverCandidates,
            CancellationToken cancellationToken = default(CancellationToken),
            int maximumResponseBytes = 2097152,
            bool exactCandidates = false,
            int attemptTimeoutMilliseconds = 0,
            bool singleRoute = false)
        {
            IDictionary<string, object> payload = BuildHostedFallbackRequestPayload(
                url,
                method,
                headers,
                body,
                serverCandidates,
                maximumResponseBytes,
                exactCandidates,
                attemptTimeoutMilliseconds,
                singleRoute);
            // Waits up to 50 s for the reply, and the caller's token also bounds the frame write
            // only in exact-candidate or single-route mode.
            return InvokeAsync(
                "hostedFallbackRequest",
                JsonHelper.Serialize(payload),
                cancellationToken,
                TimeSpan.FromSeconds(50),
                FrameWriteTimeoutForRequest(exactCandidates, attemptTimeoutMilliseconds),
                exactCandidates || singleRoute);
        }

        /// <summary>
        /// Rules: exact and single-route modes exclude each other; either needs exactly one
        /// candidate; exact allows only GET and single-route only POST; exact needs an attempt
        /// timeout within the HostedFallbackService bounds, and any other request must pass 0.
        /// </summary>
        internal static IDictionary<string, object> BuildHostedFallbackRequestPayload(
            string url,
            string method,
            IDictionary<string, string> headers,
            byte[] body,
            IEnumerable<string> serverCandidates,
            int maximumResponseBytes,
            bool exactCandidates = false,
            int attemptTimeoutMilliseconds = 0,
            bool singleRoute = false)
        {
            // The candidates are copied once so the sequence is enumerated a single time and the
            // length check matches what is sent.
            var candidates = serverCandidates == null
                ? new string[0]
                : new List<string>(serverCandidates).ToArray();
            if (exactCandidates && singleRoute)
            {
                throw new ArgumentException("精确读取与单线路写入模式不能同时启用。", "singleRoute");
            }
            if ((exactCandidates || singleRoute) && candidates.Length != 1)
            {
                throw new ArgumentException("单线路请求必须且只能包含一个地址。", "serverCandidates");
            }
            if (exactCandidates && !string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("精确候选读取只允许 GET。", "method");
            }
            if (singleRoute && !string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("获胜线路写入只允许 POST。", "method");
            }
            var payload = new Dictionary<string, object>
            {
                {"url", url ?? string.Empty},
                {"method", method ?? string.Empty},
                {"headers", headers ?? new Dictionary<string, string>()},
                {"body", Convert.ToBase64String(body ?? new byte[0])},
                {"candidates", candidates},
                {"max_response_bytes", maximumResponseBytes}
            };
            if (exactCandidates)
            {
                payload["exact_candidates"] = true;
            }
            if (singleRoute)
            {
                payload["single_route"] = true;
            }
            // For example, exact mode with 0 throws here, and a non-exact request with 1500 throws
            // below because of !exactCandidates.
            if (exactCandidates && attemptTimeoutMilliseconds == 0)
            {
                throw new ArgumentOutOfRangeException("attemptTimeoutMilliseconds");
            }
            if (attemptTimeoutMilliseconds != 0)
            {
                if (!exactCandidates ||
                    attemptTimeoutMilliseconds < HostedFallbackService.MinimumExactAttemptMilliseconds ||
                    attemptTimeoutMilliseconds > HostedFallbackService.MaximumExactAttemptMilliseconds)
                {
                    throw new ArgumentOutOfRangeException("attemptTimeoutMilliseconds");
                }
                payload["attempt_timeout_ms"] = attemptTimeoutMilliseconds;
            }
            return payload;
        }

        public Task<object> StartListenerAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync("startListener", null, cancellationToken);
        }

        public Task<object> StopListenerAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync("stopListener", null, cancellationToken);
        }

        public Task<object> GetTrafficAsync(bool onlyProxy = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync("getTraffic", onlyProxy, cancellationToken);
        }

        /// <summary>
        /// Flow: register a completion under a new id, write the frame, then wait for the read loop
        /// to complete it. A non-zero Code becomes CoreInvocationException, and Code 0 returns Data
        /// as parsed.
        /// </summary>
        public async Task<object> InvokeAsync(
            string method,
            object data,
            CancellationToken cancellationToken = default(CancellationToken),
            TimeSpan? timeout = null,
            TimeSpan? frameWriteTimeout = null,
            bool frameWriteUsesCallerDeadline = false)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("代理核心尚未就绪。");
            }
            string id = Guid.NewGuid().ToString("N");
            var completion = new TaskCompletionSource<CoreResponse>();
            // With a fresh GUID this fails only on a duplicate id; the check keeps one completion
            // per id.
            if (!_pending.TryAdd(id, completion))
            {
                throw new InvalidOperationException("无法创建核心请求。");
            }
            try
            {
                byte[] frame = Encoding.UTF8.GetBytes(JsonHelper.Serialize(new Dictionary<string, object>
                {
                    {"id", id},
                    {"method", method},
                    {"data", data}
                }));
                // A write failure or write timeout faults the whole connection inside
                // WriteFrameAsync before the exception reaches this point.
                await WriteFrameAsync(
                        frame,
                        cancellationToken,
                        frameWriteTimeout ?? FrameWriteTimeout,
                        frameWriteUsesCallerDeadline)
                    .ConfigureAwait(false);
                // The reply timer starts only after the write finishes, and defaults to 30 s.
                // Timing out here does not fault the connection; the finally removes the id, so a
                // late reply is dropped by DispatchResponse.
                Task timeoutTask = Task.Delay(timeout ?? TimeSpan.FromSeconds(30), cancellationToken);
                Task winner = await Task.WhenAny(completion.Task, timeoutTask).ConfigureAwait(false);
                if (winner != completion.Task)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("核心操作超时，请稍后重试。");
                }
                // Awaited rather than read directly so an exception set by FailPending is rethrown
                // to the caller.
                CoreResponse response = await completion.Task.ConfigureAwait(false);
                if (response.Code != 0)
                {
                    throw new CoreInvocationException(method, ResponseMessage(response.Data));
                }
                return response.Data;
            }
            finally
            {
                // Runs on every path, so _pending holds only requests still being awaited.
                TaskCompletionSource<CoreResponse> ignoredCompletion;
                _pending.TryRemove(id, out ignoredCompletion);
            }
        }

        /// <summary>
        /// Serialises the parameters to JSON text and sends it as the data value with the default
        /// 30 s reply timeout.
        /// </summary>
        private Task<object> InvokeJsonAsync(
            string method,
            object parameters,
            CancellationToken cancellationToken,
            TimeSpan? frameWriteTimeout = null,
            bool frameWriteUsesCallerDeadline = false)
        {
            return InvokeAsync(
                method,
                JsonHelper.Serialize(parameters),
                cancellationToken,
                null,
                frameWriteTimeout,
                frameWriteUsesCallerDeadline);
        }

        /// <summary>
        /// Runs its body once: asks the core to shut down (3 s reply limit, errors ignored), then
        /// cancels the lifetime token to end the read loop, kills the child with a wait of up to 3
        /// s, and fails anything still pending.
        /// </summary>
        public async Task ShutdownAsync()
        {
            if (Interlocked.Exchange(ref _stopped, 1) != 0)
            {
                return;
            }
            try
            {
                if (IsConnected)
                {
                    await InvokeAsync("shutdown", null, CancellationToken.None, TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                }
            }
            catch
            {
            }
            finally
            {
                _lifetime.Cancel();
                StopProcess(true);
                FailPending(new InvalidOperationException("代理核心已停止。"));
            }
        }

        /// <summary>
        /// Frame layout: a 4-byte little-endian unsigned length, then the payload. For a 300-byte
        /// payload (0x12C) the header bytes are 2C 01 00 00.
        /// </summary>
        private async Task WriteFrameAsync(
            byte[] payload,
            CancellationToken cancellationToken,
            TimeSpan frameWriteTimeout,
            bool usesCallerDeadline)
        {
            if (payload.Length == 0 || payload.Length > MaximumFrameBytes)
            {
                throw new InvalidOperationException("核心请求数据无效。");
            }
            // The timeout must be greater than zero and at most FrameWriteTimeout (10 s).
            if (frameWriteTimeout <= TimeSpan.Zero || frameWriteTimeout > FrameWriteTimeout)
            {
                throw new ArgumentOutOfRangeException("frameWriteTimeout");
            }
            byte[] header = BitConverter.GetBytes((uint)payload.Length);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(header);
            }
            // Waiting for the gate always honours the caller token, even when the write itself
            // ignores it.
            await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The write deadline is always tied to the lifetime token, and to the caller token
                // only when usesCallerDeadline is set.
                using (var writeDeadline = usesCallerDeadline
                           ? CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken)
                           : CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token))
                {
                    writeDeadline.CancelAfter(frameWriteTimeout);
                    // Cancelling the deadline for any reason, whether the timeout, shutdown or a
                    // linked caller cancel, faults the connection. A frame cut off partway would
                    // leave the length-prefixed stream out of step, and this tears down the pipe
                    // rather than relying on WriteAsync observing the token alone.
                    using (writeDeadline.Token.Register(
                               () => FaultConnection(new TimeoutException("向代理核心写入请求超时。"))))
                    {
                        try
                        {
                            await _pipe.WriteAsync(header, 0, header.Length, writeDeadline.Token).ConfigureAwait(false);
                            await _pipe.WriteAsync(payload, 0, payload.Length, writeDeadline.Token).ConfigureAwait(false);
                            await _pipe.FlushAsync(writeDeadline.Token).ConfigureAwait(false);
                        }
                        catch (Exception exception)
                        {
                            FaultConnection(exception);
                            throw;
                        }
                    }
                }
            }
            finally
            {
                // Released on every path, including after a fault, so later writers are not
                // blocked forever.
                _writeGate.Release();
            }
        }

        /// <summary>
        /// Returns 10 s unless in exact mode, where it is the smaller of the attempt timeout and 10
        /// s. For example, 4000 ms gives 4 s and 15000 ms gives 10 s.
        /// </summary>
        private static TimeSpan FrameWriteTimeoutForRequest(bool exactCandidates, int attemptTimeoutMilliseconds)
        {
            if (!exactCandidates)
            {
                return FrameWriteTimeout;
            }
            var attemptTimeout = TimeSpan.FromMilliseconds(attemptTimeoutMilliseconds);
            return attemptTimeout < FrameWriteTimeout ? attemptTimeout : FrameWriteTimeout;
        }

        internal static TimeSpan FrameWriteTimeoutForSelfTest(bool exactCandidates, int attemptTimeoutMilliseconds)
        {
            return FrameWriteTimeoutForRequest(exactCandidates, attemptTimeoutMilliseconds);
        }

        /// <summary>
        /// Reads header, validates the length, reads the payload and dispatches it, until the
        /// lifetime token is cancelled or an error occurs. Cancellation by the lifetime token exits
        /// quietly; any other exception, including end of stream, bad JSON or a throwing event
        /// handler, faults the connection.
        /// </summary>
        private async Task ReadLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                byte[] header = new byte[4];
                while (!cancellationToken.IsCancellationRequested)
                {
                    await ReadExactlyAsync(_pipe, header, cancellationToken).ConfigureAwait(false);
                    // The reused header buffer is reversed in place only on big-endian hosts; the
                    // next read overwrites it anyway.
                    if (!BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(header);
                    }
                    uint length = BitConverter.ToUInt32(header, 0);
                    // A zero length or one above 32 MiB ends the loop, since the stream can no
                    // longer be trusted to be aligned on frame boundaries.
                    if (length == 0 || length > MaximumFrameBytes)
                    {
                        throw new InvalidDataException("核心返回的数据长度无效。");
                    }
                    byte[] payload = new byte[length];
                    await ReadExactlyAsync(_pipe, payload, cancellationToken).ConfigureAwait(false);
                    DispatchResponse(Encoding.UTF8.GetString(payload));
                }
            }
            catch (OperationCanceledException exception)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    FaultConnection(exception);
                }
            }
            catch (Exception exception)
            {
                FaultConnection(exception);
            }
        }

        /// <summary>
        /// Frames with a missing or empty id go to EventReceived; frames with an id complete the
        /// matching request. Replies whose id is no longer pending are dropped, and TrySetResult
        /// ignores a second reply for the same id.
        /// </summary>
        private void DispatchResponse(string json)
        {
            IDictionary<string, object> map = JsonHelper.ObjectMap(JsonHelper.DeserializeCoreFrame(json));
            if (map == null)
            {
                throw new InvalidDataException("核心返回的数据格式无效。");
            }
            object id;
            object method;
            object data;
            object code;
            map.TryGetValue("id", out id);
            map.TryGetValue("method", out method);
            map.TryGetValue("data", out data);
            map.TryGetValue("code", out code);
            string responseId = JsonHelper.StringValue(id);
            if (string.IsNullOrEmpty(responseId))
            {
                var eventHandler = EventReceived;
                if (eventHandler != null)
                {
                    // Handlers run synchronously on the reader thread, so a slow handler delays
                    // every reply behind it.
                    eventHandler(this, new CoreEventArgs(JsonHelper.StringValue(method), data));
                }
                return;
            }
            TaskCompletionSource<CoreResponse> completion;
            if (_pending.TryGetValue(responseId, out completion))
            {
                completion.TrySetResult(new CoreResponse { Code = JsonHelper.IntValue(code), Data = data });
            }
        }

        /// <summary>
        /// Loops because a single ReadAsync may return fewer bytes than asked for. A return of 0
        /// means the other end closed the pipe and becomes EndOfStreamException, which the read
        /// loop treats as a fault.
        /// </summary>
        private static async Task ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
        }

        private void ProcessExited(object sender, EventArgs eventArgs)
        {
            // Mark the session dead before EventHandler returns; NamedPipe.IsConnected can remain true.
            // The first to mark it also releases the pipe and process, since a later fault then
            // returns early.
            if (Interlocked.Exchange(ref _connectionFaulted, 1) == 0)
            {
                StopProcess(false);
            }
            // Runs even when a fault already happened, so requests registered after that fault
            // still fail; CoreExited is raised only after pending requests have been failed.
            FailPending(new InvalidOperationException("代理核心意外停止，请重新连接。"));
            var handler = CoreExited;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Uses TrySetException, so already completed requests are unaffected. Entries are not
        /// removed here; each InvokeAsync removes its own. Enumerating a ConcurrentDictionary does
        /// not throw while entries are added or removed.
        /// </summary>
        private void FailPending(Exception exception)
        {
            foreach (var item in _pending)
            {
                item.Value.TrySetException(exception);
            }
        }

        /// <summary>
        /// Only the first caller tears down; the process is killed without waiting, and the
        /// original cause is kept as the inner exception.
        /// </summary>
        private void FaultConnection(Exception exception)
        {
            if (Interlocked.Exchange(ref _connectionFaulted, 1) != 0)
            {
                return;
            }
            StopProcess(false);
            FailPending(new InvalidOperationException("与代理核心的连接已中断。", exception));
        }

        /// <summary>
        /// The pipe is disposed first, which ends blocked reads and writes on it. The child is
        /// killed only if still running, with an optional wait of up to 3000 ms, and errors are
        /// swallowed. The fields are not cleared, which is why IsConnected catches the exceptions
        /// that disposed objects throw.
        /// </summary>
        private void StopProcess(bool waitForExit = true)
        {
            try
            {
                if (_pipe != null)
                {
                    _pipe.Dispose();
                }
            }
            catch
            {
            }
            try
            {
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill();
                    if (waitForExit)
                    {
                        _process.WaitForExit(3000);
                    }
                }
            }
            catch
            {
            }
            if (_process != null)
            {
                _process.Dispose();
            }
        }

        /// <summary>
        /// Only non-blank string data is used as the error text; null or any other shape gets the
        /// fixed generic message.
        /// </summary>
        private static string ResponseMessage(object data)
        {
            if (data == null)
            {
                return "核心操作失败，请稍后重试。";
            }
            var message = data as string;
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }
            return "核心操作失败，请稍后重试。";
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash; null
        /// becomes an empty quoted string.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// On a faulted session it skips the shutdown request and only cancels the lifetime token
        /// and stops the process without waiting. Otherwise it blocks the calling thread on
        /// ShutdownAsync, which can take several seconds for the write, reply and exit waits.
        /// </summary>
        public void Dispose()
        {
            if (Volatile.Read(ref _connectionFaulted) != 0)
            {
                try { _lifetime.Cancel(); } catch { }
                StopProcess(false);
                return;
            }
            try
            {
                ShutdownAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reply from the core: Code 0 means success, and Data is the parsed data value.
        /// </summary>
        private sealed class CoreResponse
        {
            public int Code { get; set; }

            public object Data { get; set; }
        }
    }
}
