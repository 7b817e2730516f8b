namespace BotManagerDotNetAgent.Constants
{
    /// <summary>
    /// Constants used throughout the BotManager .NET Agent
    /// </summary>
    public static class BotManagerConstants
    {
        /// <summary>
        /// Cookie names
        /// </summary>
        public const string COOKIE_SESSION_ID = "BM-session-id";
        /// <summary>
        /// Cookie names are seen by the client, so renaming one stops existing cookies from being
        /// read.
        /// </summary>
        public const string COOKIE_LOGIN_ID = "BM-login-id";

        /// <summary>
        /// Header names
        /// </summary>
        public const string HEADER_LOCATION = "X-BotManager-Location";
        /// <summary>
        /// The agent header value comes from BotManager.GetAgentVersion().
        /// </summary>
        public const string AGENT_VERSION = "X-BotManager-Agent";
        
        /// <summary>
        /// Anti-bypass constants
        /// </summary>
        public const string ANTI_BYPASS_COOKIE_NAME = "spf_sid_key";
        public const string ANTI_BYPASS_QUERY_NAME = "nnbk_state";
        public const string ANTI_BYPASS_QUERY_FCR = "fcr";
        /// <summary>
        /// These block types, 301 and the session-id value 400 below are plain ints. They are
        /// separate from the BlockType enum values 0 to 3.
        /// </summary>
        public const int ANTI_BYPASS_DENY_BLOCK_TYPE = 300;
        public const int ANTI_BYPASS_CHALLENGE_BLOCK_TYPE = 301;

        /// <summary>
        /// Session ID validation constants
        /// </summary>
        public const int SESSION_ID_INVALID_BLOCK_TYPE = 400; // Invalid Session ID block type

        /// <summary>
        /// Challenge bypass constants
        /// </summary>
        public const string CHALLENGE_BYPASS_COOKIE_NAME = "c_bk_sid";
        /// <summary>
        /// Values are in seconds. The config default for PreventBypassChallengeBypassCookieMaxAge
        /// is 3600, which is independent of this constant.
        /// </summary>
        public const int CHALLENGE_BYPASS_COOKIE_MAX_AGE = 86400; // 24 hours
        /// <summary>
        /// 365 days × 86400 seconds = 31536000.
        /// </summary>
        public const int COOKIE_MAX_AGE = 31536000; // 1 year

        /// <summary>
        /// API endpoints
        /// </summary>
        public const string API_DETECT = "/detect";
        
        /// <summary>
        /// Agent name
        /// </summary>
        public const string AGENT_NAME = "BM-DotNet-agent";
        
        /// <summary>
        /// Agent disabled constants
        /// </summary>
        public const int AGENT_DISABLED_CODE = 601;
        public const int AGENT_DISABLED_DURATION_MINUTES = 5; // 5 minutes

        /// <summary>
        /// Action types
        /// </summary>
        public static class ActionType
        {
            /// <summary>
            /// This numbering differs from the BlockType enum, where Captcha is 1 and
            /// BrowserChallenge is 2, so the two must not be compared directly.
            /// </summary>
            public const int PASS = 0;
            public const int DENY = 1;
            public const int CHALLENGE = 2;
            public const int CAPTCHA = 3;
        }
    }
}
