using BotManagerDotNetAgent.Domain;
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class ApiTests
    {
        [Fact]
        public void AnApiBlockWithoutARefererSetsAFullLocation()
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "{\"code\":200,\"actionType\":1,\"detectionType\":1,\"secondVerifyType\":0}";
                Agent.Initialize(Agent.Config(server).Build());

                Reply deny = Http.Send((request, response) => BotManager.DetectApi(request, response), "/api/x", "User-Agent: curl/8");
                Assert.False((bool)deny.Result);
                Assert.StartsWith("http://protect.example:8091/deny/index.html?serverUrl=", deny.Header("X-BotManager-Location"));
                Assert.EndsWith("&redirectUrl=", deny.Header("X-BotManager-Location"));

                Reply badSession = Http.Send((request, response) => BotManager.DetectApi(request, response), "/api/x",
                    "User-Agent: curl/8", "Cookie: BM-session-id=not-a-session");
                Assert.False((bool)badSession.Result);
                Assert.StartsWith("http://protect.example:8091/deny/index.html?", badSession.Header("X-BotManager-Location"));
                Assert.Equal(1, server.Calls);

                server.Json = "{\"code\":200,\"actionType\":3,\"detectionType\":3,\"screenUrl\":\"/captcha/index.html\"}";
                Reply screen = Http.Send((request, response) => BotManager.DetectApi(request, response), "/api/x", "User-Agent: curl/8");
                Assert.False((bool)screen.Result);
                Assert.StartsWith("http://protect.example:8091/captcha/index.html?serverUrl=", screen.Header("X-BotManager-Location"));
            }
        }
    }
}
