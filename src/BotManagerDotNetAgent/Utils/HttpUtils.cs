/*
 * Sends HTTP GET requests with HttpWebRequest, either blocking or as a Task, after appending
 * URL-encoded query parameters to the target URL. The static constructor configures TLS and the
 * connection limit once, before any request is made. Both paths apply the same timeout, keep-alive
 * and gzip/deflate settings and read the body as UTF-8. The blocking call returns null on any
 * failure, while the Task version reports failures, timeouts included, as a faulted task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BotManagerDotNetAgent.Domain;

namespace BotManagerDotNetAgent.Utils
{
    public static class HttpUtils
    {
        private static readonly TraceSource Logger;

        /// <summary>
        /// Runs once, before the first member of HttpUtils is used. DefaultConnectionLimit is an
        /// AppDomain-wide ServicePointManager setting, so raising it to 1000 connections per host
        /// also affects other HttpWebRequest users in the same AppDomain.
        /// </summary>
        static HttpUtils()
        {
            Logger = BotManager.Logger;
            SSLFactory.EnableTls12();
            ServicePointManager.DefaultConnectionLimit = 1000;
        }

        /// <summary>
        /// Blocks until the whole body is read. The timeout is in milliseconds. It returns null on
        /// a network error, a non-success status (GetResponse throws WebException for these) or a
        /// timeout.
        /// </summary>
        public static string SendGet(string targetUrl, System.Collections.Generic.Dictionary<string, string> parameters, int timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create(BuildUrl(targetUrl, parameters));

            return SendGetUsingHttpWebRequest(request, timeout);
        }

        public static Task<string> SendGetAsync(string targetUrl, System.Collections.Generic.Dictionary<string, string> parameters, int timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create(BuildUrl(targetUrl, parameters));

            return SendGetUsingHttpWebRequestAsync(request, timeout);
        }

        /// <summary>
        /// Appends key=value pairs after a single "?", in dictionary enumeration order, with each
        /// side passed through UrlEncoder.UrlEncode and pairs joined by "&amp;". A null or empty
        /// dictionary returns the base URL untouched.
        /// </summary>
        private static string BuildUrl(string baseUrl, System.Collections.Generic.Dictionary<string, string> parameters)
        {
            if (parameters == null || parameters.Count == 0)
            {
                return baseUrl;
            }
            
            StringBuilder queryParameters = new StringBuilder();

            foreach (var param in parameters)
            {
                if (queryParameters.Length > 0)
                {
                    queryParameters.Append('&');
                }
                queryParameters.Append(UrlEncoder.UrlEncode(param.Key) + "=" + UrlEncoder.UrlEncode(param.Value));
            }

            return $"{baseUrl}?{queryParameters}";
        }

        /// <summary>
        /// Timeout covers obtaining the response and ReadWriteTimeout covers reading its stream,
        /// both with the same millisecond value. A response without a stream reads as an empty
        /// string. The body is decoded as UTF-8 whatever charset the server declares.
        /// </summary>
        private static string SendGetUsingHttpWebRequest(HttpWebRequest request, int timeout)
        {
            try
            {
                request.Method = "GET";
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                request.KeepAlive = true;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (var response = (HttpWebResponse)request.GetResponse())
                using (var streamReader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                {
                    return streamReader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                return HandleWebException(ex);
            }
            catch (Exception ex)
            {
                Logger.TraceEvent(TraceEventType.Error, 0, $"[HttpUtils] Exception: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Wraps the Begin/End asynchronous pattern in a TaskCompletionSource. The callback ends
        /// the request and reads the whole body synchronously on its own thread before completing
        /// the task. Any exception, whether from setup, EndGetResponse or reading, faults the task
        /// instead of producing null as the blocking version does.
        /// </summary>
        private static Task<string> SendGetUsingHttpWebRequestAsync(HttpWebRequest request, int timeout)
        {
            var tcs = new TaskCompletionSource<string>();

            try
            {
                request.Method = "GET";
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                request.KeepAlive = true;
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                
                IAsyncResult result = request.BeginGetResponse(asyncRequest =>
                {
                    try
                    {
                        using (var response = ((HttpWebRequest)asyncRequest.AsyncState).EndGetResponse(asyncRequest))
                        using (var streamReader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                        {
                            tcs.SetResult(streamReader.ReadToEnd());
                        }
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                }, request);
                // Timeout holds only for GetResponse: abort the request when no answer comes in time
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, (state, timedOut) =>
                {
                    // The wait fires at most once (executeOnlyOnce is true) after the timeout in
                    // milliseconds. On expiry, Abort makes EndGetResponse throw a WebException in
                    // the callback above, which faults the task.
                    if (timedOut)
                    {
                        ((HttpWebRequest)state).Abort();
                    }
                }, request, timeout, true);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Logs the HTTP status, such as NotFound, under event id 1 when the exception carries a
        /// response. It then always logs the message under event id 2 and returns null as the
        /// request's result.
        /// </summary>
        private static string HandleWebException(WebException ex)
        {
            if (ex.Response is HttpWebResponse response)
            {
                Logger.TraceEvent(TraceEventType.Error, 1, $"[HttpUtils] Http Connection Fail: {response.StatusCode}");
            }
            Logger.TraceEvent(TraceEventType.Error, 2, $"[HttpUtils] WebException: {ex.Message}");
            return null;
        }
    }
}
