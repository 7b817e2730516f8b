/*
 * Checks DetectPage end to end over real HTTP. A pass answer lets the request through and sets the
 * session cookie and the agent header. Other answers redirect with 302 to a block page that
 * carries the agent's parameters. Good bots and malformed session ids are settled without the
 * server, and the login id is chosen from the customId parameter and the BM-login-id cookie.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using BotManagerDotNetAgent.Domain;
using BotManagerDotNetAgent.Utils;
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class PageTests
    {
        [Fact]
        public void APassAnswerLetsThePageThrough()
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).Build());

                Reply reply = Agent.Page("/page", "User-Agent: Mozilla/5.0");

                Assert.True((bool)reply.Result);
                Assert.Equal(200, reply.Status);
                // The session cookie must hold the same id the server was sent.
                Assert.StartsWith("BM-session-id=" + server.Query["sessionId"] + ";", reply.Header("Set-Cookie"));
                Assert.StartsWith("BM-DotNet-agent-", reply.Header("X-BotManager-Agent"));
            }
        }

        /// <summary>
        /// actionType 1, 2 and 3 pick the deny, challenge and captcha pages. A screenUrl replaces
        /// the page and is placed under the protection origin rather than under /bm. With
        /// actionType 0 or absent, detectionType still decides. None of the rows has a code field.
        /// </summary>
        [Theory]
        [InlineData("{\"actionType\":1,\"detectionType\":1,\"secondVerifyType\":0}", "http://protect.example:8091/bm/deny/index.html")]
        [InlineData("{\"actionType\":2,\"detectionType\":2,\"secondVerifyType\":1}", "http://protect.example:8091/bm/challenge/index.html")]
        [InlineData("{\"actionType\":3,\"detectionType\":3,\"secondVerifyType\":2}", "http://protect.example:8091/bm/captcha/index.html")]
        [InlineData("{\"actionType\":3,\"detectionType\":3,\"screenUrl\":\"s/verify\"}", "http://protect.example:8091/s/verify")]
        [InlineData("{\"actionType\":0,\"detectionType\":2,\"secondVerifyType\":1}", "http://protect.example:8091/bm/challenge/index.html")]
        [InlineData("{\"detectionType\":1}", "http://protect.example:8091/bm/deny/index.html")]
        [InlineData("{\"detectionType\":0}", null)]
        public void TheAnswerDecidesTheBlockPage(string json, string blockPage)
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = json;
                Agent.Initialize(Agent.Config(server).Build());

                Reply reply = Http.Send((request, response) => BotManager.DetectPage(request, response,
                    new Dictionary<string, string> { { "customId", "alice" } }), "/shop?item=1", "User-Agent: curl/8");

                Assert.Equal(blockPage == null, (bool)reply.Result);
                if (blockPage != null)
                {
                    Assert.Equal(302, reply.Status);
                    string location = reply.Header("Location");
                    Assert.StartsWith(blockPage + "?", location);
                    // Parsing from the '?' gives the decoded query parameters, so each can be
                    // checked on its own.
                    NameValueCollection query = HttpUtility.ParseQueryString(location.Substring(location.IndexOf('?')));
                    Assert.Equal(server.Url, query["serverUrl"]);
                    Assert.Equal("t1", query["tenantId"]);
                    Assert.Equal("example.com", query["domainName"]);
                    Assert.Equal(server.Query["sessionId"], query["sessionId"]);
                    Assert.StartsWith("BM-DotNet-agent-", query["agentTag"]);
                    // The login id appears in encoded form, not as given.
                    Assert.Equal("YWxpY2U=", query["loginId"]);
                    // redirectUrl is the full address of the blocked request.
                    Assert.EndsWith("/shop?item=1", query["redirectUrl"]);
                }
            }
        }

        [Fact]
        public void AGoodBotPassesWithoutAskingTheServer()
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "{\"code\":200,\"actionType\":1,\"detectionType\":1}";
                // The lowercase name matches a user agent that spells it with a capital, so the
                // match ignores case, and no request reaches the server.
                Agent.Initialize(Agent.Config(server).GoodBots(new List<string> { "googlebot" }).Build());

                Assert.True((bool)Agent.Page("/page", "User-Agent: Mozilla/5.0 (compatible; Googlebot/2.1)").Result);
                Assert.Equal("GoodBot", Agent.Result(null, "/page", "User-Agent: Googlebot/2.1").Message);
                Assert.Equal(0, server.Calls);
            }
        }

        /// <summary>
        /// Hand-made ids, with no dash, a bad character, or various lengths before the dash, must
        /// all be denied; only an id from UUIDUtils.GenerateUuid passes.
        /// </summary>
        public static IEnumerable<object[]> SessionIds()
        {
            yield return new object[] { "nodash", false };
            yield return new object[] { "ab!c-x", false };
            yield return new object[] { "1-x", false };
            yield return new object[] { "zzzzzzzzz-x", false };
            yield return new object[] { "zzzzzzzzzzzzzz-x", false };
            yield return new object[] { UUIDUtils.GenerateUuid(), true };
        }

        [Theory]
        [MemberData(nameof(SessionIds))]
        public void MalformedTooOldAndTooNewSessionIdsAreDenied(string sessionId, bool valid)
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).Build());

                Reply reply = Agent.Page("/page", "User-Agent: Mozilla/5.0", "Cookie: BM-session-id=" + sessionId);

                Assert.Equal(valid, (bool)reply.Result);
                // A rejected id is denied before the server is asked, and DetectResult reports it
                // as 400.
                Assert.Equal(valid ? 1 : 0, server.Calls);
                if (!valid)
                {
                    Assert.StartsWith("http://protect.example:8091/bm/deny/index.html?", reply.Header("Location"));
                    Assert.Equal(400, Agent.Result(null, "/page", "User-Agent: Mozilla/5.0", "Cookie: BM-session-id=" + sessionId).Code);
                }
            }
        }

        /// <summary>
        /// Each row gives the BM-login-id cookie, the customId parameter, the login id the server
        /// must get and the start of the expected cookie. A customId, even an empty one, wins over
        /// the cookie, and the cookie is rewritten to match it. With no customId the cookie's value
        /// is sent, and no cookie is set when it already agrees. The last row expects a plain
        /// cookie value to be sent unchanged and the cookie to be written anew.
        /// </summary>
        [Theory]
        [InlineData(null, "alice", "alice", "BM-login-id=YWxpY2U=;")]
        [InlineData("Ym9i", "alice", "alice", "BM-login-id=YWxpY2U=;")]
        [InlineData("Ym9i", "", "", "BM-login-id=;")]
        [InlineData("Ym9i", "bob", "bob", null)]
        [InlineData("Ym9i", null, "bob", null)]
        [InlineData("bob", null, "bob", "BM-login-id=Ym9i;")]
        public void TheLoginIdFollowsTheCustomIdAndTheCookie(string cookie, string customId, string sent, string setCookie)
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).Build());
                Dictionary<string, string> parameters = customId == null ? null : new Dictionary<string, string> { { "customId", customId } };

                Reply reply = Http.Send((request, response) => BotManager.DetectPage(request, response, parameters),
                    "/page", "User-Agent: Mozilla/5.0", cookie == null ? "X-None: 1" : "Cookie: BM-login-id=" + cookie);

                Assert.Equal(sent, server.Query["loginId"]);
                // Exactly one BM-login-id cookie, or none, may be set.
                string[] loginCookies = System.Array.FindAll(reply.Headers("Set-Cookie"), c => c.StartsWith("BM-login-id="));
                Assert.Equal(setCookie == null ? 0 : 1, loginCookies.Length);
                if (setCookie != null)
                {
                    Assert.StartsWith(setCookie, loginCookies[0]);
                }
            }
        }
    }
}
