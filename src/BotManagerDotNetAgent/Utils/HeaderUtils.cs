/*
 * Writes response headers and reads request headers for whatever request or response object the
 * agent was handed. It tries the concrete System.Web and HttpListener types first and falls back
 * to reflection over a Headers property. CookieUtils sends every Set-Cookie through SetHeader.
 * Both methods catch and log every exception: SetHeader then does nothing, and GetRequestHeader
 * returns null.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Web;
using BotManagerDotNetAgent.Domain;

namespace BotManagerDotNetAgent.Utils
{
    public class HeaderUtils
    {
        private static readonly TraceSource Logger = BotManager.Logger;
        /// <summary>
        /// For HttpResponse and HttpListenerResponse the header is appended, so repeated calls with
        /// the same key, such as several Set-Cookie values, produce several headers. A null
        /// response throws ArgumentNullException into the local catch, where it is only logged.
        /// </summary>
        public static void SetHeader(object response, string key, string value)
        {
            try
            {
                if (response == null)
                    throw new ArgumentNullException(nameof(response));

                if (response is HttpResponse r)
                {
                    r.AddHeader(key, value);
                    return;
                }

                if (response is HttpListenerResponse httpListenerResponse)
                {
                    httpListenerResponse.AppendHeader(key, value);
                    return;
                }

                // An HttpResponseWrapper is unwrapped through its private _httpResponse field so
                // the header can be appended on the underlying HttpResponse. If the field is
                // absent or does not hold an HttpResponse, control falls through to the generic
                // Headers path below.
                if (response is HttpResponseWrapper responseWrapper)
                {
                    // read _httpResponse private member using reflection
                    var fieldInfo = responseWrapper.GetType().GetField("_httpResponse", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (fieldInfo != null)
                    {
                        // get the actual HttpResponse instance
                        var httpResponse = fieldInfo.GetValue(responseWrapper) as HttpResponse;
                        if (httpResponse != null)
                        {
                            // write header using HttpResponse
                            httpResponse.AppendHeader(key, value);
                            return;
                        }
                    }

                }

                // Generic path: invokes Set(string,string) on the Headers object, or
                // Add(string,string) when there is no Set. If neither method exists, or the object
                // has no Headers, the call silently does nothing. On a NameValueCollection, Set
                // replaces any value already stored under the key.
                var headersProperty = response.GetType().GetProperty("Headers");
                if (headersProperty != null)
                {
                    var headersObject = headersProperty.GetValue(response, null);
                    if (headersObject != null)
                    {
                        var setMethod = headersObject.GetType().GetMethod("Set", new[] { typeof(string), typeof(string) }) ??
                                        headersObject.GetType().GetMethod("Add", new[] { typeof(string), typeof(string) });
                        if (setMethod != null)
                        {
                            setMethod.Invoke(headersObject, new object[] { key, value });
                        }
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error,0, "[HeaderUtils] Failed to set header: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the header value, or null when the header is absent, the request type is
        /// unsupported, or a lookup throws. The typed branches return the collection value without
        /// logging. The warning below is logged only when the reflection path finds no usable
        /// Headers object or lookup method.
        /// </summary>
        public static string GetRequestHeader(object request, string key)
        {
            try
            {
                if (request == null)
                    throw new ArgumentNullException(nameof(request));

                if (request is HttpRequest httpRequest)
                {
                    return httpRequest.Headers[key];
                }
                else if (request is HttpRequestBase httpRequestBase)
                {
                    return httpRequestBase.Headers[key];
                }
                else if (request is HttpListenerRequest httpListenerRequest)
                {
                    return httpListenerRequest.Headers[key];
                }
                else
                {
                    // Reflection fallback: reads a Headers property and calls Get(string), or a
                    // method named Item taking a string. The result is returned only if it is a
                    // string; any other result becomes null.
                    var headersProperty = request.GetType().GetProperty("Headers");
                    if (headersProperty != null)
                    {
                        var headersObject = headersProperty.GetValue(request, null);
                        if (headersObject != null)
                        {
                            var getMethod = headersObject.GetType().GetMethod("Get", new[] { typeof(string) }) ??
                                           headersObject.GetType().GetMethod("Item", new[] { typeof(string) });
                            if (getMethod != null)
                            {
                                return getMethod.Invoke(headersObject, new object[] { key }) as string;
                            }
                        }
                    }
                }

                Logger.TraceEvent(TraceEventType.Warning, 0, "[HeaderUtils] Failed to find header: " + key);
                return null;
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, "[HeaderUtils] Failed to get header: " + ex.Message);
                return null;
            }
        }
    }
}
