/*
 * Checks the local credential store. Emails are trimmed and matched without case, a second save
 * replaces the password, and role changes take effect. Verification refuses a wrong password and
 * suspended or removed accounts, and reactivation restores access.
 */
using Xunit;

namespace BrariTor.Tests;

public class LocalCredentialStoreTests
{
    [Fact]
    public async Task AcceptedCredentialsSignInOffline()
    {
        await LocalCredentialStore.SaveAsync("Offline@Site.test", "operator", "first");
        await LocalCredentialStore.SaveAsync("offline@site.test", "operator", "second");
        await LocalCredentialStore.SetRoleAsync("OFFLINE@site.test", "owner");

        // The leading space and mixed case still reach the entry saved last, which holds the
        // password "second" and the owner role.
        var credential = await LocalCredentialStore.VerifyAsync(" offline@SITE.test", "second");

        Assert.Equal(new LocalCredentialStore.LocalCredential("offline@site.test", "owner"), credential);
        // Two saves with different letter case leave a single active user, stored in lowercase.
        Assert.Single(await LocalCredentialStore.ActiveUsersAsync(), user => user.Email == "offline@site.test");
    }

    [Fact]
    public async Task WrongPasswordSuspendedOrRemovedAccountIsRefused()
    {
        await LocalCredentialStore.SaveAsync("suspended@site.test", "operator", "secret");

        Assert.Null(await LocalCredentialStore.VerifyAsync("suspended@site.test", "first"));
        await LocalCredentialStore.SetActiveAsync("suspended@site.test", false);
        Assert.Null(await LocalCredentialStore.VerifyAsync("suspended@site.test", "secret"));
        Assert.DoesNotContain(await LocalCredentialStore.ActiveUsersAsync(), user => user.Email == "suspended@site.test");
        await LocalCredentialStore.SetActiveAsync("suspended@site.test", true);
        Assert.NotNull(await LocalCredentialStore.VerifyAsync("suspended@site.test", "secret"));
        await LocalCredentialStore.RemoveAsync("Suspended@site.test");
        Assert.Null(await LocalCredentialStore.VerifyAsync("suspended@site.test", "secret"));
    }
}
