/*
 * Extracts the host, path, query string, raw URL and absolute URI from a request of the System.Web
 * or HttpListener family. GetServerName throws when it cannot find a host, and
 * CookieUtils.GetMainDomain catches that itself. The other accessors catch everything and return a
 * fallback for null, unsupported or failing requests: "Unknown", or an empty query string.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Web;
using BotManagerDotNetAgent.Domain;

namespace BotManagerDotNetAgent.Utils
{
    public static class PageUtils
    {
        private static readonly TraceSource Logger = BotManager.Logger;

        /// <summary>
        /// HttpRequest and HttpListenerRequest read Url.Host directly. Any other type,
        /// HttpRequestBase included, needs a public Url property holding a Uri. A null request, a
        /// missing Url property or a non-Uri value throws rather than returning a fallback.
        /// </summary>
        public static string GetServerName(object request)
        {
            if (request == null) throw new ArgumentNullException($"Request object cannot be null. Actual value: {request}");
            
            // 针对 HttpRequest（同步场景）
            if (request is HttpRequest httpRequest)
                return httpRequest.Url.Host;

            // 针对 HttpListenerRequest（异步场景）
            if (request is HttpListenerRequest httpListenerRequest)
                return httpListenerRequest.Url.Host;

            // 兼容方式：使用反射获取 Url.Host
            var urlProperty = request.GetType().GetProperty("Url");
            if (urlProperty == null)
                throw new InvalidOperationException("Cannot determine server name from request object.");

            object urlObj = urlProperty.GetValue(request, null);
            if (urlObj is Uri uri)
                return uri.Host;

            throw new InvalidOperationException("Cannot determine server name from request object.");
        }

        public static string GetPagePath(object request)
        {
            try
            {
                if (request == null)
                    return "Unknown";

                // Wrappers match the HttpRequestBase branch and raw HttpRequest objects the next
                // one. Both return the path without the query string.
                if (request is HttpRequestBase httpRequestBase)
                {
                    return httpRequestBase.Path;
                }
                else if (request is HttpRequest httpRequest)
                {
                    return httpRequest.Path;
                }
                else if (request is HttpListenerRequest httpListenerRequest)
                {
                    // For HttpListener, AbsolutePath also excludes the query, so /a/b?x=1 gives
                    // /a/b.
                    return httpListenerRequest.Url.AbsolutePath;
                }
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[PageUtils] Failed to get page path: {ex.Message}");
            }

            return "Unknown";
        }
        /// <summary>
        /// Returns the query without its leading "?", so ?a=1&amp;b=2 gives a=1&amp;b=2. The
        /// fallback is an empty string, not "Unknown".
        /// </summary>
        public static string GetQueryString(object request)
        {
            try
            {
                if (request == null)
                    return string.Empty;

                if (request is HttpRequestBase httpRequestBase)
                {
                    return httpRequestBase.QueryString.ToString();
                }
                else if (request is HttpRequest httpRequest)
                {
                    return httpRequest.QueryString.ToString();
                }
                else if (request is HttpListenerRequest httpListenerRequest)
                {
                    // A non-empty Uri.Query starts with "?", which Substring(1) drops.
                    return httpListenerRequest.Url.Query.Length > 0 ? httpListenerRequest.Url.Query.Substring(1) : string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[PageUtils] Failed to get query string: {ex.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// RawUrl is the path plus query as sent in the request line, for example /a/b?x=1.
        /// </summary>
        public static string GetPageUrl(object request)
        {
            try
            {
                if (request == null)
                    return "Unknown";

                if (request is HttpRequestBase httpRequestBase)
                {
                    return httpRequestBase.RawUrl;
                }
                else if (request is HttpRequest httpRequest)
                {
                    return httpRequest.RawUrl;
                }
                else if (request is HttpListenerRequest httpListenerRequest)
                {
                    return httpListenerRequest.RawUrl;
                }
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[PageUtils] Failed to get page URL: {ex.Message}");
            }

            return "Unknown";
        }

        /// <summary>
        /// The absolute URI carries scheme, host, any non-default port, path and query.
        /// </summary>
        public static string GetAbsoluteUri(object request)
        {
            try
            {
                if (request == null)
                    return "Unknown";

                if (request is HttpRequestBase httpRequestBase)
                {
                    return httpRequestBase.Url.AbsoluteUri;
                }
                else if (request is HttpRequest httpRequest)
                {
                    return httpRequest.Url.AbsoluteUri;
                }
                else if (request is HttpListenerRequest httpListenerRequest)
                {
                    return httpListenerRequest.Url.AbsoluteUri;
                }
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[PageUtils] Failed to get absolute URI: {ex.Message}");
            }

            return "Unknown";
        }

    }
}
