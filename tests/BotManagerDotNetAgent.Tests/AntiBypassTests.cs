/*
 * Checks bypass prevention, turned on with PreventBypass(true), by sending proofs made by Proof:
 * an encoded Unix timestamp, optionally followed by a counter such as ":1". Each test
 * reinitializes the agent against a fresh DetectionServer. It then asserts whether the request
 * passes, which block page the redirect names, and how often the server was asked. Every block in
 * this file is expected without any server call.
 */
using System.Collections.Generic;
using BotManagerDotNetAgent.Models;
using BotManagerDotNetAgent.Utils;
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class AntiBypassTests
    {
        /// <summary>
        /// Encodes the current Unix second minus secondsAgo, followed by the suffix; a negative
        /// value lies in the future, so Proof(-3600) is one hour ahead.
        /// </summary>
        private static string Proof(long secondsAgo, string suffix = "")
        {
            return TransformUtils.EncodeAntiBypass((Agent.Now() - secondsAgo) + suffix);
        }

        /// <summary>
        /// The request's proof (a cookie or the nnbk_state query) and the block page it gets, or null for a pass.
        /// </summary>
        public static IEnumerable<object[]> Proofs()
        {
            // Each row is a path, one extra header and the expected block page, null for a pass;
            // rows that carry the proof in the query fill the header slot with an unrelated X-None
            // header.
            yield return new object[] { "/page", "Cookie: spf_sid_key=" + Proof(0), null };
            // A 400-second-old proof is past the accepted age and is denied, not challenged.
            yield return new object[] { "/page", "Cookie: spf_sid_key=" + Proof(400), "/deny/index.html" };
            // A proof an hour in the future is denied just like a stale one.
            yield return new object[] { "/page", "Cookie: spf_sid_key=" + Proof(-3600), "/deny/index.html" };
            yield return new object[] { "/page?nnbk_state=" + Proof(-3600, ":1"), "X-None: 1", "/deny/index.html" };
            yield return new object[] { "/page?nnbk_state=" + Proof(400, ":1"), "X-None: 1", "/deny/index.html" };
            // A state that does not decode to a valid proof is denied.
            yield return new object[] { "/page?nnbk_state=bm90LWEtc3RhdGU%3D", "X-None: 1", "/deny/index.html" };
            // The challenge cookie passes at counter 2 and is denied at counter 3, so it is
            // accepted only a bounded number of times.
            yield return new object[] { "/page", "Cookie: c_bk_sid=" + Proof(0, ":2"), null };
            yield return new object[] { "/page", "Cookie: c_bk_sid=" + Proof(0, ":3"), "/deny/index.html" };
            // A request with no proof at all goes to the challenge page.
            yield return new object[] { "/page", "X-None: 1", "/challenge/index.html" };
        }

        [Theory]
        [MemberData(nameof(Proofs))]
        public void TheProofDecidesBetweenPassDenyAndChallenge(string path, string header, string blockPage)
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).PreventBypass(true).Build());

                Reply reply = Agent.Page(path, "User-Agent: Mozilla/5.0", header);

                Assert.Equal(blockPage == null, (bool)reply.Result);
                Assert.Equal(blockPage == null ? 1 : 0, server.Calls);
                if (blockPage != null)
                {
                    Assert.StartsWith("http://protect.example:8091/bm" + blockPage + "?", reply.Header("Location"));
                    // Only challenge redirects end with the fcr=1 marker.
                    Assert.Equal(blockPage.StartsWith("/challenge"), reply.Header("Location").EndsWith("&fcr=1"));
                }
            }
        }

        [Fact]
        public void TheChallengeCookieIsCountedUp()
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).PreventBypass(true).Build());

                Reply reply = Agent.Page("/page", "User-Agent: Mozilla/5.0", "Cookie: c_bk_sid=" + Proof(60, ":2"));

                string cookie = reply.Headers("Set-Cookie")[0];
                Assert.StartsWith("c_bk_sid=", cookie);
                // 9 is the length of "c_bk_sid=", so this takes the value up to the first ';', and
                // that value must decode to counter 3; without a ';' in the header, IndexOf gives
                // -1 and Substring throws.
                Assert.EndsWith(":3", TransformUtils.DecodeAntiBypass(cookie.Substring(9, cookie.IndexOf(';') - 9)));
            }
        }

        [Fact]
        public void AValidNnbkStateSetsTheChallengeCookieBesideTheSessionCookie()
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).PreventBypass(true).Build());

                Reply reply = Agent.Page("/page?nnbk_state=" + Proof(0, ":1"), "User-Agent: Mozilla/5.0");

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

                // 5*60+40 is 340 seconds, older than the plain limit this test assumes, yet it is
                // expected to pass because the 45 grace seconds extend that limit.
                Reply reply = Agent.Page("/page", "User-Agent: Mozilla/5.0", "Cookie: spf_sid_key=" + Proof(5 * 60 + 40));

                Assert.True((bool)reply.Result);
            }
        }

        [Fact]
        public void WithoutTheChallengeCookieOnlyTheNnbkStateCounts()
        {
            using (DetectionServer server = new DetectionServer())
            {
                // With the challenge cookie off, a valid state still passes but sets no c_bk_sid,
                // and such a cookie sent on its own counts for nothing, so the second request is
                // challenged.
                Agent.Initialize(Agent.Config(server).PreventBypass(true).PreventBypassUseChallengeBypassCookie(false).Build());

                Reply state = Agent.Page("/page?nnbk_state=" + Proof(0, ":1"), "User-Agent: Mozilla/5.0");
                Assert.True((bool)state.Result);
                Assert.DoesNotContain(state.Headers("Set-Cookie"), c => c.StartsWith("c_bk_sid="));

                Reply cookie = Agent.Page("/page", "User-Agent: Mozilla/5.0", "Cookie: c_bk_sid=" + Proof(0, ":1"));
                Assert.False((bool)cookie.Result);
                Assert.EndsWith("&fcr=1", cookie.Header("Location"));
            }
        }

        [Fact]
        public void DetectResultAnswersTheAntiBypassBlocks()
        {
            using (DetectionServer server = new DetectionServer())
            {
                Agent.Initialize(Agent.Config(server).PreventBypass(true).Build());

                // DetectResult reports the anti-bypass outcomes as codes: 301 with BypassKey fcr=1
                // for a challenge, and 300 with no key for a deny.
                DetectResultResponse challenge = Agent.Result(null, "/page", "User-Agent: Mozilla/5.0");
                Assert.Equal(301, challenge.Code);
                Assert.Equal("fcr=1", challenge.BypassKey);
                Assert.EndsWith("&fcr=1", challenge.RedirectUrl);

                DetectResultResponse deny = Agent.Result(null, "/page", "User-Agent: Mozilla/5.0", "Cookie: spf_sid_key=" + Proof(400));
                Assert.Equal(300, deny.Code);
                Assert.Null(deny.BypassKey);
                Assert.Equal(0, server.Calls);
            }
        }
    }
}
