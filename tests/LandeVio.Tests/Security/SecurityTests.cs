using System.Security.Cryptography;
using System.Text;
using LandeVio.Application.Security;
using LandeVio.Domain;

namespace LandeVio.Tests.Security;

public sealed class SecurityTests
{
    private static string Pbkdf2(string password, int iterations)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2$v1${iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    [Fact]
    public void PasswordHasher_hashes_with_a_fresh_salt_and_verifies()
    {
        var hash = PasswordHasher.Hash("секрет 1");

        Assert.StartsWith("pbkdf2$v1$210000$", hash);
        Assert.NotEqual(hash, PasswordHasher.Hash("секрет 1"));
        Assert.True(PasswordHasher.Verify("секрет 1", hash));
        Assert.False(PasswordHasher.Verify("секрет 2", hash));
        Assert.False(PasswordHasher.NeedsRehash(hash));
    }

    [Fact]
    public void PasswordHasher_still_verifies_older_hashes_and_asks_to_rehash_them()
    {
        var legacy = "sha256:abc:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("abc:1234")));
        var weak = Pbkdf2("1234", 1000);

        Assert.Equal((true, true), (PasswordHasher.Verify("1234", legacy), PasswordHasher.NeedsRehash(legacy)));
        Assert.False(PasswordHasher.Verify("1234", legacy.ToLowerInvariant()));
        Assert.Equal((true, true), (PasswordHasher.Verify("1234", weak), PasswordHasher.NeedsRehash(weak)));
    }

    [Theory]
    [InlineData("")]
    [InlineData("pbkdf2$v1$9000000$c2FsdA==$aGFzaA==")]
    [InlineData("pbkdf2$v1$1000$$aGFzaA==")]
    [InlineData("pbkdf2$v2$1000$c2FsdA==$aGFzaA==")]
    [InlineData("md5:abc:def")]
    public void PasswordHasher_refuses_malformed_or_costly_stored_hashes(string stored)
    {
        Assert.False(PasswordHasher.Verify("1234", stored));
        Assert.True(PasswordHasher.NeedsRehash(stored));
    }

    [Theory]
    [InlineData(UserRole.Cashier, false, true, null, "CashierPos")]
    [InlineData(UserRole.Delivery, false, false, "CashierPos", "Owner")]
    [InlineData(UserRole.Owner, true, true, "cashierpos", "CashierPos")]
    [InlineData(UserRole.Manager, true, true, null, "Owner")]
    public void LoginRules_decide_which_client_a_role_may_open(UserRole role, bool erp, bool pos, string? preferred, string mode)
    {
        Assert.Equal(erp, LoginRules.ErpLoginRefusal(role) is null);
        Assert.Equal((pos, pos), (LoginRules.PosLoginRefusal(role) is null, LoginRules.CanOperatePos(role)));
        Assert.Equal(mode, LoginRules.MobileMode(role, preferred));
    }

    [Theory]
    [InlineData(false, "same", LauncherAccessDecision.Unauthenticated)]
    [InlineData(true, null, LauncherAccessDecision.Forbidden)]
    [InlineData(true, "00000000-0000-0000-0000-000000000000", LauncherAccessDecision.Forbidden)]
    [InlineData(true, "other", LauncherAccessDecision.Forbidden)]
    [InlineData(true, "same", LauncherAccessDecision.Allowed)]
    public void LauncherAccessPolicy_opens_only_the_callers_own_business(bool authenticated, string? claim, LauncherAccessDecision expected)
    {
        var business = Guid.NewGuid();
        var value = claim switch { "same" => business.ToString(), "other" => Guid.NewGuid().ToString(), _ => claim };

        Assert.Equal(expected, LauncherAccessPolicy.Evaluate(authenticated, value, business));
    }

    [Theory]
    [InlineData(null, false)]
    [InlineData("                         ", false)]
    [InlineData("short-secret", false)]
    [InlineData("a-long-enough-secret", true)]
    public void BootstrapAdminPolicy_needs_a_secret_of_twenty_characters(string? password, bool allowed)
    {
        Assert.Equal(allowed, BootstrapAdminPolicy.CanCreate(password));
    }
}
