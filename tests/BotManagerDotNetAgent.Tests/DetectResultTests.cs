using System.Collections.Generic;
using BotManagerDotNetAgent.Domain;
using BotManagerDotNetAgent.Models;
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class DetectResultTests
    {
        [Fact]
        public void DetectResultAnswersTheServersVerdictWithTheLoginId()
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "{\"code\":200,\"message\":\"deny\",\"actionType\":1,\"detectionType\":5,\"secondVerifyType\":0}";
                Agent.Initialize(Agent.Config(server).Build());

                Reply reply = Http.Send((request, response) => BotManager.DetectResult(request, response,
                    new Dictionary<string, string> { { "customId", "alice" } }), "/page?x=1", "User-Agent: curl/8");

                DetectResultResponse result = (DetectResultResponse)reply.Result;
                Assert.Equal(200, result.Code);
                Assert.Equal(5, result.BlockType);
                Assert.Equal("alice", result.LoginId);
                Assert.Equal("alice", server.Query["loginId"]);
            }
        }
    }
}
