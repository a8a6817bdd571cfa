using System.Text.Json;
using LandeVio.App.WinUI;
using LandeVio.Application.Billing;
using LandeVio.Application.Security;
using LandeVio.Domain;

namespace LandeVio.App.Tests;

/// <summary>The start: the licence decision on the launcher's cache, and what each role may open.</summary>
public sealed class ShellTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(30, 7, true, false)]
    [InlineData(-2, 7, true, true)]
    [InlineData(30, -5, true, true)]
    [InlineData(-6, 7, false, false)]
    public void LicenceIsUsableWhileBothExpiriesAreAheadThenThroughTheGrace(int validDays, int offlineDays, bool allowed, bool inGrace)
    {
        var license = new CachedLicense(Guid.NewGuid(), Guid.NewGuid(), Now.AddDays(validDays), Now.AddDays(offlineDays));

        var decision = LicenseGate.Decide(license, Now);

        Assert.Equal(allowed, decision.Allowed);
        Assert.Equal(inGrace, decision.GraceUntilUtc is not null);
        if (inGrace) Assert.Equal(Now.AddDays(Math.Min(validDays, offlineDays)) + LicenseOfflineGracePolicy.Grace, decision.GraceUntilUtc);
    }

    [Fact]
    public void LicenceReadsTheLaunchersCacheAndRefusesWhenItIsMissingOrDamaged()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        try
        {
            Assert.False(LicenseGate.Decide(LicenseGate.Read(path), Now).Allowed);
            // The launcher writes its CachedLicense with the web JSON defaults.
            var storeId = Guid.NewGuid();
            File.WriteAllText(path, JsonSerializer.Serialize(
                new { BusinessId = Guid.NewGuid(), StoreId = storeId, Token = "t", ValidUntilUtc = Now.AddDays(3), OfflineValidUntilUtc = Now.AddDays(1), SavedAtUtc = Now },
                new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            var decision = LicenseGate.Decide(LicenseGate.Read(path), Now);
            Assert.True(decision.Allowed);
            Assert.Equal(storeId, decision.License!.StoreId);
            File.WriteAllText(path, "{ damaged");
            Assert.False(LicenseGate.Decide(LicenseGate.Read(path), Now).Allowed);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData(UserRole.Cashier, false, true, false)]
    [InlineData(UserRole.Warehouse, true, false, false)]
    [InlineData(UserRole.Manager, true, true, false)]
    [InlineData(UserRole.Owner, true, true, true)]
    public void RolesOpenTheirModulesAndChangeStockTheirWay(UserRole role, bool direct, bool throughSale, bool settings)
    {
        Assert.Equal(direct, RoleAccess.CanEditInventoryDirectly(role));
        Assert.Equal(throughSale, RoleAccess.CanChangeInventoryThroughTransaction(role));
        Assert.Equal(settings, RoleAccess.VisibleModules(role).Contains(AppModule.Settings));
    }
}
