/*
 * Checks initialization. Before Initialize, or with a config that lacks any one required option,
 * requests pass, DetectResult answers 999 and the server is never asked. A later Initialize leaves
 * the first config in place.
 */
using System.Web;
using BotManagerDotNetAgent.Config;
using BotManagerDotNetAgent.Domain;
using Xunit;

namespace BotManagerDotNetAgent.Tests
{
    public class InitializeTests
    {
        [Fact]
        public void BeforeInitializeRequestsPassAndDetectResultAnswers999()
        {
            Agent.Initialize(null);

            Assert.True((bool)Agent.Page("/page", "User-Agent: curl/8").Result);
            Assert.True((bool)Agent.Api("/api/x", "User-Agent: curl/8").Result);
            Assert.Equal(999, Agent.Result(null, "/page", "User-Agent: curl/8").Code);
        }

        [Theory]
        [InlineData("ServerUrl")]
        [InlineData("ProtectionUrl")]
        [InlineData("TenantId")]
        [InlineData("DomainName")]
        public void AConfigMissingARequiredOptionLetsRequestsPass(string missing)
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "{\"code\":200,\"actionType\":1,\"detectionType\":1}";
                BotManagerConfig.Builder builder = Agent.Config(server);
                // Calls the builder method named by the row with null, which clears that one
                // option; each option must be a public single-parameter method of the same name.
                typeof(BotManagerConfig.Builder).GetMethod(missing).Invoke(builder, new object[] { null });
                Agent.Initialize(builder.Build());

                Assert.True((bool)Agent.Page("/page", "User-Agent: curl/8").Result);
                Assert.Equal(999, Agent.Result(null, "/page", "User-Agent: curl/8").Code);
                HttpContext context = Http.WebContext("http://www.example.com/page", "User-Agent: curl/8");
                // The System.Web overload reports the same uninitialized state with this message.
                Assert.Equal("[BotManager] Config Not Initialized", BotManager.DetectResult(context.Request, context.Response).Message);
                Assert.Equal(0, server.Calls);
            }
        }

        [Fact]
        public void TheFirstInitializeStays()
        {
            using (DetectionServer server = new DetectionServer())
            {
                server.Json = "{\"code\":200,\"actionType\":1,\"detectionType\":1}";
                Agent.Initialize(Agent.Config(server).Build());
                // A second Initialize, with an empty config, is expected to change nothing.
                BotManager.Initialize(new BotManagerConfig.Builder().Build());

                Assert.False((bool)Agent.Page("/page", "User-Agent: curl/8").Result);
                Assert.Equal(1, server.Calls);
            }
        }
    }
}
