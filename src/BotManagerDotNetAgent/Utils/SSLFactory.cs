/*
 * Sets the process-wide ServicePointManager protocol to TLS 1.2, or to TLS 1.1 when only that
 * value is defined, and logs the outcome. Any exception is logged rather than rethrown, so startup
 * continues either way.
 */
using System;
using System.Diagnostics;
using System.Net;
using BotManagerDotNetAgent.Domain;

namespace BotManagerDotNetAgent.Utils {
    public class SSLFactory {
        private static readonly TraceSource Logger = BotManager.Logger;

        public static void EnableTls12() {
	        try {
		        // SystemDefault is the zero value, so OR-ing one member into it yields just that
		        // member. The later comparison with SystemDefault therefore tells whether either
		        // branch matched.
		        SecurityProtocolType protocols = SecurityProtocolType.SystemDefault;
		        // The current setting is only logged and is never merged into the new value.
		        SecurityProtocolType osProtocols = ServicePointManager.SecurityProtocol;
		        
		        Logger.TraceEvent(TraceEventType.Information, 0,
		                                         $"[SSLFactory] Available OS TLS Versions: {osProtocols}");
		        
		        // Asks whether this runtime's enum defines the numeric value; if so, the branch
		        // enables the matching named member. TLS 1.1 is tried only when this check fails.
		        if (Enum.IsDefined(typeof(SecurityProtocolType), 3072)) {
			        protocols |= SecurityProtocolType.Tls12;
			        Logger.TraceEvent(TraceEventType.Information, 0,
			                                         "[SSLFactory] TLS 1.2 is supported and will be enabled.");
		        } else if (Enum.IsDefined(typeof(SecurityProtocolType), 768)) {
			        protocols |= SecurityProtocolType.Tls11;
			        Logger.TraceEvent(TraceEventType.Information, 0,
			                                         "[SSLFactory] TLS 1.1 is supported and will be enabled.");
		        }
		        
		        if (protocols != SecurityProtocolType.SystemDefault) {
			        // The assignment replaces the earlier process-wide protocol set rather than
			        // adding to it.
			        ServicePointManager.SecurityProtocol = protocols;
			        Logger.TraceEvent(TraceEventType.Information, 0,
			                                         $"[SSLFactory] Using TLS version: {ServicePointManager.SecurityProtocol}");
		        }
		        else {
			        Logger.TraceEvent(TraceEventType.Information, 0,
			                                         "[SSLFactory] No supported TLS versions available, using OS default.");
		        }
	        } catch (Exception e) {
		        Logger.TraceEvent(TraceEventType.Error, 0,
		                                         $"[SSLFactory] Failed to enable TLS: {e.Message}");
	        }
        }
    }
}
