/*
 * Checks how API requests are blocked: the block address reaches the client in an
 * X-BotManager-Location header instead of Location, and CORS headers expose it to scripts. The
 * redirectUrl parameter is taken from the Referer and is left empty when there is none.
 */
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class ApiTests
    {
        [Fact]
        public void AnApiBlockSetsTheLocationAndCorsHeaders()
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "{\"code\":200,\"actionType\":1,\"detectionType\":1,\"secondVerifyType\":0}";
                Agent.Initialize(Agent.Config(server).Build());

                Reply reply = Agent.Api("/api/x", "User-Agent: curl/8", "Referer: http://shop.example/cart");

                Assert.False((bool)reply.Result);
                Assert.StartsWith("http://protect.example:8091/bm/deny/index.html?serverUrl=", reply.Header("X-BotManager-Location"));
                // The Referer comes back URL-encoded as the redirectUrl parameter.
                Assert.EndsWith("&redirectUrl=http%3A%2F%2Fshop.example%2Fcart", reply.Header("X-BotManager-Location"));
                Assert.Equal("*", reply.Header("Access-Control-Allow-Origin"));
                Assert.Equal("X-BotManager-Location", reply.Header("Access-Control-Expose-Headers"));
                Assert.Null(reply.Header("Location"));
            }
        }

        [Fact]
        public void AnApiBlockWithoutARefererSetsAFullLocation()
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "{\"code\":200,\"actionType\":1,\"detectionType\":1,\"secondVerifyType\":0}";
                Agent.Initialize(Agent.Config(server).Build());

                Reply deny = Agent.Api("/api/x", "User-Agent: curl/8");
                Assert.False((bool)deny.Result);
                Assert.EndsWith("&redirectUrl=", deny.Header("X-BotManager-Location"));

                // A malformed session cookie is denied without asking the server, so Calls stays
                // at the single call made by the request above.
                Reply badSession = Agent.Api("/api/x", "User-Agent: curl/8", "Cookie: BM-session-id=not-a-session");
                Assert.False((bool)badSession.Result);
                Assert.StartsWith("http://protect.example:8091/bm/deny/index.html?", badSession.Header("X-BotManager-Location"));
                Assert.Equal(1, server.Calls);

                // A screenUrl that starts with a slash replaces the protection URL's /bm path
                // instead of being appended to it.
                server.Json = "{\"code\":200,\"actionType\":3,\"detectionType\":3,\"screenUrl\":\"/captcha/index.html\"}";
                Reply screen = Agent.Api("/api/x", "User-Agent: curl/8");
                Assert.False((bool)screen.Result);
                Assert.StartsWith("http://protect.example:8091/captcha/index.html?serverUrl=", screen.Header("X-BotManager-Location"));
            }
        }
    }
}
