/*
 * Exchanges a username and password for a token, crumb and cookies over two HTTP GET calls, and
 * appends timestamped lines to a log file. LoginAsync sends the credentials to pwtoken_get through
 * HttpGetAsync, parses the key=value reply with Parse and chooses the token with Pick. It then
 * sends that token to pwtoken_login and fills a YmsgAuthBundle from the second reply. Every URL
 * passes through RedactPassword before it reaches YmsgLog, whose writers share one lock and one
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace YMSGPlugin
{
    public static class YmsgHttpAuth
    {
        /// <summary>
        /// Needs config.Server to be non-null, and a blank challenge leaves chal out. A missing
        /// token or any HTTP failure ends the call with an exception, so a returned bundle always
        /// has a non-blank token, while crumb and cookies may be empty strings.
        /// </summary>
        public static async Task<YmsgAuthBundle> LoginAsync(YmsgConfig config, string username, string password, string challenge)
        {
            string src = string.IsNullOrWhiteSpace(config.Server.AuthSource) ? "ymsgr" : config.Server.AuthSource;
            string baseUrl = (config.Server.HttpBaseUrl ?? "https://" + config.Server.Host).TrimEnd('/');
            // Plain http is accepted only for a loopback host; a non-https value that is not an
            // absolute URI makes the Uri constructor throw here.
            if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !new Uri(baseUrl).IsLoopback)
                throw new InvalidOperationException("httpBaseUrl must use https to send the password.");
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string tokenUrl = baseUrl + "/config/pwtoken_get?src=" + Url(src) + "&ts=" + ts + "&login=" + Url(username) + "&passwd=" + Url(password ?? string.Empty);
            
            // Append chal only if present. This prevents trailing '&chal=' when challenge is null or empty.
            if (!string.IsNullOrWhiteSpace(challenge))
            {
                tokenUrl += "&chal=" + Url(challenge);
            }
			
			YmsgLog.Info("HTTP pwtoken_get " + RedactPassword(tokenUrl));
			string tokenResponse = await HttpGetAsync(tokenUrl).ConfigureAwait(false);
			var tokenMap = Parse(tokenResponse);
			// Checks the key named by src first, then the fixed fallbacks, so with src 'ymsgrb' a
			// reply holding only 'ymsgr=abc' still yields 'abc'.
			string token = Pick(tokenMap, src, "ymsgr", "ymsgrb", "partnerid");
			if (string.IsNullOrWhiteSpace(token))
			{
				// Avoid echoing the full response body which can contain sensitive data
				throw new InvalidOperationException("pwtoken_get did not return a token.");
			}

			string loginUrl = baseUrl + "/config/pwtoken_login?src=" + Url(src) + "&ts=" + ts + "&token=" + Url(token);
			if (string.Equals(src, "ymsgrb", StringComparison.OrdinalIgnoreCase))
				loginUrl += "&ext_err=1";

			YmsgLog.Info("HTTP pwtoken_login " + RedactPassword(loginUrl));
			string loginResponse = await HttpGetAsync(loginUrl).ConfigureAwait(false);
			var loginMap = Parse(loginResponse);
			YmsgAuthBundle auth = new YmsgAuthBundle
			{
				Token = token,
				Crumb = Pick(loginMap, "crumb"),
				YCookie = Pick(loginMap, "Y"),
				TCookie = Pick(loginMap, "T"),
				BCookie = Pick(loginMap, "B"),
				SSLCookie = Pick(loginMap, "SSL")
			};
			// Logs only whether the token and crumb are present, never their values.
			YmsgLog.Info("HTTP auth OK token=" + (string.IsNullOrWhiteSpace(token) ? "<empty>" : "<set>") + " crumb=" + (string.IsNullOrWhiteSpace(auth.Crumb) ? "<empty>" : "<set>"));
			return auth;
        }

        /// <summary>
        /// Returns the trimmed value of the first listed key that is present with a non-blank
        /// value, or an empty string. Key case is ignored because Parse builds the map that way.
        /// </summary>
        private static string Pick(Dictionary<string, string> map, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (map.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits each line at its first '=' and trims both sides, so 'crumb = a=b' maps crumb to
        /// 'a=b'. Lines with no '=' or a leading '=' are skipped, a repeated key keeps its last
        /// value, and null text gives an empty map.
        /// </summary>
        private static Dictionary<string, string> Parse(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (text == null) return values;
            foreach (string raw in text.Replace("\r", string.Empty).Split('\n'))
            {
                int index = raw.IndexOf('=');
                if (index <= 0) continue;
                string key = raw.Substring(0, index).Trim();
                string value = raw.Substring(index + 1).Trim();
                values[key] = value;
            }

            return values;
        }

        /// <summary>
        /// Returns the whole body decoded as UTF-8; an error status or network failure surfaces as
        /// an exception from GetResponseAsync.
        /// </summary>
        private static async Task<string> HttpGetAsync(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = "CAL_TokenAuthenticator/1.0";
            req.Timeout = 15000;

            using (WebResponse resp = await req.GetResponseAsync().ConfigureAwait(false))
            using (Stream stream = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
            {
                string response = await sr.ReadToEndAsync().ConfigureAwait(false);
				YmsgLog.Info("HTTP response " + RedactPassword(url) + " => " + response.Length + " chars");
				return response;
            }
        }

		/// <summary>
		/// Masks any passwd, password, pwd or token query value up to the next '&amp;', in any
		/// letter case, so '&amp;passwd=x&amp;chal=y' becomes
		/// '&amp;passwd=&lt;redacted&gt;&amp;chal=y'. An empty value is left as is.
		/// </summary>
		private static string RedactPassword(string url)
		{
			if (string.IsNullOrEmpty(url)) return string.Empty;
			return Regex.Replace(url, @"([?&](?:passwd|password|pwd|token)=)[^&]+", "$1<redacted>", RegexOptions.IgnoreCase);
		}

		private static string Url(string value)
		{
			return Uri.EscapeDataString(value ?? string.Empty);
		}
    }

    internal static class YmsgLog
    {
        private static readonly object Sync = new object();

        private static string LogPath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin-YMSG.log");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        /// <summary>
        /// Formats a local-time line with milliseconds and the level, then appends it under the
        /// lock; any exception, including an unwritable file, is swallowed.
        /// </summary>
        private static void Write(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + (message ?? string.Empty) + Environment.NewLine;
                lock (Sync)
                {
                    File.AppendAllText(LogPath, line);
                }
            }
            catch
            {
                // Never let logging break the plugin.
            }
        }
    }
}
