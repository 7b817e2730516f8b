// An example host that does a web app's part: it configures the agent once, then hands each request
// it serves with HttpListener to BotManager. Settings are Name=value arguments, for example:
// ListenerExample.exe Port=8080 ServerUrl=http://127.0.0.1:8090 ProtectionUrl=http://127.0.0.1:8091
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using BotManagerDotNetAgent.Config;
using BotManagerDotNetAgent.Domain;
using Newtonsoft.Json;

namespace BotManagerDotNetAgent.Examples
{
    /// <summary>
    /// Runs a single-threaded HTTP host that configures the agent from Name=value arguments, then
    /// loops forever taking requests from an HttpListener on 127.0.0.1. Each request is routed by
    /// path to one of three BotManager detection calls, with an optional customId taken from the
    /// user query parameter. When DetectApi or DetectPage returns true, a plain-text body is
    /// written, and /result writes the detection result as JSON. Each response is closed before the
    /// next request is taken.
    /// </summary>
    public static class ListenerExample
    {
        public static void Main(string[] args)
        {
            Dictionary<string, string> settings = args.Select(arg => arg.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "", StringComparer.OrdinalIgnoreCase);
            string Setting(string name, string defaultValue) => settings.TryGetValue(name, out string value) ? value : defaultValue;

            // The agent is initialized once, before any request is served. bool.Parse throws for
            // PreventBypass values other than true or false. An empty GoodBots setting gives an
            // empty list.
            BotManager.Initialize(new BotManagerConfig.Builder()
                .ServerUrl(Setting("ServerUrl", "http://127.0.0.1:8090"))
                .ProtectionUrl(Setting("ProtectionUrl", "http://127.0.0.1:8091"))
                .TenantId(Setting("TenantId", "demo"))
                .DomainName(Setting("DomainName", "127.0.0.1"))
                .LogLevel(Setting("LogLevel", "INFO"))
                .GoodBots(Setting("GoodBots", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList())
                .PreventBypass(bool.Parse(Setting("PreventBypass", "false")))
                .Build());

            string prefix = string.Format("http://127.0.0.1:{0}/", Setting("Port", "8080"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("[ListenerExample] Serving " + prefix);
            // Requests are handled one at a time on this thread, and the loop never exits.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                string user = request.QueryString["user"];
                // "?user=abc" gives customId "abc"; with no user parameter, null is passed.
                Dictionary<string, string> parameters = user == null ? null : new Dictionary<string, string> { { "customId", user } };
                string path = request.Url.AbsolutePath;
                string body;
                if (path.StartsWith("/api/"))
                {
                    body = BotManager.DetectApi(request, response, parameters) ? "API call allowed: " + path : null;
                }
                else if (path == "/result")
                {
                    response.ContentType = "application/json";
                    body = JsonConvert.SerializeObject(BotManager.DetectResult(request, response, parameters));
                }
                else
                {
                    body = BotManager.DetectPage(request, response, parameters) ? "Page allowed: " + path : null;
                }
                // A null body means detection returned false, so nothing of the example's own is
                // written.
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body + "\n");
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                // Closing sends the response and frees the context for the next iteration.
                response.Close();
            }
        }
    }
}
