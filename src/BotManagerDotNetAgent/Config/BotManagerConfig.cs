/*
 * Holds the agent's settings: connection targets, timeouts, logging level, known good bots and the
 * anti-bypass and session-ID options. Callers chain Builder setters and then call Build, which
 * passes every collected value to the private constructor. The constructor normalizes the values:
 * empty strings become null (ProtectionUrl becomes ""), non-positive numbers fall back to fixed
 * defaults, and a null bot list becomes empty. IsInitialized then reports whether the four
 * connection values survived that normalization.
 */
using System.Collections.Generic;

namespace BotManagerDotNetAgent.Config
{
    /// <summary>
    /// Instances can only be made through the nested Builder, because the constructor is private
    /// and a nested class may call it.
    /// </summary>
    public class BotManagerConfig
    {
        /// <summary>
        /// Gets or sets whether to prefix cookie domain with a dot
        /// </summary>
        public bool CookieDomainPrefixedWithDot { get; set; } = true;

        /// <summary>
        /// Gets or sets the maximum number of bypass attempts
        /// </summary>
        public int PreventBypassMaxAttempts { get; set; } = 3;

        /// <summary>
        /// Gets or sets the maximum age for challenge bypass cookies
        /// </summary>
        public int PreventBypassChallengeBypassCookieMaxAge { get; set; } = 3600;

        /// <summary>
        /// Gets or sets whether to use challenge bypass cookies
        /// </summary>
        public bool PreventBypassUseChallengeBypassCookie { get; set; } = true;

        /// <summary>
        /// Gets or sets whether to validate session ID format
        /// </summary>
        public bool ValidateSessionId { get; set; } = true;

        /// <summary>
        /// The constructor body runs after the property initializers above, so the values assigned
        /// here replace those initializer defaults.
        /// </summary>
        private BotManagerConfig(string tenantId, string domainName, string serverUrl, string protectionUrl,
            int httpRequestTimeout, string logLevel, List<string> goodBots = null,
            bool preventBypass = false, int preventBypassMinutes = 5, int preventBypassGraceSeconds = 30,
            bool cookieDomainPrefixedWithDot = true, int preventBypassMaxAttempts = 3,
            int preventBypassChallengeBypassCookieMaxAge = 3600, bool preventBypassUseChallengeBypassCookie = true,
            bool validateSessionId = true)
        {
            // An empty string is treated like a missing value and stored as null, so IsInitialized
            // sees it as unset.
            ServerUrl = !string.IsNullOrEmpty(serverUrl) ? serverUrl : null;
            // An absent ProtectionUrl becomes "" instead of null, which is why IsInitialized
            // compares it with "" and not with null.
            ProtectionUrl = !string.IsNullOrEmpty(protectionUrl) ? protectionUrl : "";
            TenantId = !string.IsNullOrEmpty(tenantId) ? tenantId : null;
            DomainName = !string.IsNullOrEmpty(domainName) ? domainName : null;
            // A timeout of zero or below falls back to 3000. For example, HttpRequestTimeout(0)
            // gives 3000, while a Builder whose timeout is never set passes its own 1000, which is
            // kept.
            HttpRequestTimeout = httpRequestTimeout > 0 ? httpRequestTimeout : 3000;
            // The level is uppercased, so "warning" is stored as "WARNING". A null or empty level
            // becomes "ERROR".
            LogLevel = !string.IsNullOrEmpty(logLevel) ? logLevel.ToUpper() : "ERROR";
            PreventBypass = preventBypass;
            // Zero or negative values for these counters and durations are replaced by the listed
            // defaults. For example, PreventBypassMinutes(-2) yields 5. Positive values are kept
            // without an upper bound.
            PreventBypassMinutes = preventBypassMinutes > 0 ? preventBypassMinutes : 5;
            PreventBypassGraceSeconds = preventBypassGraceSeconds > 0 ? preventBypassGraceSeconds : 30;
            // A non-null list is stored by reference, so later changes to the caller's list also
            // appear in GoodBots.
            GoodBots = goodBots ?? new List<string>();
            CookieDomainPrefixedWithDot = cookieDomainPrefixedWithDot;
            PreventBypassMaxAttempts = preventBypassMaxAttempts > 0 ? preventBypassMaxAttempts : 3;
            PreventBypassChallengeBypassCookieMaxAge = preventBypassChallengeBypassCookieMaxAge > 0 ? preventBypassChallengeBypassCookieMaxAge : 3600;
            PreventBypassUseChallengeBypassCookie = preventBypassUseChallengeBypassCookie;
            ValidateSessionId = validateSessionId;
        }

        public string TenantId { get; set; }
        public string DomainName { get; set; }
        public string ServerUrl { get; set; }
        public string ProtectionUrl { get; set; }
        public int HttpRequestTimeout { get; set; }
        public string LogLevel { get; set; }
        public List<string> GoodBots { get; set; }
        public bool PreventBypass { get; set; }
        public int PreventBypassMinutes { get; set; }
        public int PreventBypassGraceSeconds { get; set; }

        /// <summary>
        /// Returns true only when ServerUrl, TenantId and DomainName are non-null and ProtectionUrl
        /// is not "". These are the values the constructor maps from null or empty input.
        /// </summary>
        public bool IsInitialized()
        {
            return ServerUrl != null && ProtectionUrl != "" && TenantId != null && DomainName != null;
        }

        /// <summary>
        /// Fluent builder in which each setter stores one value and returns the same builder, so
        /// calls can be chained in any order. Setters do no validation; all range and empty checks
        /// happen in the constructor when Build runs.
        /// </summary>
        public class Builder
        {
            private string _domainName;
            private string _protectionUrl;
            private string _serverUrl;
            private string _tenantId;
            /// <summary>
            /// Default timeout used when HttpRequestTimeout is never called. It differs from the
            /// constructor's fallback of 3000, which applies only to non-positive values.
            /// </summary>
            private int _httpRequestTimeout = 1000;
            private string _logLevel = "ERROR";
            private bool _preventBypass = false;
            private int _preventBypassMinutes = 5;
            private int _preventBypassGraceSeconds = 30;
            private List<string> _goodBots = new List<string>();
            private bool _cookieDomainPrefixedWithDot = true;
            private int _preventBypassMaxAttempts = 3;
            private int _preventBypassChallengeBypassCookieMaxAge = 3600;
            private bool _preventBypassUseChallengeBypassCookie = true;
            private bool _validateSessionId = true;

            public Builder TenantId(string tenantId)
            {
                _tenantId = tenantId;
                return this;
            }

            public Builder DomainName(string domainName)
            {
                _domainName = domainName;
                return this;
            }

            public Builder ServerUrl(string serverUrl)
            {
                _serverUrl = serverUrl;
                return this;
            }

            public Builder ProtectionUrl(string protectionUrl)
            {
                _protectionUrl = protectionUrl;
                return this;
            }

            public Builder HttpRequestTimeout(int httpRequestTimeout)
            {
                _httpRequestTimeout = httpRequestTimeout;
                return this;
            }

            public Builder LogLevel(string logLevel)
            {
                _logLevel = logLevel;
                return this;
            }

            public Builder PreventBypass(bool preventBypass)
            {
                _preventBypass = preventBypass;
                return this;
            }

            public Builder PreventBypassMinutes(int preventBypassMinutes)
            {
                _preventBypassMinutes = preventBypassMinutes;
                return this;
            }

            public Builder PreventBypassGraceSeconds(int preventBypassGraceSeconds)
            {
                _preventBypassGraceSeconds = preventBypassGraceSeconds;
                return this;
            }

            public Builder GoodBots(List<string> goodBots)
            {
                // Null is replaced by an empty list here as well, so Build never passes a null bot
                // list.
                _goodBots = goodBots ?? new List<string>();
                return this;
            }

            public Builder CookieDomainPrefixedWithDot(bool cookieDomainPrefixedWithDot)
            {
                _cookieDomainPrefixedWithDot = cookieDomainPrefixedWithDot;
                return this;
            }

            public Builder PreventBypassMaxAttempts(int preventBypassMaxAttempts)
            {
                _preventBypassMaxAttempts = preventBypassMaxAttempts;
                return this;
            }

            public Builder PreventBypassChallengeBypassCookieMaxAge(int preventBypassChallengeBypassCookieMaxAge)
            {
                _preventBypassChallengeBypassCookieMaxAge = preventBypassChallengeBypassCookieMaxAge;
                return this;
            }

            public Builder PreventBypassUseChallengeBypassCookie(bool preventBypassUseChallengeBypassCookie)
            {
                _preventBypassUseChallengeBypassCookie = preventBypassUseChallengeBypassCookie;
                return this;
            }

            public Builder ValidateSessionId(bool validateSessionId)
            {
                _validateSessionId = validateSessionId;
                return this;
            }

            public BotManagerConfig Build()
            {
                // Arguments are passed by position, so their order must match the constructor's
                // parameter list. Each call to Build creates a new config from the builder's
                // current values.
                return new BotManagerConfig(_tenantId, _domainName, _serverUrl, _protectionUrl, _httpRequestTimeout, 
                    _logLevel, _goodBots, _preventBypass, _preventBypassMinutes, _preventBypassGraceSeconds,
                    _cookieDomainPrefixedWithDot, _preventBypassMaxAttempts, _preventBypassChallengeBypassCookieMaxAge, 
                    _preventBypassUseChallengeBypassCookie, _validateSessionId);
            }
        }
    }
}
