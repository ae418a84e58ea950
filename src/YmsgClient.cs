/*
 * Runs one YMSG session over TCP. LoginAsync connects and then sends a port-check probe, HELO and
 * Login2, reading exactly one reply after each. Only after Login2 succeeds does it start a
 * background loop that raises PacketReceived for every later packet. All outgoing packets go
 * through SendRawAsync, which builds the bytes with YmsgPacket and lets only one write run at a
 * time. Any non-zero session id the server returns replaces the stored one, so later sends carry
 * the newest value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace YMSGPlugin
{
    public sealed class YmsgClient : IDisposable
    {
        /// <summary>
        /// Supplies the host, port, service ids and Login2 values, and is read again on every send.
        /// </summary>
        readonly YmsgConfig _config;
        TcpClient _tcp;
        Stream _stream;
        /// <summary>
        /// One-slot gate so that only one packet's write and flush runs at a time when login, the
        /// public send methods and event handlers send concurrently.
        /// </summary>
        readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Created only after Login2 succeeds. Its token, not the caller's login token, stops the
        /// read loop, and Dispose cancels it.
        /// </summary>
        CancellationTokenSource _readCts;
        /// <summary>
        /// Zero until the server returns a non-zero session id. Every send stamps the latest value
        /// into the header.
        /// </summary>
        uint _sessionId;
        /// <summary>
        /// Trimmed, lower-cased name set by LoginAsync. It is empty before login and is reused as
        /// the sender in most outgoing fields.
        /// </summary>
        public string CurrentUser { get; private set; }
        public bool IsConnected { get { return _tcp != null && _tcp.Connected; } }
        public event EventHandler<YmsgPacket> PacketReceived;
        public event EventHandler<string> Warning;
        public event EventHandler<string> Error;
        public YmsgClient(YmsgConfig config) { _config = config; CurrentUser = string.Empty; }

        /// <summary>
        /// Returns false only when the Login2 reply has the wrong service or a status other than 0
        /// or 1. Connect and read failures throw instead. On false the TCP connection is left open,
        /// and Dispose closes it.
        /// </summary>
        public async Task<bool> LoginAsync(string username, string password, CancellationToken ct)
        {
            CurrentUser = Normalize(username);
            YmsgLog.Info("Login start user=" + CurrentUser + " host=" + _config.Server.Host + ":" + _config.Server.Port + " ymsgVersion=" + _config.Ymsg.Version);
            _tcp = new TcpClient();
            await _tcp.ConnectAsync(_config.Server.Host, _config.Server.Port).ConfigureAwait(false);
            _stream = _tcp.GetStream();

            // A port-check probe is sent before HELO/Login2.
            YmsgLog.Info("TX PortCheck 0x" + _config.Ymsg.PortCheckService.ToString("X4"));
            await SendRawAsync(_config.Ymsg.PortCheckService, 0, 0, EmptyFields(), ct).ConfigureAwait(false);
            // Only the session id of the probe reply is used; its service and status are logged
            // but not checked.
            YmsgPacket probe = await YmsgPacket.ReadAsync(_stream, ct).ConfigureAwait(false);
            YmsgLog.Info("RX PortCheck service=0x" + probe.Service.ToString("X4") + " status=" + probe.Status + " sid=" + probe.SessionId);
            // A zero id leaves the earlier value in place. The same rule applies after HELO, after
            // Login2 and in the read loop.
            if (probe.SessionId != 0) _sessionId = probe.SessionId;

            YmsgLog.Info("TX HELO user=" + CurrentUser + " sid=" + _sessionId);
            await SendRawAsync(_config.Ymsg.HeloService, 0, _sessionId, Fields(1, CurrentUser), ct).ConfigureAwait(false);
            YmsgPacket helo = await YmsgPacket.ReadAsync(_stream, ct).ConfigureAwait(false);
            if (helo.SessionId != 0) _sessionId = helo.SessionId;
            // The HELO challenge field is handed to HTTP auth. The log records only whether it is
            // set, never its value.
            string challenge = helo.First(94);
            YmsgLog.Info("RX HELO service=0x" + helo.Service.ToString("X4") + " status=" + helo.Status + " sid=" + helo.SessionId + " challenge=" + (string.IsNullOrWhiteSpace(challenge) ? "<empty>" : "<set>"));

            YmsgAuthBundle bundle = null;
            // With cookie auth on, Login2 carries the returned cookies and crumb instead of the
            // password.
            if (_config.Server.UseCalAuth)
                bundle = await YmsgHttpAuth.LoginAsync(_config, CurrentUser, password, challenge).ConfigureAwait(false);

            YmsgLog.Info("TX Login2");
            await SendLogin2Async(password, bundle, ct).ConfigureAwait(false);
            YmsgPacket login = await YmsgPacket.ReadAsync(_stream, ct).ConfigureAwait(false);
            YmsgLog.Info("RX Login2 service=0x" + login.Service.ToString("X4") + " status=" + login.Status + " sid=" + login.SessionId);
            if (login.SessionId != 0) _sessionId = login.SessionId;
            // Success needs the Login2 service echoed back with status 0 or 1. For example, the
            // right service with status 2 raises Error and returns false.
            if (login.Service != _config.Ymsg.Login2Service || (login.Status != 0 && login.Status != 1))
            {
                if (Error != null) Error(this, "Login2 failed. service=" + login.Service + " status=" + login.Status);
                return false;
            }

            // The source exists before the loop starts, so Dispose can stop the loop from its
            // first read. Failed display-image hints only warn, so they cannot fail the login.
            _readCts = new CancellationTokenSource();
            await SendDisplayImageHintsAsync(ct).ConfigureAwait(false);
            // Not awaited. LoginAsync returns true while the loop keeps reading until it is
            // cancelled or the stream fails.
            Task.Run(() => ReadLoopAsync(_readCts.Token));
            return true;
        }

        /// <summary>
        /// Fields go out in the order they are added, and repeated keys are kept. With a bundle,
        /// key 59 can appear twice, once per non-blank cookie, each as a letter, a tab and the
        /// cookie value.
        /// </summary>
        Task SendLogin2Async(string password, YmsgAuthBundle bundle, CancellationToken ct)
        {
            List<KeyValuePair<int, string>> f = new List<KeyValuePair<int, string>>();
            if (bundle != null)
            {
                // Add turns a null cookie or crumb into an empty field, so these three keys are
                // always present when a bundle exists.
                Add(f, 277, bundle.YCookie);
                Add(f, 278, bundle.TCookie);
                Add(f, 307, bundle.Crumb);
            }
            else
            {
                // Without a bundle, the plain password goes in field 6 and no cookie fields are
                // sent.
                Add(f, 6, password ?? string.Empty);
            }
            Add(f, 0, CurrentUser);
            Add(f, 2, CurrentUser);
            Add(f, 192, "0");
            Add(f, 1, CurrentUser);
            Add(f, 244, _config.Server.CapabilityMatrix.ToString());
            Add(f, 98, _config.Server.CountryCode);
            Add(f, 135, _config.Server.ClientVersion);
            Add(f, 148, _config.Server.TimeBias.ToString());
            if (bundle != null && !string.IsNullOrWhiteSpace(bundle.YCookie)) Add(f, 59, "Y\t" + bundle.YCookie);
            if (bundle != null && !string.IsNullOrWhiteSpace(bundle.TCookie)) Add(f, 59, "T\t" + bundle.TCookie);
            // The header status is the configured Login2ClientStatus, not the 0 used by the
            // handshake packets.
            return SendRawAsync(_config.Ymsg.Login2Service, _config.Ymsg.Login2ClientStatus, _sessionId, f, ct);
        }

        /// <summary>
        /// Sends two packets, and each takes the send lock on its own, so another send can fall
        /// between the session marker and the message. The message id is a fresh GUID as 32 hex
        /// digits without dashes, and field 15 carries the current Unix time in seconds.
        /// </summary>
        public async Task SendDirectMessageAsync(string targetUser, string text, CancellationToken ct)
        {
            string target = Normalize(targetUser);
            string mid = Guid.NewGuid().ToString("N");
            YmsgLog.Info("TX message to=" + target + " len=" + (text ?? string.Empty).Length + " mid=" + mid + " service=0x" + _config.Ymsg.MessageSendService.ToString("X4"));
            // Send the IM session marker before the actual service 4B message.
            await SendImSessionAsync(target, ct).ConfigureAwait(false);
            await SendRawAsync(_config.Ymsg.MessageSendService, 1, _sessionId, Fields(
                1, CurrentUser, 4, CurrentUser, 5, target, 7, target, 14, text ?? string.Empty,
                15, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), 97, "1", 63, ";0", 64, "0", 206, "2", 429, mid), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// A blank target sends nothing and returns a completed task. The room value joins both
        /// names with a dash: users alice and bob give alice-bob.
        /// </summary>
        Task SendImSessionAsync(string target, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(target)) return Task.FromResult(0);
            string room = CurrentUser + "-" + target;
            YmsgLog.Info("TX IMSESSION target=" + target);
            return SendRawAsync(212, 0, _sessionId, Fields(1, CurrentUser, 4, CurrentUser, 5, target, 7, target, 55, target, 429, room), ct);
        }

        public Task SetAwayStatusAsync(int ymsgStatus, string text, CancellationToken ct)
        {
            return SetAwayStatusAsync(ymsgStatus, text, false, ct);
        }

        /// <summary>
        /// A null text is sent as an empty field 19. Field 47 carries the custom flag as 1 or 0,
        /// and the three-argument overload passes false.
        /// </summary>
        public Task SetAwayStatusAsync(int ymsgStatus, string text, bool customDnd, CancellationToken ct)
        {
            string value = text ?? string.Empty;
            string dnd = customDnd ? "1" : "0";
            YmsgLog.Info("TX SetAwayStatus status=" + ymsgStatus + " dnd=" + dnd + " textLen=" + value.Length);
            return SendRawAsync(_config.Ymsg.StatusAwayService, 0, _sessionId, Fields(1, CurrentUser, 10, ymsgStatus.ToString(), 19, value, 47, dnd), ct);
        }

        public Task SetVisibilityAsync(bool invisible, CancellationToken ct)
        {
            // State 2 is invisible, state 1 is visible.
            string state = invisible ? "2" : "1";
            YmsgLog.Info("TX SetVisibility invisible=" + invisible + " flag=" + state);
            return SendRawAsync(197, 0, _sessionId, Fields(1, CurrentUser, 13, state), ct);
        }

        public Task SetBackOnlineAsync(CancellationToken ct)
        {
            // Explicit state transition asking the server to mark this session online.
            YmsgLog.Info("TX UserBack online user=" + CurrentUser);
            return SendRawAsync(4, 0, _sessionId, Fields(1, CurrentUser), ct);
        }

        public Task SetSoftOfflineAsync(CancellationToken ct)
        {
            // Keep the TCP session alive, but tell the server this user is offline.
            // A later SetAway available/UserBack is the revival path.
            YmsgLog.Info("TX SoftOffline status=-1 user=" + CurrentUser);
            // Reuses the away-status service with status -1, an empty message and the flag set to
            // 0.
            return SendRawAsync(_config.Ymsg.StatusAwayService, 0, _sessionId, Fields(1, CurrentUser, 10, "-1", 19, string.Empty, 47, "0"), ct);
        }

        /// <summary>
        /// Every exception, including cancellation, goes to Warning and the log instead of being
        /// thrown. If the first send fails, the second one is skipped.
        /// </summary>
        public async Task SendDisplayImageHintsAsync(CancellationToken ct)
        {
            // Sends C7 for display-image prefs and C1 for the display-type change.
            try
            {
                await SendRawAsync(_config.Ymsg.DisplayImagePrefsService, 0, _sessionId, Fields(24, CurrentUser, 213, "2"), ct).ConfigureAwait(false);
                await SendRawAsync(_config.Ymsg.DisplayTypeChangedService, 0, _sessionId, Fields(24, CurrentUser, 5, CurrentUser, 206, "2"), ct).ConfigureAwait(false);
                YmsgLog.Info("TX display-image hints C7/C1");
            }
            catch (Exception ex)
            {
                if (Warning != null) Warning(this, "Display-image hints failed: " + ex.Message);
                YmsgLog.Warn("Display-image hints failed: " + ex.Message);
            }
        }

        public Task KeepAliveAsync(CancellationToken ct)
        {
            // Sent with header status 1. Nothing in this class schedules it, so the caller must
            // call it repeatedly.
            return SendRawAsync(_config.Ymsg.KeepAliveService, 1, _sessionId, Fields(143, "60", 144, "1"), ct);
        }

        /// <summary>
        /// Throws InvalidOperationException until LoginAsync has opened the stream. The packet is
        /// built outside the lock so that only the write and flush are serialised. The release sits
        /// in finally, so a failed or cancelled write frees the slot; a cancelled wait never took
        /// it.
        /// </summary>
        async Task SendRawAsync(ushort service, uint status, uint sessionId, IEnumerable<KeyValuePair<int, string>> fields, CancellationToken ct)
        {
            if (_stream == null) throw new InvalidOperationException("YMSG client is not connected.");
            byte[] data = YmsgPacket.Build(_config.Ymsg.Version, _config.Ymsg.Vendor, service, status, sessionId, fields);
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try { await _stream.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false); await _stream.FlushAsync(ct).ConfigureAwait(false); }
            finally { _sendLock.Release(); }
        }

        /// <summary>
        /// Handlers run on this loop before the next read, so a slow handler delays reading. An
        /// exception thrown by a handler lands in the general catch and ends the loop, as any read
        /// error does; nothing restarts it.
        /// </summary>
        async Task ReadLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _stream != null)
            {
                try
                {
                    YmsgPacket p = await YmsgPacket.ReadAsync(_stream, ct).ConfigureAwait(false);
                    YmsgLog.Info("RX packet service=0x" + p.Service.ToString("X4") + " status=" + p.Status + " sid=" + p.SessionId);
                    if (p.SessionId != 0) _sessionId = p.SessionId;
                    if (PacketReceived != null) PacketReceived(this, p);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    if (Warning != null) Warning(this, ex.Message);
                    YmsgLog.Warn("ReadLoop stopped: " + ex.Message);
                    break;
                }
            }
        }


        static IEnumerable<KeyValuePair<int, string>> EmptyFields()
        {
            return new List<KeyValuePair<int, string>>();
        }

        /// <summary>
        /// Reads the arguments as alternating key and value and drops a trailing unpaired argument.
        /// For example, Fields(1, "alice", 13, "2") yields (1,"alice") and (13,"2"). Keys go
        /// through Convert.ToInt32, so a non-numeric key throws.
        /// </summary>
        static List<KeyValuePair<int, string>> Fields(params object[] values)
        {
            List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>();
            for (int i = 0; i + 1 < values.Length; i += 2)
                Add(list, Convert.ToInt32(values[i]), Convert.ToString(values[i + 1]));
            return list;
        }
        static void Add(List<KeyValuePair<int, string>> list, int key, string value)
        {
            // Null values become empty strings, so every field list built here holds no null
            // values.
            list.Add(new KeyValuePair<int, string>(key, value ?? string.Empty));
        }
        /// <summary>
        /// Null becomes empty, and " Alice " becomes "alice".
        /// </summary>
        static string Normalize(string value) { return (value ?? string.Empty).Trim().ToLowerInvariant(); }
        /// <summary>
        /// Each step has its own try, so a failure in one does not skip the rest. The read loop is
        /// cancelled first, then the stream and the socket are closed.
        /// </summary>
        public void Dispose()
        {
            try { if (_readCts != null) _readCts.Cancel(); } catch { }
            try { if (_stream != null) _stream.Dispose(); } catch { }
            try { if (_tcp != null) _tcp.Dispose(); } catch { }
        }
    }
}
