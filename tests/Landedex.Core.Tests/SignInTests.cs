/*
 * Checks the sign-in path of LedgerApi against a FakeLedger that answers scripted requests and
 * records what it is sent. A plain sign-in must post the credentials and keep a session built from
 * the answer. A second-factor challenge must leave no session until the code is sent. A refused
 * password must surface as one fixed message.
 */
using System.Net;
using System.Text.Json;

namespace Landedex.Core.Tests;

/// <summary>The sign-in job: a session, a second factor, a wrong password.</summary>
public class SignInTests
{
    [Fact]
    public async Task SignInKeepsTheSessionTheLedgerAnswersAndCarriesItsToken()
    {
        // Only the client read is scripted here. SignedInAsync signs in with the permission it is
        // given, and the posted body read back below shows the credentials it uses.
        var ledger = new FakeLedger().On("GET", "clients/7", """{"id":7}""");
        var api = await ledger.SignedInAsync("READ_CLIENT");

        var sent = ledger.Request("POST", "authentication");
        using var body = JsonDocument.Parse(sent.Body);
        Assert.Equal("ann@example.test", body.RootElement.GetProperty("username").GetString());
        Assert.Equal("secret", body.RootElement.GetProperty("password").GetString());
        var session = api.Session!;
        Assert.Equal("Ann Okello", session.DisplayName);
        Assert.Equal("Head Office", session.OfficeName);
        Assert.True(session.Can("READ_CLIENT"));
        Assert.False(session.Can("CREATE_CLIENT"));
        Assert.Equal(["Admin"], session.Roles);

        await api.GetAsync("clients/7");
        // Calls must hold only this read, so the sign-in post is expected to stay out of it and is
        // fetched through Request instead.
        Assert.Equal("clients/7", ledger.Calls.Single().Path);
    }

    [Fact]
    public async Task ASecondFactorChallengeIsFinishedWithTheCode()
    {
        var ledger = new FakeLedger()
            .On("POST", "authentication", """{"twoFactorRequired":true,"challengeToken":"c1"}""")
            .On("POST", "authentication/totp", """
                {"accessToken":"t2","firstname":"Ann","lastname":"Okello","officeName":"Head Office",
                 "permissions":["ALL_FUNCTIONS"],"roles":[],"recoveryCodes":["r-1","","r-2"]}
                """);
        var api = new LedgerApi(new HttpClient(ledger), FakeLedger.Root);

        var challenge = await Assert.ThrowsAsync<TwoFactorRequiredException>(() => api.SignInAsync("ann@example.test", "secret"));
        Assert.Null(api.Session);
        // The challenge token from the exception is passed back with the code. The empty recovery
        // code in the answer is expected to be dropped, leaving r-1 and r-2.
        var (session, codes) = await api.SignInWithCodeAsync("ann@example.test", challenge.ChallengeToken, "123456", null);

        using var body = JsonDocument.Parse(ledger.Request("POST", "authentication/totp").Body);
        Assert.Equal("c1", body.RootElement.GetProperty("challengeToken").GetString());
        Assert.Equal("123456", body.RootElement.GetProperty("code").GetString());
        Assert.Equal("t2", session.AuthKey);
        Assert.Same(session, api.Session);
        Assert.Equal(["r-1", "r-2"], codes);
    }

    [Fact]
    public async Task AWrongPasswordGivesOneFixedMessage()
    {
        var ledger = new FakeLedger().On("POST", "authentication",
            """{"defaultUserMessage":"No user with that name"}""", HttpStatusCode.Unauthorized);
        var api = new LedgerApi(new HttpClient(ledger), FakeLedger.Root);

        var error = await Assert.ThrowsAsync<ApiException>(() => api.SignInAsync("ann@example.test", "wrong"));

        // The server's own text about the user is not shown; the fixed message is expected in its
        // place.
        Assert.Equal("The email or password is wrong.", error.Message);
        Assert.Null(api.Session);
    }
}
