/*
 * Checks against the shared server fixture that a client with no token, a malformed token or a
 * wrong login password gets an ApiException flagged Unauthenticated, and that the malformed-token
 * error carries the code "unauthenticated".
 */
using Reliquary.Core;
using Xunit;

namespace Reliquary.Tests;

[Collection(ServerFixture.Name)]
public sealed class AccountApiTests(ServerFixture f)
{
    [Fact]
    public async Task No_or_bad_token_and_bad_password_are_unauthenticated()
    {
        using var anon = f.Client(null);
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => anon.MeAsync())).Unauthenticated);
        using var bad = f.Client("rlq_not-a-token");
        var e = await Assert.ThrowsAsync<ApiException>(() => bad.ReposAsync());
        Assert.True(e.Unauthenticated);
        Assert.Equal("unauthenticated", e.Code);
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => anon.LoginTokenAsync(ServerFixture.Login, "wrong-password"))).Unauthenticated);
    }
}
