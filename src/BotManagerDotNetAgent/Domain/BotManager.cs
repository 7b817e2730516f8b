using BotManagerDotNetAgent.Config;
using BotManagerDotNetAgent.Constants;
using BotManagerDotNetAgent.Services;
using BotManagerDotNetAgent.Utils;
using System;
using System.Diagnostics;
using System.Reflection;

namespace BotManagerDotNetAgent.Domain
{
    /// <summary>
    /// Core component for BotManager .NET Agent
    /// </summary>
    public class BotManager
    {
        /// <summary>
        /// Logger for BotManager
        /// </summary>
        public static readonly TraceSource Logger = new TraceSource("BotManager");

        public readonly BotManagerConfig Config;
        private readonly BotManagerDetectionService _detectionService;
        /// <summary>
        /// The single process-wide instance. The static Detect* methods use it, and it stays null
        /// until Initialize runs.
        /// </summary>
        private static BotManager _botManager;
        
        private BotManager(BotManagerConfig config)
        {
            // The detection service gets the same config object, so changes to its public
            // properties after start-up affect detection.
            _detectionService = new BotManagerDetectionService(config);
            Config = config;
            
            // Set log level
            LogLevelManager.SetLogLevel(Logger, config.LogLevel);

            // Logged after SetLogLevel so this message is filtered by the configured level.
            Logger.TraceEvent(TraceEventType.Information, 8,
                "[BotManager] Initialized with tenantId: " + config.TenantId);
        }

        /// <summary>
        /// Only the first call takes effect. Later calls with a different config are ignored
        /// without any error, so reconfiguring needs a new process.
        /// </summary>
        public static void Initialize(BotManagerConfig config)
        {
            if(_botManager == null)
            {
                _botManager = new BotManager(config);
            }
        }

        /// <summary>
        /// Returns AGENT_NAME + "-" + the assembly file version, or "unknown" in place of a missing
        /// version. If reading the version throws, the catch returns a fallback string instead of
        /// propagating.
        /// </summary>
        public static string GetAgentVersion()
        {
            try
            {
                var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                return BotManagerConstants.AGENT_NAME + "-" + (version ?? "unknown");
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 9,
                    "[BotManager] Failed to get agent version: " + ex);
                return BotManagerConstants.AGENT_NAME + "unknown";
            }
        }
        
        /// <summary>
        /// Detects bot activity for pages
        /// </summary>
        /// <param name="request">The HTTP request (platform-specific)</param>
        /// <param name="response">The HTTP response (platform-specific)</param>
        /// <returns>True if the request should proceed, false if it should be blocked</returns>
        public static bool DetectPage(object request, object response)
        {
            return DetectPage(request, response, null);
        }

        /// <summary>
        /// Detects bot activity for pages
        /// </summary>
        /// <param name="request">The HTTP request (platform-specific)</param>
        /// <param name="response">The HTTP response (platform-specific)</param>
        /// <param name="parameters">API parameters</param>
        /// <returns>True if the request should proceed, false if it should be blocked</returns>
        public static bool DetectPage(object request, object response, System.Collections.Generic.Dictionary<string, string> parameters)
        {
            // Fails open: a request always proceeds when the agent is uninitialized or anything
            // throws. Only ex.Message is logged, not the stack trace.
            try
            {
                if (_botManager == null)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 10,
                        "[BotManager] Not initialized. Call Initialize() first.");
                    return true; // Proceed if not initialized
                }

                // Initialization is checked just above, so GetInstance cannot throw here.
                return GetInstance()._detectionService.HandleDetectPage(request, response, parameters);
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 11,
                    "[BotManager] Error during DetectPage: " + ex.Message);
                return true; // Proceed on error
            }
        }

        /// <summary>
        /// Detects bot activity for APIs
        /// </summary>
        /// <param name="request">The HTTP request (platform-specific)</param>
        /// <param name="response">The HTTP response (platform-specific)</param>
        /// <returns>True if the request should proceed, false if it should be blocked</returns>
        public static bool DetectApi(object request, object response)
        {
            return DetectApi(request, response, null);
        }

        /// <summary>
        /// Detects bot activity for APIs
        /// </summary>
        /// <param name="request">The HTTP request (platform-specific)</param>
        /// <param name="response">The HTTP response (platform-specific)</param>
        /// <param name="parameters">API parameters</param>
        /// <returns>True if the request should proceed, false if it should be blocked</returns>
        public static bool DetectApi(object request, object response, System.Collections.Generic.Dictionary<string, string> parameters)
        {
            // Same fail-open rule as DetectPage: a missing instance or an exception returns true.
            try
            {
                if (_botManager == null)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 12,
                        "[BotManager] Not initialized. Call Initialize() first.");
                    return true; // Proceed if not initialized
                }

                return GetInstance()._detectionService.HandleDetectApi(request, response, parameters);
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 13,
                    "[BotManager] Error during DetectApi: " + ex.Message);
                return true; // Proceed on error
            }
        }
        
        /// <summary>
        /// Detects bot activity for pages and returns the full response
        /// </summary>
        /// <param name="request">The HTTP request (platform-specific)</param>
        /// <param name="response">The HTTP response (platform-specific)</param>
        /// <returns>Response containing code, block type, and message</returns>
        public static Models.DetectResultResponse DetectResult(object request, object response)
        {
            return DetectResult(request, response, null);
        }

        /// <summary>
        /// Detects bot activity for pages and returns the full response
        /// </summary>
        /// <param name="request">The HTTP request (platform-specific)</param>
        /// <param name="response">The HTTP response (platform-specific)</param>
        /// <param name="parameters">API parameters</param>
        /// <returns>Response containing code, block type, and message</returns>
        public static Models.DetectResultResponse DetectResult(object request, object response, System.Collections.Generic.Dictionary<string, string> parameters)
        {
            try
            {
                if (_botManager == null)
                {
                    Logger.TraceEvent(TraceEventType.Warning, 13,
                        "[BotManager] Not initialized. Call Initialize() first.");
                    // Code 999 marks both an uninitialized agent and a caught exception. BlockType
                    // 0 here equals BlockType.Deny numerically, so callers must check Code before
                    // reading BlockType.
                    return new Models.DetectResultResponse(999,
                        0, "[BotManager] Config Not Initialized", null);
                }

                return GetInstance()._detectionService.HandleDetectResult(request, response, parameters);
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 13,
                    "[BotManager] Error during DetectResult: " + ex.Message);
                return new Models.DetectResultResponse(999,
                    0, ex.Message, null);
            }
        }

        /// <summary>
        /// Throws instead of returning null. The static Detect* methods check _botManager first, so
        /// this throw reaches only direct callers.
        /// </summary>
        public static BotManager GetInstance()
        {
            if (_botManager == null)
            {
                throw new InvalidOperationException("[BotManager] Not initialized. Call Initialize() first.");
            }
            
            return _botManager;
        }
    }
}
