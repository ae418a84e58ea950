/*
 * Loads plugin settings from the first plugin-YMSG.json found in the app base directory or the
 * current directory, checking each one directly and under Plugins. Parse builds a fresh object and
 * pulls each setting out of the raw text with three small string scanners. When a key is missing
 * or unreadable, it falls back to the current section value or to a fixed service id.
 * EnsureDefaults then fills blank strings, non-positive ports and sizes, and zero ids. YmsgClient
 * reads the Server and Ymsg sections for connecting, for Login2 fields and for packet service ids.
 */
using System;
using System.IO;

namespace YMSGPlugin
{
    public sealed class YmsgConfig
    {
        public PluginSection Plugin { get; set; }
        public ServerSection Server { get; set; }
        public YmsgSection Ymsg { get; set; }

        public AudioRelaySection AudioRelay { get; set; }

        /// <summary>
        /// Creates all four sections so that Parse can assign into them without null checks.
        /// </summary>
        public YmsgConfig() {
            Plugin = new PluginSection();
            Server = new ServerSection();
            Ymsg = new YmsgSection();
            AudioRelay = new AudioRelaySection();
        }

        /// <summary>
        /// Candidates are tried in order, and the first existing file wins even if none of its keys
        /// parse. A read error on that file propagates. With no file at all, parsing an empty
        /// string yields every fallback, so Load always returns a filled object.
        /// </summary>
        public static YmsgConfig Load()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates = new string[] {
                Path.Combine(baseDirectory, "plugin-YMSG.json"),
                Path.Combine(baseDirectory, "Plugins", "plugin-YMSG.json"),
                Path.Combine(Directory.GetCurrentDirectory(), "plugin-YMSG.json"),
                Path.Combine(Directory.GetCurrentDirectory(), "Plugins", "plugin-YMSG.json")
            };
            foreach (string path in candidates)
            {
                if (!File.Exists(path)) continue;
                YmsgConfig cfg = Parse(File.ReadAllText(path));
                cfg.EnsureDefaults();
                return cfg;
            }
            YmsgConfig fallback = Parse(string.Empty);
            fallback.EnsureDefaults();
            return fallback;
        }

        /// <summary>
        /// This is not a JSON parser. Each key is found by its first case-insensitive quoted
        /// occurrence anywhere in the text, ignoring nesting, so a key name used in two places
        /// resolves to the first one. The quotes in the marker stop "host" from matching inside
        /// "audioRelayHost", and "version" from matching inside "clientVersion".
        /// </summary>
        static YmsgConfig Parse(string json)
        {
            YmsgConfig c = new YmsgConfig();
            c.Plugin.DisplayName = StringValue(json, "displayName", c.Plugin.DisplayName);
            c.Plugin.InternalName = StringValue(json, "internalName", c.Plugin.InternalName);
            c.Server.Host = StringValue(json, "host", c.Server.Host);
            c.Server.Port = IntValue(json, "port", c.Server.Port);
            c.Server.HttpBaseUrl = StringValue(json, "httpBaseUrl", c.Server.HttpBaseUrl);
            c.Server.FileTransferBaseUrl = StringValue(json, "fileTransferBaseUrl", c.Server.FileTransferBaseUrl);
            c.Server.AvatarSmallPath = StringValue(json, "avatarSmallPath", c.Server.AvatarSmallPath);
            c.Server.UseCalAuth = BoolValue(json, "useCalAuth", c.Server.UseCalAuth);
            c.Server.AuthSource = StringValue(json, "authSource", c.Server.AuthSource);
            c.Server.CountryCode = StringValue(json, "countryCode", c.Server.CountryCode);
            c.Server.ClientVersion = StringValue(json, "clientVersion", c.Server.ClientVersion);
            c.Server.CapabilityMatrix = IntValue(json, "capabilityMatrix", c.Server.CapabilityMatrix);
            c.Server.TimeBias = IntValue(json, "timeBias", c.Server.TimeBias);
            c.AudioRelay.Enabled = BoolValue(json, "audioRelayEnabled", c.AudioRelay.Enabled);
            c.AudioRelay.Host = StringValue(json, "audioRelayHost", c.AudioRelay.Host);
            c.AudioRelay.Port = IntValue(json, "audioRelayPort", c.AudioRelay.Port);
            c.AudioRelay.SampleRate = IntValue(json, "audioRelaySampleRate", c.AudioRelay.SampleRate);
            // The cast keeps only the low 16 bits, so 70000 becomes 4464 and -1 becomes 65535.
            // Vendor falls back to the section default of 0, and EnsureDefaults does not change
            // it.
            c.Ymsg.Version = (ushort)IntValue(json, "version", c.Ymsg.Version);
            c.Ymsg.Vendor = (ushort)IntValue(json, "vendor", c.Ymsg.Vendor);
            // Service ids fall back to fixed literals instead of the section's zero values, so a
            // missing key still yields a usable id.
            c.Ymsg.PortCheckService = (ushort)IntValue(json, "portCheckService", 0x004c);
            c.Ymsg.HeloService = (ushort)IntValue(json, "heloService", 0x0057);
            c.Ymsg.Login2Service = (ushort)IntValue(json, "login2Service", 0x0054);
            c.Ymsg.BuddyListService = (ushort)IntValue(json, "buddyListService", 0x00f1);
            c.Ymsg.BuddyInfoService = (ushort)IntValue(json, "buddyInfoService", 0x00f0);
            c.Ymsg.MessageSendService = (ushort)IntValue(json, "messageSendService", 0x004b);
            c.Ymsg.MessageReceiveService = (ushort)IntValue(json, "messageReceiveService", 0x0006);
            c.Ymsg.LogonService = (ushort)IntValue(json, "logonService", 0x0001);
            c.Ymsg.LogoffService = (ushort)IntValue(json, "logoffService", 0x0002);
            c.Ymsg.StatusAwayService = (ushort)IntValue(json, "statusAwayService", 0x00c6);
            c.Ymsg.DisplayImagePrefsService = (ushort)IntValue(json, "displayImagePrefsService", 0x00c7);
            c.Ymsg.DisplayTypeChangedService = (ushort)IntValue(json, "displayTypeChangedService", 0x00c1);
            c.Ymsg.FriendIconService = (ushort)IntValue(json, "friendIconService", 0x00bd);
            c.Ymsg.FriendIconDownloadService = (ushort)IntValue(json, "friendIconDownloadService", 0x00be);
            c.Ymsg.AvatarChangedService = (ushort)IntValue(json, "avatarChangedService", 0x00bc);
            c.Ymsg.FriendIconFtService = (ushort)IntValue(json, "friendIconFtService", 0x00c2);
            c.Ymsg.KeepAliveService = (ushort)IntValue(json, "keepAliveService", 0x0012);
            // The fallback literal fits in an int, and the uint cast keeps its bits. A negative
            // configured value such as -1 becomes 4294967295.
            c.Ymsg.Login2ClientStatus = (uint)IntValue(json, "login2ClientStatus", 0x5a55aa55);
            return c;
        }

        /// <summary>
        /// Takes the first double quote after the colon as the opening quote, then skips closing
        /// candidates that follow a backslash. Only \/ and \" are unescaped; other escapes such as
        /// \n stay as two literal characters. For "name": "a\"b" the result is a"b.
        /// </summary>
        static string StringValue(string json, string key, string fallback)
        {
            string marker = "\"" + key + "\"";
            int idx = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return fallback;
            idx = json.IndexOf(':', idx);
            if (idx < 0) return fallback;
            idx = json.IndexOf('"', idx + 1);
            if (idx < 0) return fallback;
            int end = json.IndexOf('"', idx + 1);
            while (end > 0 && json[end - 1] == '\\') end = json.IndexOf('"', end + 1);
            if (end < 0) return fallback;
            return json.Substring(idx + 1, end - idx - 1).Replace("\\/", "/").Replace("\\\"", "\"");
        }

        /// <summary>
        /// Reads the run of digits and minus signs after the colon and any whitespace, so values
        /// must be plain decimal. A quoted "5050" gives an empty run and returns the fallback. An
        /// unquoted 0x54 stops at the x and parses as 0. A run such as 12-3, a lone minus sign, or
        /// a number beyond int range fails TryParse and returns the fallback.
        /// </summary>
        static int IntValue(string json, string key, int fallback)
        {
            string marker = "\"" + key + "\"";
            int idx = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return fallback;
            idx = json.IndexOf(':', idx);
            if (idx < 0) return fallback;
            idx++;
            while (idx < json.Length && char.IsWhiteSpace(json[idx])) idx++;
            int end = idx;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
            int value; return int.TryParse(json.Substring(idx, end - idx), out value) ? value : fallback;
        }

        /// <summary>
        /// Accepts true or false in any letter case as the start of the text after the colon.
        /// Anything else, including a quoted "true", returns the fallback.
        /// </summary>
        static bool BoolValue(string json, string key, bool fallback)
        {
            string marker = "\"" + key + "\"";
            int idx = json.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return fallback;
            idx = json.IndexOf(':', idx);
            if (idx < 0) return fallback;
            string rest = json.Substring(idx + 1).TrimStart();
            if (rest.StartsWith("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (rest.StartsWith("false", StringComparison.OrdinalIgnoreCase)) return false;
            return fallback;
        }

        /// <summary>
        /// Replaces only values left blank, zero or non-positive, so a port of 6000 read from the
        /// file is kept. The null checks cover sections replaced through the public setters after
        /// construction.
        /// </summary>
        void EnsureDefaults()
        {
            if (Plugin == null) Plugin = new PluginSection();
            if (Server == null) Server = new ServerSection();
            if (Ymsg == null) Ymsg = new YmsgSection();
            if (AudioRelay == null) AudioRelay = new AudioRelaySection();
            if (string.IsNullOrWhiteSpace(Plugin.DisplayName)) Plugin.DisplayName = "Yahoo! Messenger / Buzzer Chat";
            if (string.IsNullOrWhiteSpace(Plugin.InternalName)) Plugin.InternalName = "ymsg";
            if (string.IsNullOrWhiteSpace(Server.Host)) Server.Host = "ymsgs.dev";
            if (Server.Port <= 0) Server.Port = 5050;
            if (string.IsNullOrWhiteSpace(Server.HttpBaseUrl)) Server.HttpBaseUrl = "https://ymsgs.dev";
            if (string.IsNullOrWhiteSpace(Server.FileTransferBaseUrl)) Server.FileTransferBaseUrl = "http://filetransfer.msg.ymsgs.dev";
            if (string.IsNullOrWhiteSpace(Server.AvatarSmallPath)) Server.AvatarSmallPath = "/small/?id={hash}&src=ymsgs&fmt=2.0&intl=us&os=win&ver={version}";
            if (string.IsNullOrWhiteSpace(Server.AuthSource)) Server.AuthSource = "ymsgrb";
            if (string.IsNullOrWhiteSpace(Server.CountryCode)) Server.CountryCode = "us";
            if (string.IsNullOrWhiteSpace(Server.ClientVersion)) Server.ClientVersion = "11.5.0.228";
            // Only exactly zero is replaced; a negative matrix is kept. TimeBias has no default,
            // so a missing key leaves it at 0.
            if (Server.CapabilityMatrix == 0) Server.CapabilityMatrix = 0x003FFFBF;
            // Depends on Server.Host having been filled above, so the relay host follows the chat
            // host unless the file sets one. Moving this line above the host default could leave
            // it blank.
            if (string.IsNullOrWhiteSpace(AudioRelay.Host)) AudioRelay.Host = Server.Host;
            if (AudioRelay.Port <= 0) AudioRelay.Port = 5060;
            if (AudioRelay.SampleRate <= 0) AudioRelay.SampleRate = 16000;
            // Only Version gets a default here; the other base service ids rely on Parse's
            // literals and stay 0 if the file sets them to 0.
            if (Ymsg.Version == 0) Ymsg.Version = 17;
            // Parse already uses these ids when the key is missing, so these lines matter only
            // when the file sets 0 or writes something IntValue reads as 0, such as an unquoted
            // 0x00c7.
            if (Ymsg.DisplayImagePrefsService == 0) Ymsg.DisplayImagePrefsService = 0x00c7;
            if (Ymsg.DisplayTypeChangedService == 0) Ymsg.DisplayTypeChangedService = 0x00c1;
            if (Ymsg.FriendIconService == 0) Ymsg.FriendIconService = 0x00bd;
            if (Ymsg.FriendIconDownloadService == 0) Ymsg.FriendIconDownloadService = 0x00be;
            if (Ymsg.AvatarChangedService == 0) Ymsg.AvatarChangedService = 0x00bc;
            if (Ymsg.FriendIconFtService == 0) Ymsg.FriendIconFtService = 0x00c2;
        }
        public sealed class PluginSection
        {
            public string DisplayName { get; set; }
            public string InternalName { get; set; }
        }
        /// <summary>
        /// Values YmsgClient uses for the connection and for Login2 fields 244, 98, 135 and 148.
        /// UseCalAuth switches Login2 from password to cookies.
        /// </summary>
        public sealed class ServerSection
        {
            public string Host { get; set; }
            public int Port { get; set; }
            public string HttpBaseUrl { get; set; }
            public string FileTransferBaseUrl { get; set; }
            public string AvatarSmallPath { get; set; }
            public bool UseCalAuth { get; set; }
            public string AuthSource { get; set; }
            public string CountryCode { get; set; }
            public string ClientVersion { get; set; }
            public int CapabilityMatrix { get; set; }
            public int TimeBias { get; set; }
        }
        public sealed class AudioRelaySection
        {
            public bool Enabled { get; set; }
            public string Host { get; set; }
            public int Port { get; set; }
            public int SampleRate { get; set; }
        }
        /// <summary>
        /// Service ids are the 16-bit numbers written into packet headers. Login2ClientStatus is
        /// the header status for the Login2 packet only.
        /// </summary>
        public sealed class YmsgSection
        {
            public ushort Version { get; set; }
            public ushort Vendor { get; set; }
            public ushort PortCheckService { get; set; }
            public ushort HeloService { get; set; }
            public ushort Login2Service { get; set; }
            public ushort BuddyListService { get; set; }
            public ushort BuddyInfoService { get; set; }
            public ushort MessageSendService { get; set; }
            public ushort MessageReceiveService { get; set; }
            public ushort LogonService { get; set; }
            public ushort LogoffService { get; set; }
            public ushort StatusAwayService { get; set; }
            public ushort DisplayImagePrefsService { get; set; }
            public ushort DisplayTypeChangedService { get; set; }
            public ushort FriendIconService { get; set; }
            public ushort FriendIconDownloadService { get; set; }
            public ushort AvatarChangedService { get; set; }
            public ushort FriendIconFtService { get; set; }
            public ushort KeepAliveService { get; set; }
            public uint Login2ClientStatus { get; set; }
        }
    }
}
