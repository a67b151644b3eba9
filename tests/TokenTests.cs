/*
 * Checks how the program obtains, stores, reuses and renews its token in token.json against the
 * local Fortnox API. With a client id, credentials trades a typed authorization code for tokens,
 * and later runs renew them once they expire. With an empty client id, the older scheme generates
 * a token and replaces one the API refuses. The runs import an order that only sets allowImport to
 * false.
 */
using System;
using System.IO;
using Xunit;

namespace Selletec.ErpLink.Fortnox.Tests
{
    public class TokenTests : StandInTest
    {
        private const string SkippedOrder = "skipped.json";

        public TokenTests()
        {
            File.WriteAllText(SkippedOrder, "{ \"flags\": { \"allowImport\": false } }");
        }

        [Fact]
        public void CredentialsStoresTheTokensForTheTypedCode()
        {
            WriteSettings("client");

            // The authorization code is passed as console input, which the credentials prompt
            // reads.
            Assert.Equal(0, Run(ObtainAuthorizationCode(), "credentials"));

            // The printed authorization link must carry the configured client id.
            Assert.Contains("oauth-v1/auth?client_id=client", Output.ToString());
            TokenContainer token = ReadToken();
            Assert.NotNull(token.AccessToken);
            Assert.NotNull(token.RefreshToken);
            Assert.True(token.AccessTokenExpiration > DateTime.Now);
        }

        [Fact]
        public void CredentialsWithAWrongOrEmptyCodeFailsAndStoresNoToken()
        {
            WriteSettings("client");

            Assert.Equal(1, Run("wrong", "credentials"));
            Assert.Contains("Authentication failed.", Output.ToString());
            Assert.Equal(1, Run("", "credentials"));
            Assert.Contains("ArgumentNullException", Output.ToString());
            // After the failed exchanges, token.json holds no access token.
            Assert.Null(ReadToken().AccessToken);
        }

        [Fact]
        public void OAuth2TokenIsUsedUntilItExpiresThenRenewed()
        {
            WriteSettings("client");
            Run(ObtainAuthorizationCode(), "credentials");
            string stored = File.ReadAllText("token.json");

            Assert.Equal(0, Run("", "import", SkippedOrder));
            // An unexpired token is reused, so token.json stays unchanged.
            Assert.Equal(stored, File.ReadAllText("token.json"));

            TokenContainer expired = ReadToken();
            // Replaces the stored expiration, written in the "s" format, with a past time so the
            // next run must renew; both tokens then change.
            File.WriteAllText("token.json", stored.Replace(expired.AccessTokenExpiration.Value.ToString("s"), "2020-01-01T00:00:00"));
            Assert.Equal(0, Run("", "import", SkippedOrder));
            TokenContainer renewed = ReadToken();
            Assert.NotEqual(expired.AccessToken, renewed.AccessToken);
            Assert.NotEqual(expired.RefreshToken, renewed.RefreshToken);
            Assert.True(renewed.AccessTokenExpiration > DateTime.Now);
        }

        [Fact]
        public void PlaceholderRefreshTokenOfAFirstStartFails()
        {
            WriteSettings("client");

            // Without a prior credentials run, token.json keeps its placeholder refresh token, the
            // renewal fails and the run exits with 1.
            Assert.Equal(1, Run("", "import", SkippedOrder));
            Assert.Contains("Authentication failed.", Output.ToString());
            Assert.Equal("set valid refresh token", ReadToken().RefreshToken);
        }

        [Fact]
        public void OlderSchemeGeneratesAToken_KeepsAValidOne_ReplacesARefusedOne()
        {
            WriteSettings("");

            Assert.Equal(0, Run("", "import", SkippedOrder));
            string generated = ReadToken().AccessToken;
            Assert.NotNull(generated);
            Assert.Equal(0, Run("", "import", SkippedOrder));
            Assert.Equal(generated, ReadToken().AccessToken);

            // A token that the API refuses is replaced, and the replacement is logged.
            File.WriteAllText("token.json", "{ \"accessToken\": \"stale\" }");
            Assert.Equal(0, Run("", "import", SkippedOrder));
            Assert.NotEqual("stale", ReadToken().AccessToken);
            Assert.Contains("Founded token is not valid.", Output.ToString());
        }
    }
}
