/*
 * Checks DetectResult, which returns the verdict as a DetectResultResponse, and two ways the agent
 * is expected to fail open. A 601 answer switches detection off until a private static deadline in
 * BotManagerDetectionService passes. An unreachable, failing or unparsable server lets requests
 * through, and DetectResult then reports 999.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BotManagerDotNetAgent.Models;
using BotManagerDotNetAgent.Services;
using BotManagerDotNetAgent.Utils;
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
                string sessionId = UUIDUtils.GenerateUuid();

                // The customId parameter becomes the login id, and the session id is taken from
                // the cookie.
                DetectResultResponse result = Agent.Result(new Dictionary<string, string> { { "customId", "alice" } }, "/page?x=1",
                    "User-Agent: curl/8", "Cookie: BM-session-id=" + sessionId);

                Assert.Equal(200, result.Code);
                // BlockType is expected to carry the server's detectionType.
                Assert.Equal(5, result.BlockType);
                Assert.Equal("deny", result.Message);
                Assert.Equal(sessionId, result.SessionId);
                Assert.Equal("alice", result.LoginId);
                // The server gets the login id as given, while the redirect URL carries it in
                // encoded form.
                Assert.Equal("alice", server.Query["loginId"]);
                Assert.StartsWith("http://protect.example:8091/bm/deny/index.html?", result.RedirectUrl);
                Assert.Contains("&loginId=YWxpY2U=&redirectUrl=http%3A%2F%2F127.0.0.1%3A", result.RedirectUrl);
                Assert.EndsWith("/page?x=1", result.OriginalUrl);
                Assert.Null(result.BypassKey);

                // Without a session cookie a new id is made, and that same id must reach the
                // server, the result and the redirect.
                DetectResultResponse first = Agent.Result(null, "/page", "User-Agent: curl/8");
                Assert.Equal(server.Query["sessionId"], first.SessionId);
                Assert.Contains("&sessionId=" + first.SessionId + "&", first.RedirectUrl);
            }
        }

        [Fact]
        public void ACode601StandsTheAgentDownForThePeriod()
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "{\"code\":601}";
                Agent.Initialize(Agent.Config(server).Build());
                // The first answer is 601, so the request passes and the disabled period begins.
                Assert.True((bool)Agent.Page("/page", "User-Agent: curl/8").Result);

                server.Json = "{\"code\":200,\"actionType\":1,\"detectionType\":1}";
                // A deny answer is now served, yet the agent still passes and reports 601 without
                // asking the server.
                Assert.True((bool)Agent.Page("/page", "User-Agent: curl/8").Result);
                Assert.Equal(601, Agent.Result(null, "/page", "User-Agent: curl/8").Code);
                Assert.Equal(1, server.Calls);

                // Moving the deadline one second into the past ends the period, so the next
                // request is checked and denied.
                typeof(BotManagerDetectionService).GetField("_agentDisabledUntil", BindingFlags.Static | BindingFlags.NonPublic)
                    .SetValue(null, DateTime.UtcNow.AddSeconds(-1));
                Assert.False((bool)Agent.Page("/page", "User-Agent: curl/8").Result);
                Assert.Equal(2, server.Calls);
            }
        }

        [Theory]
        [InlineData("down")]
        [InlineData("status")]
        [InlineData("json")]
        public void AFailingServerLetsRequestsPass(string failure)
        {
            using (DetectionServer server = new DetectionServer())
            {
                // The json case serves a truncated object, and the other cases serve a deny, so
                // any pass below comes from the failure, not from the verdict.
                server.Json = failure == "json" ? "{\"code\":" : "{\"code\":200,\"actionType\":1,\"detectionType\":1}";
                server.Status = failure == "status" ? 500 : 200;
                Agent.Initialize(Agent.Config(server).Build());
                if (failure == "down")
                {
                    // Disposing closes the listener before any request is made, so the agent's
                    // connection is refused.
                    server.Dispose();
                }

                Assert.True((bool)Agent.Page("/page", "User-Agent: curl/8").Result);
                Assert.True((bool)Agent.Api("/api/x", "User-Agent: curl/8").Result);
                DetectResultResponse result = Agent.Result(null, "/page", "User-Agent: curl/8");
                Assert.Equal(999, result.Code);
                Assert.False(string.IsNullOrEmpty(result.Message));
            }
        }
    }
}
