/*
 * Reads and writes the agent's cookies for three request/response models: System.Web
 * HttpRequest/HttpResponse, their HttpRequestBase/HttpResponseBase abstractions, and HttpListener.
 * The writers build a raw Set-Cookie string scoped to Path=/ and hand it to HeaderUtils.SetHeader.
 * Where a registrable domain can be derived from the request host, the cookie is also scoped to
 * that domain. The anti-bypass and challenge-bypass cookies are encoded with
 * TransformUtils.EncodeAntiBypass when written and decoded with DecodeAntiBypass in
 * GetCookieValue, so both sides must use the same cookie names. Session IDs are validated by
 * parsing a base-36 millisecond timestamp in front of the first dash. Most methods log failures
 * and return null or nothing instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using BotManagerDotNetAgent.Constants;
using BotManagerDotNetAgent.Domain;

namespace BotManagerDotNetAgent.Utils
{
    public static class CookieUtils
    {
        private static readonly TraceSource Logger = BotManager.Logger;

        // second-level labels that, under a two-letter country code, are a public suffix: www.example.com.cn → example.com.cn
        private static readonly string[] CountrySecondLevelLabels = { "com", "net", "org", "edu", "ac" };

        /// <summary>
        /// Returns the named cookie's value from whichever supported request type is passed. It
        /// returns null when the request is null or of another type, when the cookie is missing, or
        /// when the lookup throws (logged as a warning). Only the anti-bypass and challenge-bypass
        /// cookies are run through DecodeAntiBypass. Every other key, including the Base64-encoded
        /// login cookie, comes back exactly as stored.
        /// </summary>
        public static string GetCookieValue(object request, string key)
        {
            try
            {
                if (request == null)
                    return null;

                // HttpRequestBase and HttpRequest are unrelated types. An HttpRequestWrapper
                // therefore matches this branch, and a raw HttpRequest matches the next one.
                if (request is HttpRequestBase httpRequestBase)
                {
                    var cookie = httpRequestBase.Cookies[key];
                    if (cookie != null)
                    {
                        return (key == BotManagerConstants.ANTI_BYPASS_COOKIE_NAME || key == BotManagerConstants.CHALLENGE_BYPASS_COOKIE_NAME)
                            ? TransformUtils.DecodeAntiBypass(cookie.Value)
                            : cookie.Value;
                    }
                    return null;
                }
                
                if (request is HttpRequest httpRequest)
                {
                    var cookie = httpRequest.Cookies[key];
                    if (cookie != null)
                    {
                        return (key == BotManagerConstants.ANTI_BYPASS_COOKIE_NAME || key == BotManagerConstants.CHALLENGE_BYPASS_COOKIE_NAME)
                            ? TransformUtils.DecodeAntiBypass(cookie.Value)
                            : cookie.Value;
                    }
                    return null;
                }

                if (request is HttpListenerRequest httpListenerRequest)
                {
                    var cookie = httpListenerRequest.Cookies[key];
                    if (cookie != null)
                    {
                        return (key == BotManagerConstants.ANTI_BYPASS_COOKIE_NAME || key == BotManagerConstants.CHALLENGE_BYPASS_COOKIE_NAME)
                            ? TransformUtils.DecodeAntiBypass(cookie.Value)
                            : cookie.Value;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Failed to get cookie '{key}': {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Resolves the cookie domain from the request host first, then accepts only the three
        /// supported response types. Every branch forwards to the same object-typed
        /// SetResponseHeaderCookie, so the type checks act only as a filter. A null response makes
        /// GetType throw inside the try, and that is logged as an error rather than rethrown.
        /// </summary>
        private static void SetCookie(object request, object response, string key, string value, int maxAge)
        {
            try
            {
                var mainDomain = GetMainDomain(request);
                if (response is HttpResponseBase httpResponseBase)
                {
                    SetResponseHeaderCookie(httpResponseBase, key, value, mainDomain, maxAge);
                }
                else if (response is HttpResponse httpResponse)
                {
                    SetResponseHeaderCookie(httpResponse, key, value, mainDomain, maxAge);
                }
                else if (response is HttpListenerResponse httpListenerResponse)
                {
                    SetResponseHeaderCookie(httpListenerResponse, key, value, mainDomain, maxAge);
                }
                else
                {
                    Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Unsupported response type: {response.GetType().FullName}");
                }
                
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[CookieUtils] Failed to set cookie: {ex.Message}");
            }
        }

        /// <summary>
        /// The session cookie lifetime is fixed at 3600 seconds, one hour, whatever the caller
        /// wants.
        /// </summary>
        public static void SetSessionCookie(object request, object response, string sessionId)
        {
            SetCookie(request, response, BotManagerConstants.COOKIE_SESSION_ID, sessionId, 3600);
        }

        /// <summary>
        /// Unlike the other setters, this skips SetCookie's response-type filter and passes any
        /// response straight to the header writer. The login ID is Base64-encoded by
        /// TransformUtils.EncodeBase64 before it is written.
        /// </summary>
        public static void SetLoginCookie(object request, object response, string loginId, int maxAge)
        {
            try
            {
                var mainDomain = GetMainDomain(request);
                var encodedValue = TransformUtils.EncodeBase64(loginId);
                SetResponseHeaderCookie(response, BotManagerConstants.COOKIE_LOGIN_ID, encodedValue, mainDomain, maxAge);
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, "[CookieUtils] Failed to set login cookie: {0}", new object[] { ex.Message });
            }
        }

        /// <summary>
        /// The value is encoded so that GetCookieValue can reverse it with DecodeAntiBypass. The
        /// verbose trace is written even when the cookie was not set, because SetCookie swallows
        /// its own errors.
        /// </summary>
        public static void SetAntiBypassCookie(object request, object response, string value, int maxAge)
        {
            try
            {
                var encodedValue = TransformUtils.EncodeAntiBypass(value);
                SetCookie(request, response, BotManagerConstants.ANTI_BYPASS_COOKIE_NAME, encodedValue, maxAge);
                Logger.TraceEvent(TraceEventType.Verbose, 0, "[CookieUtils] Set anti-bypass cookie");
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[CookieUtils] Failed to set anti-bypass cookie: {ex.Message}");
            }
        }

        /// <summary>
        /// Example: key sid, value abc, maxAge 3600 and mainDomain .example.com give "sid=abc;
        /// Path=/; Max-Age=3600;Domain=.example.com;". The Domain attribute is left out for
        /// localhost and for an empty or whitespace domain (IP hosts and failed lookups), which
        /// makes the browser scope the cookie to the exact host.
        /// </summary>
        private static void SetResponseHeaderCookie(object response, string key, string value, string mainDomain, int maxAge)
        {
            try
            {
                var cookieValue = $"{key}={value}; Path=/; Max-Age={maxAge};";
                if (!"localhost".Equals(mainDomain, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(mainDomain))
                {
                    cookieValue += $"Domain={mainDomain};";
                }
                // The cookie is written as a raw header, not through a cookies collection. For
                // HttpResponse, SetHeader uses AddHeader, which adds another Set-Cookie header
                // rather than replacing an earlier one.
                HeaderUtils.SetHeader(response, "Set-Cookie", cookieValue);


            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[CookieUtils] Failed to add SameSite header: {ex.Message}");
            }
        }

        /// <summary>
        /// Derives the Domain attribute from the request host. It returns localhost unchanged, and
        /// returns an empty string for a dotted-quad IPv4 host or on any failure, including
        /// GetServerName throwing. Otherwise it keeps the last two labels, or the last three when
        /// the second-to-last label is co or gov. It also keeps three when that label is listed in
        /// CountrySecondLevelLabels and the final label has two letters.
        /// </summary>
        private static string GetMainDomain(object request)
        {
            try
            {
                var host = PageUtils.GetServerName(request);

                Logger.TraceEvent(TraceEventType.Verbose, 0, $"Host: {host}");
                // 处理特殊情况
                if (host == "localhost")
                {
                    return host;
                }

                var parts = host.Split('.');

                // Only the four-number dotted form counts as an IP here. Its empty result later
                // suppresses the Domain attribute.
                if (Regex.IsMatch(host, @"^\d+\.\d+\.\d+\.\d+$"))
                {
                    return "";
                }


                // A host with no dots that is neither localhost nor an IP, such as an intranet
                // name, is used as-is and skips the dot-prefix setting below.
                if (parts.Length == 1)
                {
                    return host;
                }

                // 获取主域名，如 www.example.co.uk → example.co.uk，或 www.example.com → example.com
                var mainDomain = (parts.Length > 2 && (parts[parts.Length - 2] == "co" || parts[parts.Length - 2] == "gov"
                                    || (parts[parts.Length - 1].Length == 2 && CountrySecondLevelLabels.Contains(parts[parts.Length - 2]))))
                                ? string.Join(".", parts[parts.Length - 3], parts[parts.Length - 2], parts[parts.Length - 1])
                                : string.Join(".", parts[parts.Length - 2], parts[parts.Length - 1]);

                var cookieDomainPrefixedWithDot = BotManager.GetInstance().Config?.CookieDomainPrefixedWithDot ?? true;

                return (cookieDomainPrefixedWithDot) ? "." + mainDomain : mainDomain;
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[CookieUtils] Failed to get main domain: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Reads the scheme only from the ambient HttpContext.Current request. It is false when
        /// there is no current context or request.
        /// </summary>
        private static bool IsHttps()
        {
            bool isHttps = false;
            if (HttpContext.Current != null && HttpContext.Current.Request != null)
            {
                isHttps = HttpContext.Current.Request.Url.Scheme == Uri.UriSchemeHttps;
            }
            return isHttps;
        }

        /// <summary>
        /// Encoded the same way as the anti-bypass cookie, so GetCookieValue decodes both with
        /// DecodeAntiBypass. There is no try here, so any exception from EncodeAntiBypass reaches
        /// the caller.
        /// </summary>
        public static void SetChallengeBypassCookie(object request, object response, string value, int maxAge)
        {
            var encodedValue = TransformUtils.EncodeAntiBypass(value);
            SetCookie(request, response, BotManagerConstants.CHALLENGE_BYPASS_COOKIE_NAME, encodedValue, maxAge);
        }

        /// <summary>
        /// Overwrites the cookie with an empty value and Max-Age=0, which tells the browser to
        /// delete it. The domain derived here must match the one used when the cookie was set, or
        /// the browser treats it as a different cookie.
        /// </summary>
        public static void RemoveChallengeBypassCookie(object request, object response) 
        {
            SetCookie(request, response, BotManagerConstants.CHALLENGE_BYPASS_COOKIE_NAME, "", 0);
        }

        /// <summary>
        /// Accepts IDs made of a timestamp, a dash and a remainder, where the timestamp is a
        /// base-36 count of milliseconds since the Unix epoch. The timestamp must lie between about
        /// five years ago and one day ahead of now. Nothing after the first dash is checked beyond
        /// a dash being present.
        /// </summary>
        public static bool IsValidSessionId(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                Logger.TraceEvent(TraceEventType.Warning, 0, "[CookieUtils] Session ID is null or whitespace");
                return false;
            }

            var sessionParts = sessionId.Split('-');
            if (sessionParts.Length < 2)
            {
                Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Invalid session ID format (not enough parts): {sessionId}");
                return false;
            }

            var base36Timestamp = sessionParts[0].Trim().ToLower();
            // char.IsDigit also accepts non-ASCII digits; these pass here and are then rejected by
            // TryParseBase36, whose alphabet is ASCII only. An ID starting with a dash has an
            // empty timestamp, which passes both checks as 0 and is then rejected as too old.
            if (!base36Timestamp.All(c => (char.IsDigit(c) || (c >= 'a' && c <= 'z'))))
            {
                Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Invalid characters in timestamp: {base36Timestamp}");
                return false;
            }
            
            long sessionIdTimestamp;
            try
            {
                if (!TryParseBase36(base36Timestamp, out sessionIdTimestamp))
                {
                    Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Invalid base-36 string: {base36Timestamp}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Invalid session ID format: {sessionId}, Error: {ex.Message}");
                return false;
            }

            // Example: abc-x parses to 10*1296 + 11*36 + 12 = 13368 ms after the epoch. That is
            // far below now minus five years, so the ID is rejected as too old.
            var currentTimestamp = (long)(DateTimeOffset.UtcNow - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalMilliseconds;
            // The int product 5*365*24*60*60 is 157,680,000 and stays below int.MaxValue. The
            // final multiplication by 1000L then widens the result to long.
            var fiveYearsInMilliseconds = 5 * 365 * 24 * 60 * 60 * 1000L; // Approximate 5 years
            var oneDayInMilliseconds = 24 * 60 * 60 * 1000L; // 1 day

            if (sessionIdTimestamp < currentTimestamp - fiveYearsInMilliseconds)
            {
                Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Session ID is too old: {sessionId}");
                return false;
            }

            if (sessionIdTimestamp > currentTimestamp + oneDayInMilliseconds)
            {
                Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Session ID is too new: {sessionId}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accumulates digits most significant first: 10 gives 36, and zz gives 35*36+35 = 1295.
        /// Any character outside 0-9 and a-z fails, and result then holds the partial value
        /// accumulated so far. An empty string succeeds with 0, and a null input throws at ToLower.
        /// </summary>
        public static bool TryParseBase36(string input, out long result)
        {
            result = 0;
            const string base36Chars = "0123456789abcdefghijklmnopqrstuvwxyz";
            input = input.ToLower();

            foreach (char c in input)
            {
                int value = base36Chars.IndexOf(c);
                if (value < 0) 
                {
                    Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Invalid character in base-36 string: {c}");
                    return false;
                }

                // Rejects the input once the accumulated value is above this bound, checked before
                // each multiplication by 36.
                if (result > 256204778801521550L)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 0, $"[CookieUtils] Base-36 value too large: {input}");
                    return false;
                }
                    
                result = (result * 36) + value;
            }

            return true;
        }


    }
}
