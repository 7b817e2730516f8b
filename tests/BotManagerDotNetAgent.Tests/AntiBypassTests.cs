using System;
using BotManagerDotNetAgent.Domain;
using BotManagerDotNetAgent.Utils;
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class AntiBypassTests
    {
        private static string SecondsAgo(int seconds)
        {
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - seconds).ToString();
        }

        [Fact]
        public void AValidNnbkStateSetsTheChallengeCookieBesideTheSessionCookie()
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).PreventBypass(true).Build());

                Reply reply = Http.Send((request, response) => BotManager.DetectPage(request, response),
                    "/page?nnbk_state=" + TransformUtils.EncodeAntiBypass(SecondsAgo(0) + ":1"), "User-Agent: Mozilla/5.0");

                Assert.True((bool)reply.Result);
                Assert.Contains(reply.Headers("Set-Cookie"), c => c.StartsWith("c_bk_sid="));
                Assert.Contains(reply.Headers("Set-Cookie"), c => c.StartsWith("BM-session-id="));
            }
        }

        [Fact]
        public void TheGracePeriodExtendsTheSpfSidKey()
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).PreventBypass(true).PreventBypassGraceSeconds(45).Build());

                Reply reply = Http.Send((request, response) => BotManager.DetectPage(request, response), "/page",
                    "User-Agent: Mozilla/5.0", "Cookie: spf_sid_key=" + TransformUtils.EncodeAntiBypass(SecondsAgo(5 * 60 + 40)));

                Assert.True((bool)reply.Result);
            }
        }
    }
}
