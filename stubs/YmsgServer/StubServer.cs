// Stand-in for the YMSG server and its web token service, for trying and testing YMSGPlugin here.
// It is not the real service: accounts live in memory, it listens on localhost only, and it does
// just what YmsgClient and YmsgHttpAuth send and read. Service numbers are YmsgConfig's defaults.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace YMSGPlugin.Stubs
{
    public sealed class StubServer : IDisposable
    {
        const uint LoginFailedStatus = 99;

        sealed class Connection
        {
            public TcpClient Client;
            public Stream Stream;
            public uint SessionId;
            public string User = string.Empty;
            public bool SignedIn;
        }

        readonly Dictionary<string, string> _accounts;
        readonly TcpListener _tcp;
        readonly HttpListener _http = new HttpListener();
        readonly TextWriter _log;
        readonly object _sync = new object();
        readonly List<Connection> _connections = new List<Connection>();
        readonly Dictionary<string, string> _tokenUsers = new Dictionary<string, string>();
        readonly Dictionary<string, string[]> _cookies = new Dictionary<string, string[]>();
        int _lastSessionId;

        public StubServer(Dictionary<string, string> accounts, int port, int httpPort, TextWriter log)
        {
            _accounts = accounts;
            _log = log;
            _tcp = new TcpListener(IPAddress.Loopback, port);
            _http.Prefixes.Add("http://localhost:" + httpPort + "/");
        }

        public void Start()
        {
            _tcp.Start();
            _http.Start();
            Task.Run(AcceptLoopAsync);
            Task.Run(HttpLoopAsync);
        }

        public void Dispose()
        {
            _tcp.Stop();
            _http.Close();
            List<Connection> open;
            lock (_sync) open = new List<Connection>(_connections);
            foreach (Connection c in open) c.Client.Dispose();
        }

        async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _tcp.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                Connection c = new Connection { Client = client, Stream = client.GetStream() };
                lock (_sync) _connections.Add(c);
                Task.Run(() => ServeAsync(c));
            }
        }

        async Task ServeAsync(Connection c)
        {
            try
            {
                while (true)
                {
                    YmsgPacket p = await YmsgPacket.ReadAsync(c.Stream, CancellationToken.None).ConfigureAwait(false);
                    _log.WriteLine("RX " + Describe(c, p.Service, p.Status, p.Fields.Keys));
                    Handle(c, p);
                }
            }
            catch (Exception ex)
            {
                _log.WriteLine("closed " + c.User + ": " + ex.Message);
            }
            finally
            {
                lock (_sync) _connections.Remove(c);
                c.Client.Dispose();
                if (c.SignedIn) Broadcast(c, 0x02, new Dictionary<int, string> { { 7, c.User } });
            }
        }

        void Handle(Connection c, YmsgPacket p)
        {
            switch (p.Service)
            {
                case 0x4C: // port check
                    c.SessionId = (uint)Interlocked.Increment(ref _lastSessionId);
                    Send(c, 0x4C, 0, new Dictionary<int, string>());
                    break;
                case 0x57: // HELO
                    Send(c, 0x57, 0, new Dictionary<int, string> { { 94, NewValue() } });
                    break;
                case 0x54: // Login2
                    Login2(c, p);
                    break;
                case 0x4B: // message
                    Connection target = FindSignedIn(p.First(5).ToLowerInvariant());
                    if (target == null) _log.WriteLine("dropped message from " + c.User + " to " + p.First(5));
                    else Send(target, 0x06, 0, new Dictionary<int, string> { { 4, c.User }, { 5, target.User }, { 14, p.First(14) }, { 15, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() } });
                    break;
                case 0xC6: // away, custom or soft offline status
                    Broadcast(c, 0xC6, new Dictionary<int, string> { { 7, c.User }, { 10, p.First(10) }, { 19, p.First(19) }, { 47, p.First(47) } });
                    break;
                case 197: // visibility: 2 invisible, 1 visible
                    Broadcast(c, (ushort)(p.First(13) == "2" ? 0x02 : 0x01), new Dictionary<int, string> { { 7, c.User } });
                    break;
                case 4: // back online
                    Broadcast(c, 0x01, new Dictionary<int, string> { { 7, c.User } });
                    break;
                case 0x12: // keep-alive
                    Send(c, 0x12, 0, new Dictionary<int, string>());
                    break;
            }
        }

        void Login2(Connection c, YmsgPacket p)
        {
            string user = p.First(1, 0, 2).ToLowerInvariant();
            string password;
            string[] cookies;
            bool ok;
            lock (_sync)
            {
                ok = _accounts.TryGetValue(user, out password)
                    && ((p.Fields.ContainsKey(6) && p.First(6) == password)
                        || (_cookies.TryGetValue(user, out cookies) && p.First(277) == cookies[0] && p.First(278) == cookies[1] && p.First(307) == cookies[2]));
            }

            if (!ok)
            {
                Send(c, 0x54, LoginFailedStatus, new Dictionary<int, string> { { 1, user } });
                return;
            }

            c.User = user;
            Send(c, 0x54, 0, new Dictionary<int, string> { { 1, user } });
            lock (_sync) c.SignedIn = true;
            Broadcast(c, 0x01, new Dictionary<int, string> { { 7, user } });
        }

        Connection FindSignedIn(string user)
        {
            lock (_sync)
            {
                foreach (Connection c in _connections)
                {
                    if (c.SignedIn && c.User == user) return c;
                }
            }

            return null;
        }

        void Broadcast(Connection from, ushort service, Dictionary<int, string> fields)
        {
            List<Connection> others = new List<Connection>();
            lock (_sync)
            {
                foreach (Connection c in _connections)
                {
                    if (c != from && c.SignedIn) others.Add(c);
                }
            }

            foreach (Connection c in others) Send(c, service, 0, fields);
        }

        void Send(Connection c, ushort service, uint status, Dictionary<int, string> fields)
        {
            byte[] data = YmsgPacket.Build(17, 0, service, status, c.SessionId, fields);
            try
            {
                lock (c) c.Stream.Write(data, 0, data.Length);
                _log.WriteLine("TX " + Describe(c, service, status, fields.Keys));
            }
            catch (Exception ex)
            {
                _log.WriteLine("send to " + c.User + " failed: " + ex.Message);
            }
        }

        static string Describe(Connection c, ushort service, uint status, IEnumerable<int> keys)
        {
            return "service=0x" + service.ToString("X4") + " status=" + status + " sid=" + c.SessionId + " user=" + c.User + " fields=" + string.Join(",", keys);
        }

        async Task HttpLoopAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                string body = Answer(ctx.Request.Url.AbsolutePath, ctx.Request.QueryString);
                _log.WriteLine("HTTP " + ctx.Request.Url.AbsolutePath + " => " + body.Split('\n')[0].Trim());
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.ContentType = "text/plain";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        string Answer(string path, NameValueCollection query)
        {
            lock (_sync)
            {
                string user;
                string password;
                if (path == "/config/pwtoken_get")
                {
                    user = (query["login"] ?? string.Empty).ToLowerInvariant();
                    if (!_accounts.TryGetValue(user, out password) || password != query["passwd"]) return "1\r\n";
                    string token = NewValue();
                    _tokenUsers[token] = user;
                    return "0\r\n" + query["src"] + "=" + token + "\r\n";
                }

                if (path == "/config/pwtoken_login")
                {
                    if (query["token"] == null || !_tokenUsers.TryGetValue(query["token"], out user)) return "1\r\n";
                    string[] cookies = { NewValue(), NewValue(), NewValue() };
                    _cookies[user] = cookies;
                    return "0\r\ncrumb=" + cookies[2] + "\r\nY=" + cookies[0] + "\r\nT=" + cookies[1] + "\r\n";
                }

                return "1\r\n";
            }
        }

        static string NewValue()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
