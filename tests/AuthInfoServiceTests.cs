/*
 * Logs in as admin through the shared server and expects the licence check to answer false when no
 * dongle is present.
 */
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class AuthInfoServiceTests
    {
        private readonly ServerFixture server;

        public AuthInfoServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void WithoutADongleTheLicenceCheckAnswersFalse()
        {
            Assert.False((bool)server.Call(server.Login("admin"), "IAuthInfoService.authInfo"));
        }
    }
}
