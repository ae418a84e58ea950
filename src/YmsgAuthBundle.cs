/*
 * Carries credentials from YmsgHttpAuth.LoginAsync; YmsgClient reads only YCookie, TCookie and
 * Crumb into Login2.
 */
namespace YMSGPlugin
{
    public sealed class YmsgAuthBundle
    {
        public string Token;
        public string Crumb;
        public string YCookie;
        public string TCookie;
        public string BCookie;
        public string SSLCookie;
    }
}
