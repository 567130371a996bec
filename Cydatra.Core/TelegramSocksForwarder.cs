/*
 * Runs a loopback-only SOCKS5 CONNECT proxy on the first free port in a small fixed range,
 * relaying each accepted TCP connection through a SOCKS port supplied by a callback when one is
 * reported, or straight to the target otherwise. Start binds the listener and launches an accept
 * loop. Each accepted client gets its own handler that reads the greeting and request, opens the
 * upstream, then pumps bytes both ways until both directions end. One lock guards the listener,
 * port and set of live sockets, so Stop can snapshot and close every registered socket while
 * handlers unregister theirs in finally blocks. A session counter caps concurrent handlers, and
 * each handshake read and outbound connect is bounded by a timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Cydatra.Core
{
    /// <summary>
    /// Local SOCKS5 ingress for Telegram that is ready before Mihomo exists.
    /// Connections go through the core's SOCKS port when it is known, and out directly otherwise.
    /// UDP is deliberately refused: plain SOCKS proxies cannot carry Telegram call media.
    /// </summary>
    public sealed class TelegramSocksForwarder : IDisposable
    {
        /// <summary>
        /// Candidate ports run from BasePort to BasePort + PortCount - 1, that is 21080 to 21089,
        /// and Start keeps the first one that binds.
        /// </summary>
        public const int BasePort = 21080;
        public const int PortCount = 10;
        /// <summary>
        /// Ceiling on concurrent handlers: with 256 in flight, the next accepted connection is
        /// closed before a single byte is read.
        /// </summary>
        public const int MaxSessions = 256;
        public const int ConnectTimeoutMs = 15000;
        /// <summary>
        /// Bound on each pending read inside ReadExactAsync; a read that exceeds it closes the
        /// owning client and throws TimeoutException.
        /// </summary>
        public const int HandshakeTimeoutMs = 15000;
        /// <summary>
        /// One buffer per direction, so each pumped session holds two 16 KiB buffers.
        /// </summary>
        const int BufferSize = 16 * 1024;

        /// <summary>
        /// Values of the SOCKS5 REP field; ReplyFor maps socket errors onto these, and codes 2 and
        /// 6 are never produced.
        /// </summary>
        public const byte ReplySucceeded = 0;
        public const byte ReplyGeneralFailure = 1;
        public const byte ReplyNetworkUnreachable = 3;
        public const byte ReplyHostUnreachable = 4;
        public const byte ReplyConnectionRefused = 5;
        public const byte ReplyCommandNotSupported = 7;
        public const byte ReplyAddressTypeNotSupported = 8;

        /// <summary>
        /// Only these three ATYP values are read; any other address type is answered with reply 8.
        /// </summary>
        const byte SocksVersion = 0x05;
        const byte CommandConnect = 0x01;
        const byte AtypIpv4 = 0x01;
        const byte AtypDomain = 0x03;
        const byte AtypIpv6 = 0x04;

        /// <summary>
        /// Sent as the selected method when the client's greeting offers no no-auth method, after
        /// which the connection is dropped.
        /// </summary>
        const byte NoAcceptableMethods = 0xff;

        /// <summary>
        /// Guards _listener, _port, _sockets and _disposed; _sessions is changed only through
        /// Interlocked.
        /// </summary>
        readonly object _sync = new object();
        /// <summary>
        /// Client and upstream sockets registered by live handlers, kept so Stop can close them and
        /// fail any pending reads or writes.
        /// </summary>
        readonly HashSet<Socket> _sockets = new HashSet<Socket>();
        /// <summary>
        /// Called once per connection after its handshake, so the core's port can appear or change
        /// without restarting the forwarder.
        /// </summary>
        readonly Func<int> _upstreamSocksPort;
        TcpListener _listener;
        int _port;
        /// <summary>
        /// Handlers in flight, briefly including one that is over the cap and about to back out.
        /// </summary>
        int _sessions;
        bool _disposed;

        /// <summary>
        /// Optional sink for one-line diagnostics; Write swallows anything it throws.
        /// </summary>
        public Action<string> Log;

        public TelegramSocksForwarder(Func<int> upstreamSocksPort)
        {
            if (upstreamSocksPort == null) throw new ArgumentNullException("upstreamSocksPort");
            _upstreamSocksPort = upstreamSocksPort;
        }

        /// <summary>
        /// Reads 0 whenever nothing is listening.
        /// </summary>
        public int Port { get { lock (_sync) { return _port; } } }
        public bool IsListening { get { lock (_sync) { return _listener != null; } } }
        /// <summary>
        /// Volatile read pairs with the Interlocked updates, so no lock is needed.
        /// </summary>
        public int ActiveSessions { get { return Volatile.Read(ref _sessions); } }

        /// <summary>
        /// Returns a fresh list in ascending order on every call.
        /// </summary>
        public static IList<int> CandidatePorts()
        {
            var list = new List<int>(PortCount);
            for (int i = 0; i < PortCount; i++) list.Add(BasePort + i);
            return list;
        }

        /// <summary>
        /// Returns true when already listening, false after Dispose or when every candidate port
        /// fails to bind; binding is to the loopback address only.
        /// </summary>
        public bool Start()
        {
            lock (_sync)
            {
                if (_disposed) return false;
                if (_listener != null) return true;

                foreach (int candidate in CandidatePorts())
                {
                    var listener = new TcpListener(IPAddress.Loopback, candidate);
                    try
                    {
                        listener.Start();
                    }
                    catch (SocketException)
                    {
                        // A port already in use just moves the search on to the next candidate.
                        continue;
                    }

                    // The result is only used to append inherit=kept to the log line when
                    // ChildHandles.DenyInheritance reports false.
                    bool inherit = !ChildHandles.DenyInheritance(listener.Server);
                    _listener = listener;
                    _port = candidate;
                    // The accept loop keeps this exact instance so it can later tell whether it
                    // has been stopped or replaced.
                    Observe(AcceptLoopAsync(listener));
                    Write("tg_proxy_listen port=" + candidate.ToString(CultureInfo.InvariantCulture) + (inherit ? " inherit=kept" : string.Empty));
                    return true;
                }

                Write("tg_proxy_listen_fail ports=" + PortCount.ToString(CultureInfo.InvariantCulture));
                return false;
            }
        }

        /// <summary>
        /// Safe to call repeatedly or before Start. Fields are reset and sockets snapshotted under
        /// the lock but closed outside it; afterwards Register returns false, so handlers still in
        /// handshake cannot add sockets, and those already registered fail when their sockets
        /// close.
        /// </summary>
        public void Stop()
        {
            TcpListener listener;
            Socket[] sockets;
            int sessions;
            lock (_sync)
            {
                listener = _listener;
                _listener = null;
                _port = 0;
                sockets = new Socket[_sockets.Count];
                _sockets.CopyTo(sockets);
                _sockets.Clear();
                // Captured only for the log line.
                sessions = _sessions;
            }

            if (listener != null)
            {
                // Stopping the listener makes the pending accept fail, which ends the accept loop
                // through one of its catch branches.
                try { listener.Stop(); }
                catch (SocketException) { }
                Write("tg_proxy_stop sessions=" + sessions.ToString(CultureInfo.InvariantCulture));
            }

            foreach (var socket in sockets) CloseSocket(socket);
        }

        /// <summary>
        /// After this Start refuses to rebind; Stop still runs to release the listener and every
        /// tracked socket.
        /// </summary>
        public void Dispose()
        {
            lock (_sync) { _disposed = true; }
            Stop();
        }

        /// <summary>
        /// Each accepted client is handed off without awaiting, so one slow handshake never holds
        /// up later accepts.
        /// </summary>
        async Task AcceptLoopAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // A socket error is retried only while this listener is still the current one;
                    // after Stop nulls it, or a restart installs another instance, the loop exits.
                    lock (_sync) { if (!ReferenceEquals(_listener, listener)) return; }
                    continue;
                }

                NonInheritable(client);
                // Fire and forget; Observe keeps a faulted handler from leaving an unobserved
                // exception.
                Observe(HandleClientAsync(client));
            }
        }

        async Task HandleClientAsync(TcpClient client)
        {
            // Increment-then-check lets concurrent handlers race safely. The over-cap one undoes
            // its own increment and returns before the try, so the finally's decrement never runs
            // twice for it.
            if (Interlocked.Increment(ref _sessions) > MaxSessions)
            {
                Interlocked.Decrement(ref _sessions);
                CloseClient(client);
                return;
            }

            TcpClient upstream = null;
            // Fails once Stop has cleared the listener; the finally still closes the client and
            // releases the slot.
            bool registered = Register(client.Client);
            try
            {
                if (!registered) return;
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                // Null means the request was refused or malformed, with a reply possibly already
                // sent; timeouts and early close throw into the catch instead.
                SocksRequest request = await ReadRequestAsync(client, stream).ConfigureAwait(false);
                if (request == null) return;

                // Looked up after the handshake, so each connection uses whatever the core reports
                // at that moment.
                int socksPort = SafeUpstreamPort();
                upstream = socksPort > 0
                    ? await ConnectThroughCoreAsync(socksPort, request, client, stream).ConfigureAwait(false)
                    : await ConnectDirectAsync(request, client, stream).ConfigureAwait(false);
                if (upstream == null) return;
                // If Stop ran during the connect, the upstream is left untracked and the finally
                // closes it.
                if (!Register(upstream.Client)) return;
                await PumpAsync(client, upstream).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Per-connection relay failures are expected and must not disturb the tunnel.
            }
            finally
            {
                // Unregister before close, then release the session slot last.
                if (registered) Unregister(client.Client);
                if (upstream != null)
                {
                    Unregister(upstream.Client);
                    CloseClient(upstream);
                }
                CloseClient(client);
                Interlocked.Decrement(ref _sessions);
            }
        }

        /// <summary>
        /// A throwing callback or a value outside 1..65535 yields 0, which selects the direct path.
        /// </summary>
        int SafeUpstreamPort()
        {
            try
            {
                int port = _upstreamSocksPort();
                return port > 0 && port <= 65535 ? port : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // RFC 1928, greeting + request, accepting only the no-auth method and CONNECT.
        async Task<SocksRequest> ReadRequestAsync(TcpClient client, NetworkStream stream)
        {
            // Greeting is VER then NMETHODS, followed by NMETHODS method bytes (0 to 255 of them).
            byte[] head = new byte[2];
            await ReadExactAsync(client, stream, head, 2).ConfigureAwait(false);
            if (head[0] != SocksVersion) return null;
            byte[] methods = new byte[head[1]];
            if (methods.Length > 0) await ReadExactAsync(client, stream, methods, methods.Length).ConfigureAwait(false);
            bool noAuth = false;
            // Method 0x00 is "no authentication required" in RFC 1928.
            foreach (var method in methods) if (method == 0x00) noAuth = true;
            if (!noAuth)
            {
                await WriteAsync(stream, new byte[] { SocksVersion, NoAcceptableMethods }).ConfigureAwait(false);
                return null;
            }
            await WriteAsync(stream, new byte[] { SocksVersion, 0x00 }).ConfigureAwait(false);

            // Request header is VER, CMD, RSV, ATYP; RSV is not checked.
            byte[] fixedPart = new byte[4];
            await ReadExactAsync(client, stream, fixedPart, 4).ConfigureAwait(false);
            if (fixedPart[0] != SocksVersion) return null;
            byte addressType = fixedPart[3];
            byte[] address;
            switch (addressType)
            {
                case AtypIpv4:
                    address = new byte[4];
                    break;
                case AtypIpv6:
                    address = new byte[16];
                    break;
                case AtypDomain:
                {
                    byte[] length = new byte[1];
                    await ReadExactAsync(client, stream, length, 1).ConfigureAwait(false);
                    // A zero-length domain gets the address-type error rather than general
                    // failure.
                    if (length[0] == 0)
                    {
                        await WriteReplyAsync(stream, ReplyAddressTypeNotSupported).ConfigureAwait(false);
                        return null;
                    }
                    address = new byte[length[0]];
                    break;
                }
                default:
                    await WriteReplyAsync(stream, ReplyAddressTypeNotSupported).ConfigureAwait(false);
                    return null;
            }
            await ReadExactAsync(client, stream, address, address.Length).ConfigureAwait(false);
            byte[] portBytes = new byte[2];
            await ReadExactAsync(client, stream, portBytes, 2).ConfigureAwait(false);

            // Network byte order: bytes 0x01 0xBB give 1 * 256 + 187 = 443.
            int port = portBytes[0] << 8 | portBytes[1];
            // CMD is checked only after the whole request is read, so BIND (2) or UDP ASSOCIATE
            // (3) receive reply 7 once every request byte has been consumed.
            if (fixedPart[1] != CommandConnect)
            {
                await WriteReplyAsync(stream, ReplyCommandNotSupported).ConfigureAwait(false);
                return null;
            }

            // Rebuilds the exact request bytes so they can be replayed verbatim to the core; the
            // domain length byte is reinserted, hence capacity 4 header + 1 + address + 2 port.
            var raw = new List<byte>(5 + address.Length + 2);
            raw.AddRange(fixedPart);
            if (addressType == AtypDomain) raw.Add((byte)address.Length);
            raw.AddRange(address);
            raw.AddRange(portBytes);
            return new SocksRequest { Atyp = addressType, Address = address, Port = port, Raw = raw.ToArray() };
        }

        // The core itself speaks SOCKS5, so we reuse that instead of speaking Mihomo's protocol.
        async Task<TcpClient> ConnectThroughCoreAsync(int upstreamPort, SocksRequest request, TcpClient client, NetworkStream stream)
        {
            // IPv4 socket because the core is dialled at 127.0.0.1.
            var upstream = NonInheritable(new TcpClient(AddressFamily.InterNetwork));
            try
            {
                bool connected = await WaitAsync(upstream.ConnectAsync(IPAddress.Loopback, upstreamPort), ConnectTimeoutMs).ConfigureAwait(false);
                if (!connected)
                {
                    CloseClient(upstream);
                    await WriteReplyAsync(stream, ReplyGeneralFailure).ConfigureAwait(false);
                    return null;
                }
                upstream.NoDelay = true;
                NetworkStream up = upstream.GetStream();

                // VER 5, one method offered, no-auth.
                await WriteAsync(up, new byte[] { SocksVersion, 0x01, 0x00 }).ConfigureAwait(false);
                byte[] greeting = new byte[2];
                await ReadExactAsync(upstream, up, greeting, 2).ConfigureAwait(false);
                if (greeting[0] != SocksVersion || greeting[1] != 0x00)
                {
                    CloseClient(upstream);
                    await WriteReplyAsync(stream, ReplyGeneralFailure).ConfigureAwait(false);
                    return null;
                }

                await WriteAsync(up, request.Raw).ConfigureAwait(false);
                byte[] reply = await ReadReplyAsync(upstream, up).ConfigureAwait(false);
                await WriteAsync(stream, reply).ConfigureAwait(false);
                // A failing reply has already been passed to the client, so only the upstream
                // needs closing.
                if (reply[1] != ReplySucceeded)
                {
                    CloseClient(upstream);
                    return null;
                }
                return upstream;
            }
            catch (Exception)
            {
                CloseClient(upstream);
                // The client stream may itself be gone, so this reply is best effort.
                try { await WriteReplyAsync(stream, ReplyGeneralFailure).ConfigureAwait(false); } catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// Reads one complete SOCKS5 reply and returns it byte for byte; an IPv4 reply is 4 + 4 + 2
        /// = 10 bytes, a domain reply with a 9-byte name is 4 + 1 + 9 + 2 = 16.
        /// </summary>
        async Task<byte[]> ReadReplyAsync(TcpClient owner, NetworkStream stream)
        {
            byte[] head = new byte[4];
            await ReadExactAsync(owner, stream, head, 4).ConfigureAwait(false);
            byte[] tail;
            byte[] domainLength = null;
            switch (head[3])
            {
                case AtypIpv4: tail = new byte[4 + 2]; break;
                case AtypIpv6: tail = new byte[16 + 2]; break;
                case AtypDomain:
                    domainLength = new byte[1];
                    await ReadExactAsync(owner, stream, domainLength, 1).ConfigureAwait(false);
                    tail = new byte[domainLength[0] + 2];
                    break;
                // Caught in ConnectThroughCoreAsync, which answers the client with general
                // failure.
                default: throw new InvalidOperationException("socks reply atyp");
            }
            byte[] rest = new byte[tail.Length];
            await ReadExactAsync(owner, stream, rest, rest.Length).ConfigureAwait(false);
            var result = new List<byte>(head.Length + 1 + rest.Length);
            result.AddRange(head);
            if (domainLength != null) result.AddRange(domainLength);
            result.AddRange(rest);
            return result.ToArray();
        }

        async Task<TcpClient> ConnectDirectAsync(SocksRequest request, TcpClient client, NetworkStream stream)
        {
            TcpClient upstream = null;
            try
            {
                Task connect;
                if (request.Atyp == AtypDomain)
                {
                    upstream = NonInheritable(new TcpClient(AddressFamily.InterNetwork));
                    connect = upstream.ConnectAsync(request.Host, request.Port);
                }
                else
                {
                    IPAddress target = new IPAddress(request.Address);
                    upstream = NonInheritable(new TcpClient(target.AddressFamily));
                    connect = upstream.ConnectAsync(target, request.Port);
                }

                // On timeout the pending connect is left to Observe and the client is told host
                // unreachable.
                if (!await WaitAsync(connect, ConnectTimeoutMs).ConfigureAwait(false))
                {
                    CloseClient(upstream);
                    await WriteReplyAsync(stream, ReplyHostUnreachable).ConfigureAwait(false);
                    return null;
                }
                upstream.NoDelay = true;
                await WriteReplyAsync(stream, ReplySucceeded).ConfigureAwait(false);
                return upstream;
            }
            catch (SocketException ex)
            {
                CloseClient(upstream);
                // For example ConnectionRefused becomes reply 5 and HostNotFound reply 4.
                await WriteReplyAsync(stream, ReplyFor(ex.SocketErrorCode)).ConfigureAwait(false);
                return null;
            }
            catch (Exception)
            {
                CloseClient(upstream);
                await WriteReplyAsync(stream, ReplyGeneralFailure).ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>
        /// Anything unlisted, such as AccessDenied, becomes general failure (1).
        /// </summary>
        public static byte ReplyFor(SocketError error)
        {
            switch (error)
            {
                case SocketError.ConnectionRefused: return ReplyConnectionRefused;
                case SocketError.NetworkUnreachable:
                case SocketError.NetworkDown: return ReplyNetworkUnreachable;
                case SocketError.HostUnreachable:
                case SocketError.HostNotFound:
                case SocketError.TimedOut:
                case SocketError.NoData:
                case SocketError.TryAgain: return ReplyHostUnreachable;
                default: return ReplyGeneralFailure;
            }
        }

        /// <summary>
        /// Both directions run at once; the pump ends only after both finish, by end of stream or
        /// by error.
        /// </summary>
        static async Task PumpAsync(TcpClient a, TcpClient b)
        {
            Task forward = CopyAsync(a, b);
            Task backward = CopyAsync(b, a);
            await Task.WhenAll(forward, backward).ConfigureAwait(false);
        }

        static async Task CopyAsync(TcpClient from, TcpClient to)
        {
            byte[] buffer = new byte[BufferSize];
            try
            {
                NetworkStream source = from.GetStream();
                NetworkStream target = to.GetStream();
                while (true)
                {
                    // Zero bytes means the source peer has stopped sending.
                    int read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (read <= 0) break;
                    await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                }
                // Passes the half-close on: the far peer sees end of stream in this direction
                // while the opposite direction keeps flowing.
                try { to.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            }
            catch (Exception)
            {
                // This still drops both sockets so teardown cannot strand either direction.
                CloseClient(from);
                CloseClient(to);
            }
        }

        static Task WriteReplyAsync(NetworkStream stream, byte code)
        {
            return WriteAsync(stream, new byte[] { SocksVersion, code, 0, AtypIpv4, 0, 0, 0, 0, 0, 0 });
        }

        static Task WriteAsync(NetworkStream stream, byte[] bytes)
        {
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Loops because a stream read may return fewer bytes than asked. A timed-out read closes
        /// the owner, which also ends the abandoned read; end of stream throws PeerClosedException.
        /// </summary>
        static async Task ReadExactAsync(TcpClient owner, NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                Task<int> read = stream.ReadAsync(buffer, offset, count - offset);
                bool finished = await WaitAsync(read, HandshakeTimeoutMs).ConfigureAwait(false);
                if (!finished)
                {
                    CloseClient(owner);
                    throw new TimeoutException("socks handshake");
                }
                // The read has already completed, so this only yields its count or rethrows its
                // fault.
                int value = await read.ConfigureAwait(false);
                if (value <= 0) throw new PeerClosedException();
                offset += value;
            }
        }

        // Bounded waiter: a stalled socks byte or connect must not pin a handshake task forever.
        static async Task<bool> WaitAsync(Task task, int timeoutMs)
        {
            // The delay is not cancelled when the task wins first; it simply runs out.
            Task finished = await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (!ReferenceEquals(finished, task))
            {
                // The losing task keeps running and Observe swallows its eventual fault; a task
                // that won is awaited so its exception reaches the caller.
                Observe(task);
                return false;
            }
            await task.ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Returns its argument so construction can be wrapped inline; null passes through
        /// unchanged.
        /// </summary>
        static TcpClient NonInheritable(TcpClient client)
        {
            if (client != null) ChildHandles.DenyInheritance(client.Client);
            return client;
        }

        /// <summary>
        /// Refuses once Stop has cleared the listener, so no socket is tracked after the snapshot
        /// was taken.
        /// </summary>
        bool Register(Socket socket)
        {
            lock (_sync)
            {
                if (_listener == null) return false;
                _sockets.Add(socket);
                return true;
            }
        }

        void Unregister(Socket socket)
        {
            lock (_sync) { _sockets.Remove(socket); }
        }

        static void CloseClient(TcpClient client)
        {
            if (client == null) return;
            try { client.Close(); } catch (Exception) { }
        }

        static void CloseSocket(Socket socket)
        {
            try { socket.Close(); } catch (Exception) { }
        }

        /// <summary>
        /// Reading t.Exception marks the fault as observed so it is not reported as unobserved
        /// later.
        /// </summary>
        static void Observe(Task task)
        {
            task.ContinueWith(delegate(Task t) { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        void Write(string line)
        {
            var cb = Log;
            if (cb == null) return;
            try { cb(line); } catch (Exception) { }
        }

        sealed class SocksRequest
        {
            public byte Atyp;
            public byte[] Address;
            public int Port;
            public byte[] Raw;

            /// <summary>
            /// Domain bytes are decoded as ASCII; otherwise the 4 or 16 address bytes are formatted
            /// as an IP address.
            /// </summary>
            public string Host
            {
                get
                {
                    if (Atyp == AtypDomain) return Encoding.ASCII.GetString(Address);
                    return new IPAddress(Address).ToString();
                }
            }
        }

        /// <summary>
        /// Thrown when a peer closes mid-handshake; the handler's catch-all absorbs it.
        /// </summary>
        sealed class PeerClosedException : Exception { }
    }
}
