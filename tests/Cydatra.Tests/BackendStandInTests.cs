using System;
using Cydatra.App;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    /// <summary>
    /// The account clients against the stand-in backend: the built-in base address stays as it is,
    /// ApiHttp.BaseOverride sends every call to the stand-in.
    /// </summary>
    public class BackendStandInTests
    {
        [Fact]
        public void RegisterVerifyAndSignInThroughTheOverride()
        {
            using (var standIn = new StandIn())
            {
                // The built-in address is passed as the program passes it; reaching the local
                // backend must come from ApiHttp.BaseOverride alone.
                var auth = new AuthApi(AppSettings.ClientApiBaseUrl, Guid.NewGuid().ToString(), AppSettings.AppTag, 10000);
                // The port makes the address differ between runs.
                string email = "user" + standIn.Port + "@mail.ru";
                auth.Register(null, email, "correct-horse-9");
                AccountState verified = auth.VerifyEmail(standIn.ReadCode(email));
                AccountState signedIn = auth.Login(email, "correct-horse-9", "test-pc", "Windows 10", AppSettings.AppVersion);

                Assert.False(string.IsNullOrEmpty(verified.ClientToken));
                Assert.Equal(verified.AccountId, signedIn.AccountId);
                // The subscription address must be built on the base the calls went to.
                Assert.StartsWith(standIn.BaseUrl + "/sub/", signedIn.SubUrl);
                // A wrong password surfaces as ApiException carrying the HTTP status, here 401.
                var wrong = Assert.Throws<ApiException>(() => auth.Login(email, "wrong-password", "test-pc", "Windows 10", AppSettings.AppVersion));
                Assert.Equal(401, wrong.StatusCode);
            }
        }
    }
}
