/*
 * Shared test plumbing: DetectionServer plays the detection service on a free loopback port.
 * Http.Send drives one raw HTTP request through a real HttpListener into an agent entry point and
 * returns the raw reply as a Reply, and Agent wraps BotManager's static entry points.
 * Agent.Initialize resets BotManager's private static state by reflection and each server counts
 * its calls, which is why the assembly turns off parallel test runs. WebContext builds a
 * System.Web HttpContext for the overloads that take System.Web objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using BotManagerDotNetAgent.Config;
using BotManagerDotNetAgent.Domain;
using BotManagerDotNetAgent.Models;
using BotManagerDotNetAgent.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BotManagerDotNetAgent.Tests
{
    /// <summary>
    /// The test's own detection server: answers /detect with the status and JSON that a test sets.
    /// </summary>
    internal sealed class DetectionServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url = "http://127.0.0.1:" + Http.FreePort();
        /// <summary>
        /// Json and Status are read on each request, so a test may change the answer between agent
        /// calls; the default answer has detectionType 0, which PageTests expects to pass.
        /// </summary>
        public string Json = "{\"code\":200,\"actionType\":0,\"detectionType\":0}";
        public int Status = 200;
        /// <summary>
        /// Calls and Query are set before the response is written, so once a synchronous agent call
        /// returns, a test sees that call counted and can read the query it sent.
        /// </summary>
        public int Calls;
        public NameValueCollection Query;

        public DetectionServer()
        {
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Requests are answered one at a time until Dispose closes the listener; GetContext
            // then throws, and the catch ends the task quietly.
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        Calls++;
                        Query = new NameValueCollection(context.Request.QueryString);
                        context.Response.StatusCode = Status;
                        byte[] body = Encoding.UTF8.GetBytes(Json);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // the listener was closed
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// What an HTTP client got back from a request that the agent handled.
    /// </summary>
    internal sealed class Reply
    {
        public object Result;
        public int Status;
        /// <summary>
        /// Holds the status line followed by the raw header lines of the reply; the body is
        /// dropped.
        /// </summary>
        public string[] Lines;

        public string[] Headers(string name)
        {
            // Matches "Name: " regardless of case and keeps every value in order, so repeated
            // headers such as several Set-Cookie lines all come back; Header returns the first one
            // or null.
            return Lines.Where(l => l.StartsWith(name + ": ", StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Substring(name.Length + 2)).ToArray();
        }

        public string Header(string name)
        {
            return Headers(name).FirstOrDefault();
        }
    }

    internal static class Http
    {
        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is released right away so that an
            // HttpListener can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Sends one GET with the given "Name: value" headers to an HttpListener on 127.0.0.1,
        /// hands the request to the agent, and returns what the client got.
        /// </summary>
        public static Reply Send(Func<HttpListenerRequest, HttpListenerResponse, object> agent, string path, params string[] headers)
        {
            int port = FreePort();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The request is written by hand so that the headers go out exactly as given;
                // Connection: close makes the reply end the stream, which is what lets ReadToEnd
                // return.
                Task<string> client = Task.Run(() =>
                {
                    // The client binds to a second loopback address, so the request's remote
                    // endpoint differs from the listener's own.
                    using (TcpClient tcp = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
                    {
                        tcp.Connect("127.0.0.1", port);
                        string text = "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nConnection: close\r\n"
                            + string.Concat(headers.Select(h => h + "\r\n")) + "\r\n";
                        byte[] bytes = Encoding.ASCII.GetBytes(text);
                        tcp.GetStream().Write(bytes, 0, bytes.Length);
                        return new StreamReader(tcp.GetStream()).ReadToEnd();
                    }
                });
                HttpListenerContext context = listener.GetContext();
                Reply reply = new Reply { Result = agent(context.Request, context.Response) };
                // Closing sends the reply, and it has to happen before client.Result, which would
                // otherwise wait forever for the stream to end.
                context.Response.Close();
                // Only the text before the first blank line is kept and split into lines; the
                // status is the second word of the first line, e.g. 302 from "HTTP/1.1 302 Found".
                string[] lines = client.Result.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None)[0].Split(new[] { "\r\n" }, StringSplitOptions.None);
                reply.Status = int.Parse(lines[0].Split(' ')[1]);
                reply.Lines = lines;
                return reply;
            }
        }

        /// <summary>
        /// A System.Web context for the URL, with the given "Name: value" request headers.
        /// </summary>
        public static HttpContext WebContext(string url, params string[] headers)
        {
            // Each header is split at its first ": ", so every header needs that separator
            // (otherwise h[1] throws) and a unique name (otherwise ToDictionary throws).
            return new HttpContext(new WorkerRequest(new Uri(url), headers.Select(h => h.Split(new[] { ": " }, 2, StringSplitOptions.None)).ToDictionary(h => h[0], h => h[1])));
        }

        private sealed class WorkerRequest : SimpleWorkerRequest
        {
            private readonly Uri _url;
            private readonly Dictionary<string, string> _headers;

            public WorkerRequest(Uri url, Dictionary<string, string> headers)
                : base("/", Path.GetTempPath(), url.AbsolutePath.TrimStart('/'), url.Query.TrimStart('?'), new StringWriter())
            {
                _url = url;
                _headers = headers;
            }

            public override string GetKnownRequestHeader(int index)
            {
                string value;
                // Known headers are requested by index and looked up by their standard name in a
                // case-sensitive dictionary, so tests must spell them as System.Web does, e.g.
                // User-Agent.
                return _headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
            }

            public override string[][] GetUnknownRequestHeaders()
            {
                return _headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
            }

            public override string GetServerName()
            {
                return _url.Host;
            }

            public override string GetRemoteAddress()
            {
                return "203.0.113.7";
            }
        }
    }

    internal static class Agent
    {
        public static BotManagerConfig.Builder Config(DetectionServer server)
        {
            // PageTests expects the tenant and domain set here to appear in block redirects.
            return new BotManagerConfig.Builder().ServerUrl(server.Url).ProtectionUrl("http://protect.example:8091/bm")
                .TenantId("t1").DomainName("example.com");
        }

        /// <summary>
        /// Starts the agent afresh: BotManager initializes once per process, and a 601 disables detection for all.
        /// </summary>
        public static void Initialize(BotManagerConfig config)
        {
            // Clearing these private statics undoes an earlier Initialize, which would otherwise
            // be kept, and ends any disabled period a 601 answer left behind.
            typeof(BotManager).GetField("_botManager", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            typeof(BotManagerDetectionService).GetField("_agentDisabledUntil", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            if (config != null)
            {
                BotManager.Initialize(config);
            }
        }

        public static Reply Page(string path, params string[] headers)
        {
            return Http.Send((request, response) => BotManager.DetectPage(request, response), path, headers);
        }

        public static Reply Api(string path, params string[] headers)
        {
            return Http.Send((request, response) => BotManager.DetectApi(request, response), path, headers);
        }

        public static DetectResultResponse Result(Dictionary<string, string> parameters, string path, params string[] headers)
        {
            return (DetectResultResponse)Http.Send((request, response) => BotManager.DetectResult(request, response, parameters), path, headers).Result;
        }

        public static long Now()
        {
            // Whole seconds since the Unix epoch, which is the timestamp form that Proof encodes.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
