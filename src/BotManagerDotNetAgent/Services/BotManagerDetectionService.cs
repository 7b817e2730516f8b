/*
 * Decides for each incoming web request whether it may proceed, by asking a remote detection
 * server and sending the client to a protection page when the server reports a block.
 * HandleDetectPage and HandleDetectApi return true to let the request continue and false once a
 * redirect or Location header has been written. HandleDetectResult returns a DetectResultResponse
 * and leaves the decision to the caller. Each entry point runs the same gates in order: config
 * initialised, good-bot user agent, temporary agent-disabled window, optional anti-bypass checks,
 * session id validation, then login-cookie syncing and the server call. The static disabled-until
 * timestamp is shared by every instance and guarded by a lock. Requests and responses are untyped
 * objects, reached through the utility classes and reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Newtonsoft.Json;
using BotManagerDotNetAgent.Config;
using BotManagerDotNetAgent.Constants;
using BotManagerDotNetAgent.Models;
using BotManagerDotNetAgent.Utils;
using BotManagerDotNetAgent.Domain;

namespace BotManagerDotNetAgent.Services
{
    /// <summary>
    /// Holds no per-request state; everything request-specific travels through method arguments,
    /// and the only mutable shared field is the static disabled window.
    /// </summary>
    public class BotManagerDetectionService
    {
        /// <summary>
        /// Supplies server, protection and tenant settings plus the anti-bypass limits read on
        /// every call; it is never replaced after construction.
        /// </summary>
        private readonly BotManagerConfig _config;
        /// <summary>
        /// Shared trace source from BotManager, so this service's output goes wherever the agent's
        /// logging is configured.
        /// </summary>
        private static readonly TraceSource Logger = BotManager.Logger;
        /// <summary>
        /// Null means detection is active. A value means detection is skipped until that UTC time.
        /// It is set in SendDetectionRequest and cleared lazily in IsAgentDisabled, and being
        /// static it affects all instances at once.
        /// </summary>
        private static DateTime? _agentDisabledUntil = null;
        /// <summary>
        /// Serialises every read and write of _agentDisabledUntil, so a check-and-clear cannot
        /// interleave with a new disable being set.
        /// </summary>
        private static readonly object _agentDisabledLock = new object();

        public BotManagerDetectionService(BotManagerConfig config)
        {
            _config = config;
            Logger.TraceEvent(TraceEventType.Information, 0, string.Format("[BotManager] DetectionService initialized with logLevel: {0}", config.LogLevel));
        }

        /// <summary>
        /// Page entry point: a block is delivered by calling Redirect on the response.
        /// </summary>
        public bool HandleDetectPage(object request, object response, Dictionary<string, string> parameters = null)
        {
            try
            {
                return ProcessDetection(request, response, true, parameters);
            }
            catch (Exception e)
            {
                HandleException(e, "HandleDetectPage");
                // Any exception lets the request through after logging, so an agent or server
                // failure never blocks traffic.
                return true;
            }
        }

        /// <summary>
        /// API entry point: a block is delivered as a Location header plus CORS headers rather than
        /// a server-side redirect.
        /// </summary>
        public bool HandleDetectApi(object request, object response, Dictionary<string, string> parameters = null)
        {
            try
            {
                return ProcessDetection(request, response, false, parameters);
            }
            catch (Exception e)
            {
                HandleException(e, "HandleDetectApi");
                // As with pages, failures return true so the API call proceeds.
                return true;
            }
        }

        /// <summary>
        /// Reports the detection outcome without redirecting. On an exception the result carries
        /// code 999, block type 0 and the exception message.
        /// </summary>
        public DetectResultResponse HandleDetectResult(object request, object response, Dictionary<string, string> parameters = null)
        {
            try
            {
                return ProcessDetectionResult(request, response, parameters);
            }
            catch (Exception e)
            {
                HandleException(e, "HandleDetectResult");
                // Code 999 is also what ProcessDetectionResult returns for an uninitialised
                // config, so callers see both cases under the same code.
                return new DetectResultResponse(999, 0, e.Message);
            }
        }

        /// <summary>
        /// Matches the User-Agent against every configured GoodBots entry as a case-insensitive
        /// substring. For example, an entry "bot" matches any agent string containing "Bot" or
        /// "BOT".
        /// </summary>
        private bool IsGoodBot(object request)
        {
            // A missing header becomes an empty string, so IndexOf never receives null.
            string userAgent = HeaderUtils.GetRequestHeader(request, "User-Agent") ?? "";
            bool isGoodBot = _config.GoodBots.Any(botString => userAgent.IndexOf(botString, StringComparison.OrdinalIgnoreCase) >= 0);
            if (isGoodBot)
            {
                Logger.TraceEvent(TraceEventType.Verbose, 1, "[BotManager] GoodBot detected (UA contains one of GoodBots). Skipping all checks. UA='" + userAgent + "'");
            }
            return isGoodBot;
        }

        /// <summary>
        /// Returns true while the disabled window is open. The first call at or after the end time
        /// clears the window and returns false. Later calls see null and return false without
        /// logging.
        /// </summary>
        private bool IsAgentDisabled()
        {
            // The comparison and the reset happen inside one lock, so a disable set concurrently
            // by SendDetectionRequest is not lost by a stale clear.
            lock (_agentDisabledLock)
            {
                if (_agentDisabledUntil.HasValue)
                {
                    if (DateTime.UtcNow < _agentDisabledUntil.Value)
                    {
                        Logger.TraceEvent(TraceEventType.Verbose, 0, string.Format("[BotManager] Agent is disabled until {0} UTC. Bypassing detection.", _agentDisabledUntil));
                        return true;
                    }
                    else
                    {
                        _agentDisabledUntil = null;
                        Logger.TraceEvent(TraceEventType.Information, 0, "[BotManager] Agent disabled period expired. Resuming normal detection.");
                        return false;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Runs the gates in a fixed order; each early return of true lets the request through
        /// untouched. Anti-bypass runs before any session cookie is issued, and login-cookie
        /// syncing runs before the server call so the server receives the resolved login id.
        /// </summary>
        private bool ProcessDetection(object request, object response, bool isPageRequest, Dictionary<string, string> parameters)
        {
            // When the config is not ready, IsConfigInitialized has already invoked Write on the
            // response. Detection is skipped and the request continues.
            if (!IsConfigInitialized(response))
            {
                return true;
            }
            if (IsGoodBot(request))
            {
                return true;
            }
            if (IsAgentDisabled())
            {
                return true;
            }

            if (_config.PreventBypass)
            {
                // Anti-bypass runs before the session id is read, so it gets empty session and
                // login ids and any redirect it makes carries empty values for both.
                bool antiBypassResult = HandleAntiBypass(request, response, isPageRequest, "", "");
                if (!antiBypassResult)
                {
                    Logger.TraceEvent(TraceEventType.Verbose, 0, "[BotManager] Anti-bypass check failed");
                    return false;
                }
            }

            // Issues a new UUID session cookie when the request has none, so a first visit still
            // has an id to validate and send.
            string sessionId = GetSessionId(request, response);
            // With ValidateSessionId on, a malformed id is denied immediately with the
            // session-invalid block type and an empty login id, without contacting the server.
            if (_config.ValidateSessionId && !CookieUtils.IsValidSessionId(sessionId))
            {
                RedirectToBlockPage(request, response, BlockType.Deny, isPageRequest, null, BotManagerConstants.SESSION_ID_INVALID_BLOCK_TYPE, sessionId, "");
                return false;
            }

            // Values passed in parameters override the configured domain and tenant. A present key
            // wins even when its value is empty.
            string domainName = ParameterValue(parameters, "domainName", _config.DomainName);
            string tenantId = ParameterValue(parameters, "tenantId", _config.TenantId);
            string customId = ParameterValue(parameters, "customId", "");
            string ip = ParameterValue(parameters, "ip", "");
            // Separates a caller that passed no customId from one that passed an empty customId;
            // only the latter clears the login cookie.
            bool customIdExists = parameters != null && parameters.ContainsKey("customId");
            
            string currentLoginId = GetLoginId(request, response);
            // Three cases. If the key is absent, the cookie's login id is used. If the key is
            // present but blank while the cookie holds an id, the cookie is cleared and the blank
            // id is sent. If the key is present and differs from the cookie, the cookie is
            // rewritten. For example, cookie "u1" with customId "u2" rewrites the cookie to "u2"
            // and sends "u2".
            if (!customIdExists)
            {
                customId = currentLoginId;
            }
            else if (string.IsNullOrWhiteSpace(customId) && !string.IsNullOrWhiteSpace(currentLoginId))
            {
                CookieUtils.SetLoginCookie(request, response, "", BotManagerConstants.COOKIE_MAX_AGE);
                Logger.TraceEvent(TraceEventType.Verbose, 1, "[BotManager] Clearing login cookie as userId is empty");
            }
            else if (customId != currentLoginId)
            {
                CookieUtils.SetLoginCookie(request, response, customId, BotManagerConstants.COOKIE_MAX_AGE);
                Logger.TraceEvent(TraceEventType.Verbose, 2, string.Format("[BotManager] Updating login cookie. Previous {0}: {1}", currentLoginId, customId));
            }

            // Stamps the agent version header on every response that reaches the server call,
            // whether or not it ends up blocked.
            HeaderUtils.SetHeader(response, BotManagerConstants.AGENT_VERSION, BotManager.GetAgentVersion());
            // If the HTTP call or JSON parsing throws, the exception propagates to the public
            // entry point, which logs it and lets the request through.
            BlockResponse detectionResult = SendDetectionRequest(request, sessionId, customId, domainName, tenantId, ip);
            // An explicit ActionType takes precedence over the DetectionType field. When
            // ActionType is absent, only the DetectionType check further down applies.
            if (detectionResult.ActionType.HasValue)
            {
                int actionType = detectionResult.ActionType.Value;
                if (actionType == BotManagerConstants.ActionType.PASS)
                {
                    // PASS combined with a positive DetectionType does not pass here; control
                    // falls to the DetectionType block below and the request is blocked there.
                    if (detectionResult.DetectionType > 0)
                    {
                        Logger.TraceEvent(TraceEventType.Verbose, 3, string.Format("[BotManager] ActionType PASS but detectionType > 0 ({0}), using legacy logic for sessionId: {1}", detectionResult.DetectionType, sessionId));
                    }
                    else
                    {
                        Logger.TraceEvent(TraceEventType.Verbose, 3, string.Format("[BotManager] ActionType PASS (0) for sessionId: {0}", sessionId));
                        return true;
                    }
                }
                else
                {
                    // The referer becomes the redirectUrl parameter. For pages it is the current
                    // absolute URL, so the protection page can return the user to it. For API
                    // calls it is the calling page from the Referer header, or empty.
                    string referer;
                    if (isPageRequest)
                    {
                        referer = PageUtils.GetAbsoluteUri(request);
                    }
                    else
                    {
                        referer = HeaderUtils.GetRequestHeader(request, "Referer");
                        if (string.IsNullOrEmpty(referer))
                            referer = "";
                    }

                    string redirectResultUrl;
                    // A server-supplied ScreenUrl overrides the local mapping from
                    // SecondVerifyType to a protection page path.
                    if (!string.IsNullOrEmpty(detectionResult.ScreenUrl))
                    {
                        redirectResultUrl = BuildRedirectUrlFromScreenUrl(detectionResult, sessionId, customId, referer);
                    }
                    else
                    {
                        BlockType blockType = BlockTypeExtensions.FromSecondVerifyType(detectionResult.SecondVerifyType);
                        string url = _config.ProtectionUrl + blockType.GetUrl();
                        redirectResultUrl = BuildRedirectUrl(url, detectionResult, sessionId, customId, referer, isPageRequest);
                    }

                    Logger.TraceEvent(TraceEventType.Information, 3, string.Format("[BotManager] Block detected (actionType: {0}) for sessionId: {1}, redirecting to: {2}", actionType, sessionId, redirectResultUrl));
                    // Pages get a server redirect via reflection on Redirect(string). API callers
                    // get the target in the Location header, exposed through CORS so cross-origin
                    // scripts can read it and navigate.
                    if (isPageRequest)
                    {
                        ReflectionUtils.InvokeMethod<object>(response, "Redirect", new Type[] { typeof(string) }, new object[] { redirectResultUrl });
                    }
                    else
                    {
                        HeaderUtils.SetHeader(response, BotManagerConstants.HEADER_LOCATION, redirectResultUrl);
                        HeaderUtils.SetHeader(response, "Access-Control-Allow-Origin", "*");
                        HeaderUtils.SetHeader(response, "Access-Control-Expose-Headers", BotManagerConstants.HEADER_LOCATION);
                    }
                    // False tells the host to stop processing, because the response already
                    // carries the redirect or header.
                    return false;
                }
            }
            
            // Covers a response with no ActionType and also PASS with a positive DetectionType.
            // URL building and delivery mirror the ActionType branch above.
            if (detectionResult.DetectionType > 0)
            {
                string referer;
                if (isPageRequest)
                {
                    referer = PageUtils.GetAbsoluteUri(request);
                }
                else
                {
                    referer = HeaderUtils.GetRequestHeader(request, "Referer");
                    if (string.IsNullOrEmpty(referer))
                        referer = "";
                }
                
                string redirectResultUrl;
                if (!string.IsNullOrEmpty(detectionResult.ScreenUrl))
                {
                    redirectResultUrl = BuildRedirectUrlFromScreenUrl(detectionResult, sessionId, customId, referer);
                }
                else
                {
                    BlockType blockType = BlockTypeExtensions.FromSecondVerifyType(detectionResult.SecondVerifyType);
                    string url = _config.ProtectionUrl + blockType.GetUrl();
                    redirectResultUrl = BuildRedirectUrl(url, detectionResult, sessionId, customId, referer, isPageRequest);
                }

                Logger.TraceEvent(TraceEventType.Information, 3, string.Format("[BotManager] Block detected (detectionType: {0}) for sessionId: {1}, redirecting to: {2}", detectionResult.DetectionType, sessionId, redirectResultUrl));
                if (isPageRequest)
                {
                    ReflectionUtils.InvokeMethod<object>(response, "Redirect", new Type[] { typeof(string) }, new object[] { redirectResultUrl });
                }
                else
                {
                    HeaderUtils.SetHeader(response, BotManagerConstants.HEADER_LOCATION, redirectResultUrl);
                    HeaderUtils.SetHeader(response, "Access-Control-Allow-Origin", "*");
                    HeaderUtils.SetHeader(response, "Access-Control-Expose-Headers", BotManagerConstants.HEADER_LOCATION);
                }
                return false;
            }
            
            // Reached only when ActionType is absent and DetectionType is zero or negative.
            Logger.TraceEvent(TraceEventType.Verbose, 4, string.Format("[BotManager] No block detected for sessionId: {0}", sessionId));
            return true;
        }

        /// <summary>
        /// Decision order: a present time-stamp cookie decides alone. Otherwise, with the counting
        /// cookie disabled, only a valid query state passes. With it enabled, a well-formed counter
        /// cookie passes until its count reaches the limit, and a valid query state starts a new
        /// counter at 1. With nothing usable, the client is sent to a browser challenge.
        /// </summary>
        public bool HandleAntiBypass(object request, object response, bool isPageRequest, string sessionId, string loginId)
        {
            string spfSidKey = CookieUtils.GetCookieValue(request, BotManagerConstants.ANTI_BYPASS_COOKIE_NAME);
            string cBkSid = CookieUtils.GetCookieValue(request, BotManagerConstants.CHALLENGE_BYPASS_COOKIE_NAME);
            string nnbk_state = RequestUtils.GetQueryParameter(request, BotManagerConstants.ANTI_BYPASS_QUERY_NAME);
            int maxAttempts = _config.PreventBypassMaxAttempts;
            bool useChallengeBypassCookie = _config.PreventBypassUseChallengeBypassCookie;
            int currentCount = 0;
            int maxAge = _config.PreventBypassChallengeBypassCookieMaxAge;
            // When this cookie exists, the query state and counter cookie are never consulted: a
            // valid timestamp passes and anything else is denied.
            if (!string.IsNullOrEmpty(spfSidKey))
            {
                if (!ValidateSpfSidKey(spfSidKey))
                {
                    RedirectToBlockPage(request, response, BlockType.Deny, isPageRequest, null, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, sessionId, loginId);
                    return false;
                }
                return true;
            }
            // Without the counting cookie, every request must carry a valid query state. A missing
            // one triggers the challenge and an invalid one is denied.
            if (!useChallengeBypassCookie)
            {
                if (!string.IsNullOrEmpty(nnbk_state))
                {
                    if (ValidateNnbkState(nnbk_state))
                    {
                        return true;
                    }
                    RedirectToBlockPage(request, response, BlockType.Deny, isPageRequest, null, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, sessionId, loginId);
                    return false;
                }
                RedirectToBlockPage(request, response, BlockType.BrowserChallenge, isPageRequest, "fcr=1", BotManagerConstants.ANTI_BYPASS_CHALLENGE_BLOCK_TYPE, sessionId, loginId);
                return false;
            }
            // With both query state and counter present, the counter decides. If the counter is
            // malformed, control falls through to the checks below, which end at the query-state
            // validation.
            if (!string.IsNullOrEmpty(nnbk_state) && !string.IsNullOrEmpty(cBkSid))
            {
                string[] parts = cBkSid.Split(':');
                // Only the count after the colon is parsed; the first part is replaced with the
                // current time on each rewrite. For example, "T:2" with a limit of 3 is rewritten
                // to "now:3" and passes, and the next request with count 3 is denied.
                if (parts.Length == 2 && int.TryParse(parts[1], out currentCount))
                {
                    if (currentCount >= maxAttempts)
                    {
                        RedirectToBlockPage(request, response, BlockType.Deny, isPageRequest, null, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, sessionId, loginId);
                        return false;
                    }
                    else
                    {
                        int newCount = currentCount + 1;
                        // Whole seconds since the Unix epoch, computed from UTC so the value does
                        // not depend on server time zone.
                        string newUnixSeconds = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
                        string newValue = string.Format("{0}:{1}", newUnixSeconds, newCount);
                        CookieUtils.SetChallengeBypassCookie(request, response, newValue, maxAge);
                        Logger.TraceEvent(TraceEventType.Verbose, 5, string.Format("[BotManager] Anti-bypass: Incremented c_bk_sid count to {0}", newCount));
                        return true;
                    }
                }
            }
            // Counter cookie without query state: same counting rule, so a browser that passed
            // once keeps passing until the limit is reached.
            if (!string.IsNullOrEmpty(cBkSid))
            {
                string[] parts = cBkSid.Split(':');
                // A value without exactly one colon, or with a non-integer count, is ignored here
                // rather than denied.
                if (parts.Length == 2 && int.TryParse(parts[1], out currentCount))
                {
                    if (currentCount >= maxAttempts)
                    {
                        RedirectToBlockPage(request, response, BlockType.Deny, isPageRequest, null, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, sessionId, loginId);
                        return false;
                    }
                    else
                    {
                        int newCount = currentCount + 1;
                        string newUnixSeconds = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
                        string newValue = string.Format("{0}:{1}", newUnixSeconds, newCount);
                        CookieUtils.SetChallengeBypassCookie(request, response, newValue, maxAge);
                        return true;
                    }
                }
            }
            // A valid query state with no usable counter starts a new counter at 1, so later
            // requests can pass on the cookie alone.
            if (!string.IsNullOrEmpty(nnbk_state))
            {
                if (ValidateNnbkState(nnbk_state))
                {
                    string newValue = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() + ":1";
                    CookieUtils.SetChallengeBypassCookie(request, response, newValue, maxAge);
                    return true;
                }
                RedirectToBlockPage(request, response, BlockType.Deny, isPageRequest, null, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, sessionId, loginId);
                return false;
            }
            // The "fcr=1" fragment is appended to the challenge URL query, and the anti-bypass
            // challenge block type is recorded.
            RedirectToBlockPage(request, response, BlockType.BrowserChallenge, isPageRequest, "fcr=1", BotManagerConstants.ANTI_BYPASS_CHALLENGE_BLOCK_TYPE, sessionId, loginId);
            return false;
        }

        /// <summary>
        /// Mirrors HandleAntiBypass but returns null to pass, or a BlockResponse describing the
        /// block instead of redirecting. Counter cookies are still written on the response exactly
        /// as in the redirecting version.
        /// </summary>
        public BlockResponse HandleAntiBypassForResult(object request, object response, string sessionId, string loginId)
        {
            string spfSidKey = CookieUtils.GetCookieValue(request, BotManagerConstants.ANTI_BYPASS_COOKIE_NAME);
            string cBkSid = CookieUtils.GetCookieValue(request, BotManagerConstants.CHALLENGE_BYPASS_COOKIE_NAME);
            string nnbk_state = RequestUtils.GetQueryParameter(request, BotManagerConstants.ANTI_BYPASS_QUERY_NAME);
            int maxAttempts = _config.PreventBypassMaxAttempts;
            bool useChallengeBypassCookie = _config.PreventBypassUseChallengeBypassCookie;
            int currentCount = 0;
            int maxAge = _config.PreventBypassChallengeBypassCookieMaxAge;
            if (!string.IsNullOrEmpty(spfSidKey))
            {
                if (!ValidateSpfSidKey(spfSidKey))
                {
                    // The block-type constant fills the first two constructor arguments;
                    // MakeDetectResultResponse later compares BlockType with the challenge
                    // constant to decide whether to add "fcr=1".
                    return new BlockResponse(BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, "[BotManager] Anti-bypass check failed", null);
                }
                return null;
            }
            if (!useChallengeBypassCookie)
            {
                if (!string.IsNullOrEmpty(nnbk_state))
                {
                    if (ValidateNnbkState(nnbk_state))
                    {
                        return null;
                    }
                    return new BlockResponse(BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, "[BotManager] Anti-bypass check failed", null);
                }
                // This challenge result is the only kind for which MakeDetectResultResponse
                // appends "fcr=1".
                return new BlockResponse(BotManagerConstants.ANTI_BYPASS_CHALLENGE_BLOCK_TYPE, BotManagerConstants.ANTI_BYPASS_CHALLENGE_BLOCK_TYPE, "[BotManager] Anti-bypass browser challenge required", null);
            }
            if (!string.IsNullOrEmpty(nnbk_state) && !string.IsNullOrEmpty(cBkSid))
            {
                string[] parts = cBkSid.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1], out currentCount))
                {
                    if (currentCount >= maxAttempts)
                    {
                        return new BlockResponse(BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, "[BotManager] Anti-bypass: Max attempts exceeded", null);
                    }
                    else
                    {
                        int newCount = currentCount + 1;
                        string newUnixSeconds = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
                        string newValue = string.Format("{0}:{1}", newUnixSeconds, newCount);
                        CookieUtils.SetChallengeBypassCookie(request, response, newValue, maxAge);
                        return null;
                    }
                }
            }
            if (!string.IsNullOrEmpty(cBkSid))
            {
                string[] parts = cBkSid.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1], out currentCount))
                {
                    if (currentCount >= maxAttempts)
                    {
                        return new BlockResponse(BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, "[BotManager] Anti-bypass: Max attempts exceeded", null);
                    }
                    else
                    {
                        int newCount = currentCount + 1;
                        string newUnixSeconds = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
                        string newValue = string.Format("{0}:{1}", newUnixSeconds, newCount);
                        CookieUtils.SetChallengeBypassCookie(request, response, newValue, maxAge);
                        return null;
                    }
                }
            }
            if (!string.IsNullOrEmpty(nnbk_state))
            {
                if (ValidateNnbkState(nnbk_state))
                {
                    string newValue = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() + ":1";
                    CookieUtils.SetChallengeBypassCookie(request, response, newValue, maxAge);
                    return null;
                }
                return new BlockResponse(BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, BotManagerConstants.ANTI_BYPASS_DENY_BLOCK_TYPE, "[BotManager] Anti-bypass: nnbk_state invalid", null);
            }
            // With no cookie and no query state, the outcome is the browser challenge, not a
            // denial.
            return new BlockResponse(BotManagerConstants.ANTI_BYPASS_CHALLENGE_BLOCK_TYPE, BotManagerConstants.ANTI_BYPASS_CHALLENGE_BLOCK_TYPE, "[BotManager] Anti-bypass browser challenge required", null);
        }

        /// <summary>
        /// The BlockType enum chooses the protection page path, while blockTypeValue is the numeric
        /// code stored on the synthetic BlockResponse. Only BlockType is set, so the detectionType
        /// written into the URL is that property's default.
        /// </summary>
        private void RedirectToBlockPage(object request, object response, BlockType blockType, bool isPageRequest, string bypassKey, int blockTypeValue, string sessionId, string loginId)
        {
            BlockResponse blockResponse = new BlockResponse
            {
                BlockType = blockTypeValue
            };
            string referer;
            // Same referer rule as ProcessDetection: the Referer header for API calls and the
            // current absolute URL for pages.
            if (!isPageRequest)
            {
                referer = HeaderUtils.GetRequestHeader(request, "Referer") ?? "";
            }
            else
            {
                referer = PageUtils.GetAbsoluteUri(request);
            }
            string url = _config.ProtectionUrl + blockType.GetUrl();
            string finalRedirectUrl = BuildRedirectUrl(url, blockResponse, sessionId, loginId, referer, isPageRequest, bypassKey);
            Logger.TraceEvent(TraceEventType.Information, 13, string.Format("[BotManager] Redirecting to {0} page: {1}", blockType, finalRedirectUrl));
            if (isPageRequest)
            {
                ReflectionUtils.InvokeMethod<object>(response, "Redirect", new Type[] { typeof(string) }, new object[] { finalRedirectUrl });
            }
            else
            {
                HeaderUtils.SetHeader(response, BotManagerConstants.HEADER_LOCATION, finalRedirectUrl);
                HeaderUtils.SetHeader(response, "Access-Control-Allow-Origin", "*");
                HeaderUtils.SetHeader(response, "Access-Control-Expose-Headers", BotManagerConstants.HEADER_LOCATION);
            }
        }

        /// <summary>
        /// The cookie holds Unix seconds. It is valid when no older than PreventBypassMinutes*60
        /// plus the grace and no further in the future than the grace. For example, 30 minutes with
        /// 10 seconds of grace accepts an age of up to 1810 seconds and up to 10 seconds of clock
        /// skew ahead.
        /// </summary>
        private bool ValidateSpfSidKey(string spfSidKey)
        {
            try
            {
                long timestamp;
                // Any non-numeric value fails here, before the window check.
                if (!long.TryParse(spfSidKey, out timestamp))
                {
                    Logger.TraceEvent(TraceEventType.Error, 14, string.Format("[BotManager] Invalid spf_sid_key format: {0}", spfSidKey));
                    return false;
                }
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                long expirationTime = _config.PreventBypassMinutes * 60 + _config.PreventBypassGraceSeconds;
                bool isValid = (now - timestamp) <= expirationTime && (timestamp - now) <= _config.PreventBypassGraceSeconds;
                if (!isValid)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 15, string.Format("[BotManager] spf_sid_key timestamp expired: {0}", spfSidKey));
                }
                return isValid;
            }
            catch (Exception e)
            {
                Logger.TraceEvent(TraceEventType.Error, 16, string.Format("[BotManager] Error validating spf_sid_key: {0} - {1}", spfSidKey, e.Message));
                return false;
            }
        }

        /// <summary>
        /// The query value must survive three rounds of Base64 decoding and then match exactly ten
        /// digits, a colon and the digit 1 (for example "1234567890:1"). The ten digits then pass
        /// the same time window as the cookie check.
        /// </summary>
        private bool ValidateNnbkState(string nnbkState)
        {
            try
            {
                // A failure in any of the three decode rounds lands in the catch block and counts
                // as invalid.
                string decodedState = TransformUtils.DecodeBase64(nnbkState);
                decodedState = TransformUtils.DecodeBase64(decodedState);
                decodedState = TransformUtils.DecodeBase64(decodedState);
                Logger.TraceEvent(TraceEventType.Verbose, 17, string.Format("[BotManager] Decoded nnbk_state: {0}", decodedState));

                if (!System.Text.RegularExpressions.Regex.IsMatch(decodedState, @"^\d{10}:1$"))
                {
                    Logger.TraceEvent(TraceEventType.Warning, 18, string.Format("[BotManager] Invalid nnbk_state format: {0}", decodedState));
                    return false;
                }
                // The regex already guarantees ten digits before the colon, which always fit in a
                // long.
                string[] parts = decodedState.Split(':');
                long timestamp;
                if (!long.TryParse(parts[0], out timestamp))
                {
                    Logger.TraceEvent(TraceEventType.Error, 19, string.Format("[BotManager] Invalid nnbk_state timestamp format: {0}", decodedState));
                    return false;
                }

                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                long expirationTime = _config.PreventBypassMinutes * 60 + _config.PreventBypassGraceSeconds;
                bool isValidTimestamp = (now - timestamp) <= expirationTime && (timestamp - now) <= _config.PreventBypassGraceSeconds;
                if (!isValidTimestamp)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 20, string.Format("[BotManager] nnbk_state timestamp expired: {0}", decodedState));
                }

                return isValidTimestamp;
            }
            catch (Exception e)
            {
                Logger.TraceEvent(TraceEventType.Error, 21, string.Format("[BotManager] Invalid nnbk_state format: {0} - {1}", nnbkState, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Turns any BlockResponse into the caller-facing result, including a redirect URL even
        /// when the server allowed the request. The caller decides from code and blockType whether
        /// to use that URL.
        /// </summary>
        private DetectResultResponse MakeDetectResultResponse(object request, BlockResponse detectionResult, string sessionId, string customId)
        {
            string bypassKey = null;
            if (detectionResult.BlockType == BotManagerConstants.ANTI_BYPASS_CHALLENGE_BLOCK_TYPE)
            {
                bypassKey = "fcr=1";
            }

            string redirectUrlResult;
            // The result path always treats the request as a page, so the referer is the current
            // absolute URL rather than the Referer header.
            string referer = PageUtils.GetAbsoluteUri(request);

            // The ScreenUrl path adds no bypass key and no detectionType parameter; only the
            // SecondVerifyType path passes "fcr=1" through.
            if (!string.IsNullOrEmpty(detectionResult.ScreenUrl))
            {
                Logger.TraceEvent(TraceEventType.Verbose, 3, string.Format("[BotManager] ProcessDetectionResult - Using screenUrl: {0}", detectionResult.ScreenUrl));
                redirectUrlResult = BuildRedirectUrlFromScreenUrl(detectionResult, sessionId, customId, referer);
            }
            else
            {
                Logger.TraceEvent(TraceEventType.Verbose, 3, string.Format("[BotManager] ProcessDetectionResult - Using secondVerifyType: {0}", detectionResult.SecondVerifyType));
                BlockType blockType = BlockTypeExtensions.FromSecondVerifyType(detectionResult.SecondVerifyType);
                string url = _config.ProtectionUrl + blockType.GetUrl();
                redirectUrlResult = BuildRedirectUrl(url, detectionResult, sessionId, customId, referer, true, bypassKey);
            }

            // The result's blockType field is filled from DetectionType, not from BlockType.
            return new DetectResultResponse(
                code: detectionResult.Code,
                blockType: detectionResult.DetectionType,
                message: detectionResult.Message,
                whitelistCodes: detectionResult.WhitelistCodes,
                sessionId: sessionId,
                loginId: customId,
                redirectUrl: redirectUrlResult,
                originalUrl: PageUtils.GetAbsoluteUri(request),
                bypassKey: bypassKey
            );
        }

        /// <summary>
        /// Same gate order as ProcessDetection, but each outcome is returned as a
        /// DetectResultResponse instead of acting on the response. It differs in resolving customId
        /// before anti-bypass and in reading the session cookie without creating one until
        /// anti-bypass has passed.
        /// </summary>
        private DetectResultResponse ProcessDetectionResult(object request, object response, Dictionary<string, string> parameters)
        {
            if (!IsConfigInitialized(response))
            {
                // IsConfigInitialized has already invoked Write on the response before this code
                // is returned.
                return new DetectResultResponse(999, 0, "[BotManager] Config Not Initialized");
            }
            if (IsGoodBot(request))
            {
                return new DetectResultResponse(0, 0, "GoodBot");
            }
            if (IsAgentDisabled())
            {
                return new DetectResultResponse(BotManagerConstants.AGENT_DISABLED_CODE, 0, "Agent Disabled");
            }

            // Does not issue a cookie, so the value may be null when passed to the anti-bypass
            // result.
            string onlySessionId = GetOnlySessionId(request, response);
            string currentLoginId = GetLoginId(request, response);

            string customId = ParameterValue(parameters, "customId", "");
            bool customIdExists = parameters != null && parameters.ContainsKey("customId");
            // Since an absent key leaves customId empty, this amounts to using the cookie's login
            // id when the caller passed no customId, so anti-bypass results carry it.
            if (!customIdExists && string.IsNullOrWhiteSpace(customId) && !string.IsNullOrWhiteSpace(currentLoginId))
            {
                customId = currentLoginId;
            }

            if (_config.PreventBypass)
            {
                BlockResponse antiBypassBlock = HandleAntiBypassForResult(request, response, onlySessionId, customId);
                if (antiBypassBlock != null)
                {
                    return MakeDetectResultResponse(request, antiBypassBlock, onlySessionId, customId);
                }
            }

            // The cookie may be created only from here on, after anti-bypass has passed.
            string sessionId = GetSessionId(request, response);
            if (_config.ValidateSessionId && !CookieUtils.IsValidSessionId(sessionId))
            {
                BlockResponse detectionBlockResponse = new BlockResponse(BotManagerConstants.SESSION_ID_INVALID_BLOCK_TYPE, BotManagerConstants.SESSION_ID_INVALID_BLOCK_TYPE, "[BotManager] Session ID is invalid", null);
                // A session-invalid result carries an empty login id, matching the redirecting
                // path.
                return MakeDetectResultResponse(request, detectionBlockResponse, sessionId, "");
            }

            string domainName = ParameterValue(parameters, "domainName", _config.DomainName);
            string tenantId = ParameterValue(parameters, "tenantId", _config.TenantId);
            string ip = ParameterValue(parameters, "ip", "");

            // Same three-way login-cookie sync as ProcessDetection; it repeats the absent-key
            // assignment made above, which only matters when the cookie id was blank.
            if (!customIdExists)
            {
                customId = currentLoginId;
            }
            else if (string.IsNullOrWhiteSpace(customId) && !string.IsNullOrWhiteSpace(currentLoginId))
            {
                CookieUtils.SetLoginCookie(request, response, "", BotManagerConstants.COOKIE_MAX_AGE);
                Logger.TraceEvent(TraceEventType.Verbose, 1, "[BotManager] Clearing login cookie as userId is empty");
            }
            else if (customId != currentLoginId)
            {
                CookieUtils.SetLoginCookie(request, response, customId, BotManagerConstants.COOKIE_MAX_AGE);
                Logger.TraceEvent(TraceEventType.Verbose, 2, string.Format("[BotManager] Updating login cookie. Previous {0}: {1}", currentLoginId, customId));
            }

            HeaderUtils.SetHeader(response, BotManagerConstants.AGENT_VERSION, BotManager.GetAgentVersion());
            BlockResponse detectionResultResponse = SendDetectionRequest(request, sessionId, customId, domainName, tenantId, ip);
            // The server's answer is always wrapped, whether it blocks or passes.
            DetectResultResponse detectResultResponse = MakeDetectResultResponse(request, detectionResultResponse, sessionId, customId);

            Logger.TraceEvent(TraceEventType.Verbose, 4, string.Format("[BotManager] No block detected for sessionId: {0}", sessionId));
            return detectResultResponse;
        }

        /// <summary>
        /// Collects the request fingerprint, sends it as a GET to ServerUrl plus the detect path
        /// within the configured timeout, and parses the JSON into a BlockResponse. An
        /// AGENT_DISABLED_CODE reply also opens the shared disabled window.
        /// </summary>
        private BlockResponse SendDetectionRequest(object request, string sessionId, string loginId, string domainName, string tenantId, string ip)
        {
            string userAgent = HeaderUtils.GetRequestHeader(request, "User-Agent");
            // An explicit ip parameter takes precedence over the address derived from the request.
            string remoteAddr = ip;
            if (string.IsNullOrEmpty(remoteAddr))
            {
                remoteAddr = IPUtils.GetClientIp(request);
            }
            // The encoded user agent is used only in the log line; the parameters carry the raw
            // header value.
            string encodedUserAgent = UrlEncoder.UrlEncode(userAgent);
            Logger.TraceEvent(TraceEventType.Verbose, 11, string.Format("[BotManager] UserAgent, ClientIp, EncodeUserAgent: {0}, {1}, {2}, {3}", userAgent, remoteAddr, encodedUserAgent, loginId));
            // Short keys carry selected request headers, with absent headers sent as empty
            // strings. Only the raw userAgent, pageUrl and queryString may be null here.
            Dictionary<string, string> parameters = new Dictionary<string, string> {
                { "tenantId", tenantId },
                { "domainName", domainName },
                { "loginId", loginId ?? "" },
                { "sessionId", sessionId },
                { "pageUrl", PageUtils.GetPagePath(request) },
                { "queryString", PageUtils.GetQueryString(request) },
                { "userAgent", userAgent },
                { "ip", remoteAddr },
                { "agentTag", BotManager.GetAgentVersion() },
                { "hac", HeaderUtils.GetRequestHeader(request, "Accept") ?? "" },
                { "hace", HeaderUtils.GetRequestHeader(request, "Accept-Encoding") ?? "" },
                { "hacl", HeaderUtils.GetRequestHeader(request, "Accept-Language") ?? "" },
                { "hcc", HeaderUtils.GetRequestHeader(request, "Cache-Control") ?? "" },
                { "hct", HeaderUtils.GetRequestHeader(request, "Content-Type") ?? "" },
                { "hmtd", GetHttpMethod(request) ?? "" },
                { "hprtc", GetHttpProtocol(request) ?? "" },
                { "hreferrer", HeaderUtils.GetRequestHeader(request, "Referer") ?? "" },
                { "hxff", HeaderUtils.GetRequestHeader(request, "X-Forwarded-For") ?? "" }
            };
            string parametersString = string.Join(", ", parameters.Select(kvp => kvp.Key + ": " + (kvp.Value ?? "null")));
            Logger.TraceEvent(TraceEventType.Verbose, 5, "[BotManager] Sending detection request with params: " + parametersString);
            string serverResponse = HttpUtils.SendGet(
                _config.ServerUrl + BotManagerConstants.API_DETECT,
                parameters,
                _config.HttpRequestTimeout
            );
            Logger.TraceEvent(TraceEventType.Verbose, 6, string.Format("[BotManager] Detection server response: {0}", serverResponse));
            BlockResponse result = JsonConvert.DeserializeObject<BlockResponse>(serverResponse);
            // A null parse result skips this check and is returned as is.
            if (result != null && result.Code == BotManagerConstants.AGENT_DISABLED_CODE)
            {
                lock (_agentDisabledLock)
                {
                    // Every instance in the process skips detection for the configured number of
                    // minutes from now.
                    _agentDisabledUntil = DateTime.UtcNow.AddMinutes(BotManagerConstants.AGENT_DISABLED_DURATION_MINUTES);
                    Logger.TraceEvent(TraceEventType.Information, 0, string.Format("[BotManager] Agent disabled (code 601). Bypassing detection until {0} UTC", _agentDisabledUntil));
                }
            }
            return result;
        }

        /// <summary>
        /// When the config is not initialised, calls Write on the response through reflection with
        /// null type and argument arrays, then reports false.
        /// </summary>
        private bool IsConfigInitialized(object response)
        {
            if (_config.IsInitialized())
            {
                return true;
            }
            ReflectionUtils.InvokeMethod(response, "Write", null, null);
            return false;
        }

        /// <summary>
        /// Builds the protection page URL with a fixed parameter order. serverUrl is URI-encoded,
        /// loginId is Base64-encoded, and redirectUrl is URL-encoded. tenantId, domainName,
        /// sessionId and detectionType are appended as they are.
        /// </summary>
        private string BuildRedirectUrl(string baseRedirectUrl, BlockResponse detectionResult, string sessionId, string loginId, string redirectUrl, bool isPageRequest, string bypassKey = null)
        {
            StringBuilder resultUrl = new StringBuilder(baseRedirectUrl)
                .Append("?serverUrl=").Append(TransformUtils.EncodeUri(_config.ServerUrl))
                .Append("&tenantId=").Append(_config.TenantId)
                .Append("&domainName=").Append(_config.DomainName)
                .Append("&detectionType=").Append(detectionResult.DetectionType)
                .Append("&sessionId=").Append(sessionId)
                .Append("&agentTag=").Append(BotManager.GetAgentVersion())
                .Append("&loginId=").Append(TransformUtils.EncodeBase64(loginId))
                .Append("&redirectUrl=").Append(UrlEncoder.UrlEncode(redirectUrl));
            // The bypass key is appended as a ready-made "name=value" fragment, so "fcr=1" yields
            // a trailing "&fcr=1".
            if (!string.IsNullOrEmpty(bypassKey))
            {
                resultUrl.Append("&").Append(bypassKey);
            }
            return resultUrl.ToString();
        }

        /// <summary>
        /// Keeps only the scheme, host and any non-default port of ProtectionUrl, drops its path,
        /// and appends the server's ScreenUrl. Unlike BuildRedirectUrl, it adds no detectionType
        /// parameter. Any failure returns an empty string.
        /// </summary>
        private string BuildRedirectUrlFromScreenUrl(BlockResponse detectionResult, string sessionId, string loginId, string redirectUrl)
        {
            try
            {
                string protectionUrl = _config.ProtectionUrl;
                string protectionHost;
                try
                {
                    Uri uri = new Uri(protectionUrl);
                    protectionHost = string.Format("{0}://{1}", uri.Scheme, uri.Host);
                    // Ports 80 and 443 are dropped whatever the scheme. For example, port 8080 is
                    // kept as "host:8080" but an explicit 443 disappears.
                    if (uri.Port != -1 && uri.Port != 80 && uri.Port != 443)
                    {
                        protectionHost += string.Format(":{0}", uri.Port);
                    }
                }
                catch (UriFormatException e)
                {
                    // An unparseable ProtectionUrl is used whole as the host prefix, so its path
                    // stays in front of the screen path.
                    Logger.TraceEvent(TraceEventType.Error, 0, "[BotManager] Invalid protectionUrl: " + protectionUrl + " - " + e.Message);
                    protectionHost = protectionUrl;
                }

                string screenUrl = detectionResult.ScreenUrl;
                // Ensures exactly one leading slash is added. For example, "captcha" becomes
                // "/captcha" and "/captcha" is kept unchanged.
                string screenPath = screenUrl.StartsWith("/") ? screenUrl : "/" + screenUrl;
                return new StringBuilder(protectionHost)
                    .Append(screenPath)
                    .Append("?serverUrl=").Append(TransformUtils.EncodeUri(_config.ServerUrl))
                    .Append("&tenantId=").Append(_config.TenantId)
                    .Append("&domainName=").Append(_config.DomainName)
                    .Append("&sessionId=").Append(sessionId)
                    .Append("&agentTag=").Append(BotManager.GetAgentVersion())
                    .Append("&loginId=").Append(TransformUtils.EncodeBase64(loginId))
                    .Append("&redirectUrl=").Append(UrlEncoder.UrlEncode(redirectUrl))
                    .ToString();
            }
            catch (Exception e)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, "[BotManager] Error building redirect URL from screenUrl: " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Only a missing cookie (null) triggers a new UUID cookie; an empty value is returned as
        /// is and left to IsValidSessionId.
        /// </summary>
        private static string GetSessionId(object request, object response)
        {
            string sessionId = CookieUtils.GetCookieValue(request, BotManagerConstants.COOKIE_SESSION_ID);
            if (sessionId == null)
            {
                sessionId = UUIDUtils.GenerateUuid();
                CookieUtils.SetSessionCookie(request, response, sessionId);
            }
            return sessionId;
        }

        /// <summary>
        /// Read-only counterpart of GetSessionId: it never writes a cookie and may return null.
        /// </summary>
        private static string GetOnlySessionId(object request, object response)
        {
            return CookieUtils.GetCookieValue(request, BotManagerConstants.COOKIE_SESSION_ID);
        }

        /// <summary>
        /// Returns the decoded login id, or empty when the cookie is absent. A URI-decoded value
        /// recognised as Base64 is decoded. Any other value is written back through SetLoginCookie,
        /// and the plain value is returned.
        /// </summary>
        private static string GetLoginId(object request, object response)
        {
            string loginId = CookieUtils.GetCookieValue(request, BotManagerConstants.COOKIE_LOGIN_ID);
            if (string.IsNullOrEmpty(loginId))
            {
                return "";
            }
            try
            {
                string decodedLoginId = TransformUtils.DecodeUri(loginId);
                if (TransformUtils.IsBase64Encoded(decodedLoginId))
                {
                    return TransformUtils.DecodeBase64(decodedLoginId);
                }
                else
                {
                    CookieUtils.SetLoginCookie(request, response, decodedLoginId, BotManagerConstants.COOKIE_MAX_AGE);
                    return decodedLoginId;
                }
            }
            catch (Exception e)
            {
                // Any decoding error falls back to the raw cookie value rather than failing
                // detection.
                Logger.TraceEvent(TraceEventType.Error, 7, string.Format("[BotManager] Invalid Login ID Format, using raw value: {0} - {1}", loginId, e.Message));
                return loginId;
            }
        }

        /// <summary>
        /// A present key returns its stored value even when that value is null or empty; only an
        /// absent key or a null dictionary yields the default.
        /// </summary>
        private static string ParameterValue(Dictionary<string, string> parameters, string key, string defaultValue = "")
        {
            try
            {
                string value;
                if (parameters != null && parameters.TryGetValue(key, out value))
                {
                    return value;
                }
                return defaultValue;
            }
            catch (Exception e)
            {
                HandleException(e, "ParameterValue");
                return "";
            }
        }

        /// <summary>
        /// Tries the known System.Web and HttpListener request types first. It then looks up
        /// properties named HttpMethod, Method and RequestMethod by reflection, in that order, and
        /// returns an empty string when none yields a value.
        /// </summary>
        private static string GetHttpMethod(object request)
        {
            try
            {
                if (request == null)
                    return "";

                if (request is System.Web.HttpRequest)
                {
                    return ((System.Web.HttpRequest)request).HttpMethod;
                }

                if (request is System.Web.HttpRequestBase)
                {
                    return ((System.Web.HttpRequestBase)request).HttpMethod;
                }

                if (request is System.Net.HttpListenerRequest)
                {
                    return ((System.Net.HttpListenerRequest)request).HttpMethod;
                }

                // Only the first property found is read; if it returns null or empty, the later
                // names are not tried.
                Type requestType = request.GetType();
                System.Reflection.PropertyInfo httpMethodProp = requestType.GetProperty("HttpMethod") ??
                    requestType.GetProperty("Method") ??
                    requestType.GetProperty("RequestMethod");

                if (httpMethodProp != null)
                {
                    string method = httpMethodProp.GetValue(request, null) as string;
                    if (!string.IsNullOrEmpty(method))
                        return method;
                }

                Logger.TraceEvent(TraceEventType.Warning, 0, "[BotManager] Failed to get HTTP method");
                return "";
            }
            catch (Exception e)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, "[BotManager] Error getting HTTP method: " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Prefers the SERVER_PROTOCOL server variable and otherwise formats ProtocolVersion as
        /// "HTTP/major.minor". For example, version 1.1 gives "HTTP/1.1". Every failure yields an
        /// empty string.
        /// </summary>
        private static string GetHttpProtocol(object request)
        {
            try
            {
                if (request == null)
                    return "";

                if (request is System.Web.HttpRequest)
                {
                    return ((System.Web.HttpRequest)request).ServerVariables["SERVER_PROTOCOL"] ?? "";
                }

                if (request is System.Web.HttpRequestBase)
                {
                    return ((System.Web.HttpRequestBase)request).ServerVariables["SERVER_PROTOCOL"] ?? "";
                }

                // HttpListenerRequest has no server variables, so the string is built from its
                // version numbers.
                if (request is System.Net.HttpListenerRequest)
                {
                    return string.Format("HTTP/{0}.{1}", ((System.Net.HttpListenerRequest)request).ProtocolVersion.Major, ((System.Net.HttpListenerRequest)request).ProtocolVersion.Minor);
                }

                Type requestType = request.GetType();

                System.Reflection.PropertyInfo serverVarsProp = requestType.GetProperty("ServerVariables");
                if (serverVarsProp != null)
                {
                    object serverVars = serverVarsProp.GetValue(request, null);
                    if (serverVars != null)
                    {
                        // Looks up the string indexer, which reflection exposes as the property
                        // named Item, so any name-value collection type can be queried.
                        System.Reflection.PropertyInfo itemProp = serverVars.GetType().GetProperty("Item", new Type[] { typeof(string) });
                        if (itemProp != null)
                        {
                            string protocol = itemProp.GetValue(serverVars, new object[] { "SERVER_PROTOCOL" }) as string;
                            if (!string.IsNullOrEmpty(protocol))
                                return protocol;
                        }
                    }
                }

                // Reached when server variables are missing or lack the protocol; it falls back to
                // a version object with Major and Minor properties.
                System.Reflection.PropertyInfo protocolVersionProp = requestType.GetProperty("ProtocolVersion");
                if (protocolVersionProp != null)
                {
                    object protocolVersion = protocolVersionProp.GetValue(request, null);
                    if (protocolVersion != null)
                    {
                        Type versionType = protocolVersion.GetType();
                        System.Reflection.PropertyInfo majorProp = versionType.GetProperty("Major");
                        System.Reflection.PropertyInfo minorProp = versionType.GetProperty("Minor");
                        if (majorProp != null && minorProp != null)
                        {
                            object major = majorProp.GetValue(protocolVersion, null);
                            object minor = minorProp.GetValue(protocolVersion, null);
                            return string.Format("HTTP/{0}.{1}", major, minor);
                        }
                    }
                }

                Logger.TraceEvent(TraceEventType.Warning, 0, "[BotManager] Failed to get HTTP protocol");
                return "";
            }
            catch (Exception e)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, "[BotManager] Error getting HTTP protocol: " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Logs only the method name and exception message; the stack trace is not recorded.
        /// </summary>
        private static void HandleException(Exception e, string methodName)
        {
            Logger.TraceEvent(TraceEventType.Error, 0, string.Format("[BotManager] Exception in {0}: {1}", methodName, e.Message));
        }
    }
}
