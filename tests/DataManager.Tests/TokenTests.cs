/*
 * Checks that OAuthTokenProvider renews its token both when the service rejects it and when it
 * nears expiry. Each time the REST call still succeeds and the renewal is logged.
 */
using System.Threading;
using Xunit;

namespace TelraLin.DataManager.Tests
{
    public class TokenTests
    {
        [Fact]
        public void ARejectedTokenIsRenewedOnceAndTheCallGoesThrough()
        {
            using (TestRun run = new TestRun())
            {
                run.Run("");
                OAuthTokenProvider provider = new OAuthTokenProvider("http", run.ServiceUrl, "datamanager", "stand-in-secret");
                Assert.NotNull(RESTAPIUtil.DescribeObject("http", run.ServiceUrl, provider, "Account"));

                // After the restart the service no longer accepts the cached token. The provider
                // renews once and repeats the call.
                run.RestartServer();

                Assert.NotNull(RESTAPIUtil.DescribeObject("http", run.ServiceUrl, provider, "Account"));
                Assert.Contains("OAuth access token renewed", run.Log);
            }
        }

        [Fact]
        public void AnExpiredTokenIsRenewedBeforeTheCall()
        {
            // Tokens are renewed 60 seconds early: this one is reused for one second only.
            using (TestRun run = new TestRun(61))
            {
                run.Run("");
                OAuthTokenProvider provider = new OAuthTokenProvider("http", run.ServiceUrl, "datamanager", "stand-in-secret");
                string first = provider.GetAccessToken();
                // While the token is still usable, the provider returns the same token without a
                // new request.
                Assert.Equal(first, provider.GetAccessToken());
                // After just over a second, the token has entered the 60-second early-renewal
                // window, so the next call must take a new one.
                Thread.Sleep(1100);

                Assert.NotNull(RESTAPIUtil.Query("http", run.ServiceUrl, provider, "Account", "SELECT Id FROM Account LIMIT 1 OFFSET 0"));
                Assert.NotEqual(first, provider.GetAccessToken());
                Assert.Contains("OAuth access token renewed", run.Log);
            }
        }
    }
}
