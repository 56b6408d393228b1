using System.Net;
using Reliquary.Core;
using Xunit;

namespace Reliquary.Tests;

[Collection(ServerFixture.Name)]
public sealed class AccountApiTests(ServerFixture f)
{
    [Fact]
    public async Task Login_register_and_me_go_through_tokens()
    {
        using var c = f.Client(f.Token);
        Assert.Equal(ServerFixture.Login, (await c.MeAsync()).Login);

        var token = await f.NewUserAsync("bob");
        using var bob = f.Client(token);
        Assert.Equal("bob", (await bob.MeAsync()).Login);

        using var anon = f.Client(null);
        var used = await Assert.ThrowsAsync<ApiException>(() => anon.RegisterAsync("INVITE1", "carol", "c@localhost", "long-password"));
        Assert.Equal("bad_invite", used.Code);
        var unknown = await Assert.ThrowsAsync<ApiException>(() => anon.RegisterAsync("NO-SUCH", "carol", "c@localhost", "long-password"));
        Assert.Equal("bad_invite", unknown.Code);
        var login = await Assert.ThrowsAsync<ApiException>(() => f.RegisterWithNewInviteAsync("bob", "long-password"));
        Assert.Equal(HttpStatusCode.Conflict, login.Status);
        var weak = await Assert.ThrowsAsync<ApiException>(() => f.RegisterWithNewInviteAsync("erin", "short"));
        Assert.Equal("weak_password", weak.Code);
    }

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
