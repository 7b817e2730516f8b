/*
 * Runs the agent's page detection against a local DetectionServer and checks both what reaches
 * that server and what the response carries. Each test first calls Agent.Initialize with a config
 * built from the server. It then sends a request through Agent.Page or through a System.Web
 * HttpContext given to BotManager.DetectPage. Finally it asserts on server.Query and the response
 * headers.
 */
using System.Collections.Specialized;
using System.IO;
using System.Web;
using BotManagerDotNetAgent.Domain;
using BotManagerDotNetAgent.Utils;
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class RequestKindTests
    {
        [Theory]
        [InlineData("HttpRequest")]
        [InlineData("HttpRequestWrapper")]
        [InlineData("HttpListenerRequest")]
        public void EachRequestKindIsReadAndWritten(string kind)
        {
            using (DetectionServer server = new DetectionServer())
            {
                // PreventBypass(true) goes with the nnbk_state parameter below. That value is
                // built by TransformUtils.EncodeAntiBypass from Agent.Now() and ":1", so the
                // request carries a value stamped at the current time.
                Agent.Initialize(Agent.Config(server).PreventBypass(true).Build());
                string sessionId = UUIDUtils.GenerateUuid();
                string path = "/page?a=1&nnbk_state=" + TransformUtils.EncodeAntiBypass(Agent.Now() + ":1");
                string[] headers = { "User-Agent: Mozilla/5.0", "Accept-Language: en", "Cookie: BM-session-id=" + sessionId };
                bool passed;
                string[] setCookies;
                string agentHeader;
                // This is the expected client address for the two System.Web kinds; the
                // HttpListenerRequest branch replaces it with 127.0.0.2.
                string ip = "203.0.113.7";
                if (kind == "HttpListenerRequest")
                {
                    Reply reply = Agent.Page(path, headers);
                    passed = (bool)reply.Result;
                    setCookies = reply.Headers("Set-Cookie");
                    agentHeader = reply.Header("X-BotManager-Agent");
                    ip = "127.0.0.2";
                }
                else
                {
                    HttpContext context = Http.WebContext("http://www.example.com" + path, headers);
                    // The same DetectPage call is made once with the raw request and response and
                    // once with both wrapped in HttpRequestWrapper and HttpResponseWrapper, so
                    // each form is checked.
                    passed = kind == "HttpRequest"
                        ? BotManager.DetectPage(context.Request, context.Response)
                        : BotManager.DetectPage(new HttpRequestWrapper(context.Request), new HttpResponseWrapper(context.Response));
                    setCookies = context.Response.Headers.GetValues("Set-Cookie");
                    agentHeader = context.Response.Headers["X-BotManager-Agent"];
                }

                Assert.True(passed);
                // Each query key is read from a different part of the request: userAgent from
                // User-Agent, hacl from Accept-Language, sessionId from the BM-session-id cookie,
                // and pageUrl from the path without its query.
                Assert.Equal("Mozilla/5.0", server.Query["userAgent"]);
                Assert.Equal("en", server.Query["hacl"]);
                Assert.Equal(sessionId, server.Query["sessionId"]);
                Assert.Equal("/page", server.Query["pageUrl"]);
                // Only the prefix is checked because nnbk_state follows a=1 in the query string.
                Assert.StartsWith("a=1&", server.Query["queryString"]);
                Assert.Equal(ip, server.Query["ip"]);
                Assert.Equal("GET", server.Query["hmtd"]);
                // The request already sends BM-session-id, so the single expected Set-Cookie is
                // c_bk_sid rather than a session cookie.
                Assert.StartsWith("c_bk_sid=", Assert.Single(setCookies));
                Assert.StartsWith("BM-DotNet-agent-", agentHeader);
            }
        }

        [Fact]
        public void ASystemWebPageBlockRedirects()
        {
            using (DetectionServer server = new DetectionServer())
            {
                // This canned server answer makes DetectPage return false. The response must then
                // be a 302 redirect to the deny page.
                server.Json = "{\"code\":200,\"actionType\":1,\"detectionType\":1}";
                Agent.Initialize(Agent.Config(server).Build());
                HttpContext context = Http.WebContext("http://www.example.com/page", "User-Agent: curl/8");

                Assert.False(BotManager.DetectPage(new HttpRequestWrapper(context.Request), new HttpResponseWrapper(context.Response)));
                Assert.Equal(302, context.Response.StatusCode);
                Assert.StartsWith("http://protect.example:8091/bm/deny/index.html?", context.Response.RedirectLocation);
            }
        }

        /// <summary>
        /// Each case gives the host, the dot-prefix setting and the expected Domain. The
        /// registrable part keeps a two-label suffix such as co.uk or com.cn, and IP addresses and
        /// localhost get no Domain attribute at all.
        /// </summary>
        [Theory]
        [InlineData("www.example.com", true, ".example.com")]
        [InlineData("shop.co.uk", true, ".shop.co.uk")]
        [InlineData("www.shop.com.cn", true, ".shop.com.cn")]
        [InlineData("www.example.com", false, "example.com")]
        [InlineData("203.0.113.7", true, null)]
        [InlineData("localhost", true, null)]
        public void TheCookieDomainIsTheMainDomain(string host, bool prefixedWithDot, string domain)
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).CookieDomainPrefixedWithDot(prefixedWithDot).Build());
                HttpContext context = Http.WebContext("http://" + host + "/page", "User-Agent: Mozilla/5.0");

                BotManager.DetectPage(context.Request, context.Response);

                string cookie = context.Response.Headers["Set-Cookie"];
                Assert.StartsWith("BM-session-id=", cookie);
                Assert.Equal(domain == null ? "" : "Domain=" + domain + ";", cookie.Substring(cookie.IndexOf("Max-Age=3600;") + 13));
            }
        }
    }
}
