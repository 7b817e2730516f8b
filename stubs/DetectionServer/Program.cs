// A stand-in for the BotManager detection server, which is the maker's service and can't be had here.
// It answers GET /detect on 127.0.0.1 with a verdict computed from the request's query parameters.
// Usage: DetectionServer.exe [port, default 8090] [disabled tenantId ...]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace BotManagerDotNetAgent.Stubs
{
    public static class DetectionServer
    {
        private static readonly string[] AutomationTokens =
        {
            "curl", "wget", "python", "java", "go-http-client", "httpclient", "scrapy", "bot", "spider", "crawl"
        };

        private static readonly Dictionary<string, Queue<DateTime>> RequestsBySession = new Dictionary<string, Queue<DateTime>>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            HashSet<string> disabledTenants = new HashSet<string>(args.Skip(1));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("[DetectionServer] Listening on http://127.0.0.1:{0}/detect", port);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, disabledTenants);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[DetectionServer] Failed to answer: " + e.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Answer(HttpListenerContext context, HashSet<string> disabledTenants)
        {
            if (context.Request.Url.AbsolutePath != "/detect")
            {
                context.Response.StatusCode = 404;
                return;
            }
            NameValueCollection query = context.Request.QueryString;
            string sessionId = query["sessionId"];
            string userAgent = query["userAgent"] ?? "";
            object verdict = Verdict(query["tenantId"], sessionId, userAgent, query["hacl"], disabledTenants);
            if (verdict == null)
            {
                context.Response.StatusCode = 400;
                verdict = new { code = 400, message = "rule 1: tenantId or sessionId missing" };
            }
            string json = JsonConvert.SerializeObject(verdict);
            Console.WriteLine("[DetectionServer] sessionId={0} userAgent={1} verdict={2}", sessionId, userAgent, json);
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// The first rule that matches wins; null means the request is malformed.
        /// </summary>
        private static object Verdict(string tenantId, string sessionId, string userAgent, string acceptLanguage, HashSet<string> disabledTenants)
        {
            if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(sessionId))
            {
                return null;
            }
            if (disabledTenants.Contains(tenantId))
            {
                return Block(601, 0, 0, 0, null, "rule 2: tenant disabled");
            }
            if (userAgent.Length == 0 || AutomationTokens.Any(token => userAgent.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return Block(200, 1, 1, 0, null, "rule 3: automation user agent");
            }
            if (string.IsNullOrEmpty(acceptLanguage))
            {
                return Block(200, 3, 3, 2, "/captcha/index.html", "rule 4: browser without Accept-Language");
            }
            if (CountRecent(sessionId) > 10)
            {
                return Block(200, 2, 2, 1, null, "rule 5: more than 10 requests a minute");
            }
            return Block(200, 0, 0, 0, null, "rule 6: pass");
        }

        private static object Block(int code, int actionType, int detectionType, int secondVerifyType, string screenUrl, string message)
        {
            return new
            {
                code,
                blockType = detectionType,
                message,
                detectionType,
                secondVerifyType,
                whitelistCodes = new int[0],
                actionType,
                screenUrl
            };
        }

        private static int CountRecent(string sessionId)
        {
            Queue<DateTime> times;
            if (!RequestsBySession.TryGetValue(sessionId, out times))
            {
                times = new Queue<DateTime>();
                RequestsBySession[sessionId] = times;
            }
            DateTime now = DateTime.UtcNow;
            while (times.Count > 0 && now - times.Peek() > TimeSpan.FromSeconds(60))
            {
                times.Dequeue();
            }
            times.Enqueue(now);
            return times.Count;
        }
    }
}
