/*
 * Reads one query-string parameter from whichever request object the host passes in: a System.Web
 * HttpRequest or HttpRequestBase, or an HttpListenerRequest. The first two read the framework's
 * QueryString collection, which already decodes values. For the listener request, the raw query is
 * split by hand and the value is decoded through TransformUtils.DecodeUri. Every failure, whether
 * an unsupported type or a thrown exception, is logged and returns null, so callers must treat
 * null as a missing parameter.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Web;
using BotManagerDotNetAgent.Domain;

namespace BotManagerDotNetAgent.Utils {
	public static class RequestUtils {
		
		private static readonly TraceSource Logger = BotManager.Logger;
		
		public static string GetQueryParameter(object request, string paramName) {
			try {
				if (request is HttpRequestBase httpRequestBase) {
					// The collection indexer returns null when the key is missing, and that null
					// is returned as is.
					string paramValue = httpRequestBase.QueryString[paramName];
					Logger.TraceEvent(TraceEventType.Verbose, 0,
					                                 $"[RequestUtils] Found param {paramName} with value: {paramValue}");
					return paramValue;
				}
				if (request is HttpRequest httpRequest) {
					string paramValue = httpRequest.QueryString[paramName];
					Logger.TraceEvent(TraceEventType.Verbose, 0,
					                                 $"[RequestUtils] Found param {paramName} with value: {paramValue}");
					return paramValue;
				}
				
				if (request is HttpListenerRequest httpListenerRequest) {
					// Manually parse query string from Url
					string queryString = httpListenerRequest.Url.Query.Length > 0 ? httpListenerRequest.Url.Query.Substring(1) : "";
					if (!string.IsNullOrEmpty(queryString)) {
						string[] pairs = queryString.Split('&');
						foreach (string pair in pairs) {
							if (!string.IsNullOrEmpty(pair)) {
								// Splitting at the first '=' only keeps any later '=' in the
								// value, so "t=x=y" gives "x=y". Keys are compared exactly,
								// case-sensitively and without decoding, and the first match wins.
								string[] keyValue = pair.Split(new[] { '=' }, 2);
								if (keyValue.Length >= 1 && keyValue[0] == paramName) {
									string paramValue = keyValue.Length == 2 ? keyValue[1] : "";
									Logger.TraceEvent(TraceEventType.Verbose, 0,
									                                 $"[RequestUtils] Found param {paramName} with value (fallback): {paramValue}");
									return TransformUtils.DecodeUri(paramValue);
								}
							}
						}
					}
					Logger.TraceEvent(TraceEventType.Verbose, 0,
					                                 $"[RequestUtils] Param {paramName} not found in queryString");
					return null;
				}
				
				Logger.TraceEvent(TraceEventType.Warning, 0,
				                                 $"[RequestUtils] Unsupported request type for param {paramName}");
				return null;
			} catch (Exception e) {
				Logger.TraceEvent(TraceEventType.Error, 0,
				                                 $"[RequestUtils] Failed to get query parameter {paramName}: {e.Message}");
				return null;
			}
		}
	}
}
