using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using LandeVio.Application.Billing;
using LandeVio.Domain.Billing;
using LandeVio.Launcher.WinUI;

namespace LandeVio.Launcher.Tests;

internal static class TestDataFolder
{
    /// <summary>
    /// The launcher keeps its files under LocalApplicationData; on Linux that follows
    /// XDG_DATA_HOME, so the tests keep theirs in a fresh temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Redirect()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("landevio-launcher-").FullName);
}

public sealed class LauncherLogicTests
{
    [Theory]
    [InlineData(10, 20, true, false)]
    [InlineData(-2, 20, true, true)]
    [InlineData(20, -5, true, true)]
    [InlineData(20, -6, false, false)]
    [InlineData(-6, 20, false, false)]
    public void CachedLicenceOpensTheAppUntilTheOfflineGraceFromItsEarlierExpiryEnds(int validDays, int offlineDays, bool usable, bool withinGrace)
    {
        var now = DateTimeOffset.UtcNow;
        var cache = new LicenseCache();
        cache.Save(new CachedLicense(Guid.NewGuid(), Guid.NewGuid(), "token", now.AddDays(validDays), now.AddDays(offlineDays), now));

        var license = MainWindow.SelectUsableLicense(cache.Load(), now, out var grace);

        Assert.Equal(usable, license is not null);
        Assert.Equal(withinGrace, grace);
    }

    [Fact]
    public void NoCachedLicenceOpensNothing()
    {
        Assert.Null(MainWindow.SelectUsableLicense(null, DateTimeOffset.UtcNow, out var grace));
        Assert.False(grace);
    }

    [Theory]
    [InlineData(BillingInterval.Annual, "1,499.00 TJS / год")]
    [InlineData(BillingInterval.Monthly, "1,499.00 TJS / месяц")]
    public void PlanChoiceShowsTheServersPlanWithItsInterval(BillingInterval interval, string priceLabel)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var id = Guid.NewGuid();

        Assert.Equal(new PlanChoice(id, "pro", "Pro", priceLabel), PlanChoice.From(new PlanDto(id, "pro", "Pro", interval, 1499m, "TJS", true)));
    }

    [Theory]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.0.0", "1.0.0.1", false)]
    [InlineData("2.0.0", "dev", true)]
    [InlineData("beta", "1.0.0", false)]
    public void UpdateIsNewerOnlyWhenItsNormalisedVersionIs(string candidate, string current, bool newer)
        => Assert.Equal(newer, MainWindow.IsNewerVersion(candidate, current));

    [Theory]
    [InlineData("v2.4.1-beta", "2.4.1")]
    [InlineData("release", "0.0.0")]
    public void ReleaseVersionIsTheFirstDottedNumber(string raw, string display)
        => Assert.Equal(display, MainWindow.DisplayVersion(new AppReleaseDto(raw, "store-win", "https://updates.example/p.zip", "", "", false, DateTimeOffset.UtcNow)));

    [Theory]
    [InlineData("https://updates.example/LANDEVIO-1.2.zip", "https://updates.example/LANDEVIO-1.2.zip.sig")]
    [InlineData("https://updates.example/download?fileName=LANDEVIO.zip&t=1", "https://updates.example/download.sig?fileName=LANDEVIO.zip&t=1")]
    public void SignatureIsFetchedBesideThePackageBeforeItsQuery(string downloadUrl, string signatureUrl)
        => Assert.Equal(signatureUrl, MainWindow.BuildSignatureUrl(downloadUrl));

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void UpdateSignatureHoldsOnlyForTheSignedPackageHash(bool tampered, bool valid)
    {
        using var releaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.GetDirectoryName(ReleaseSignatureVerifier.PublicKeyPath)!);
        File.WriteAllText(ReleaseSignatureVerifier.PublicKeyPath, releaseKey.ExportSubjectPublicKeyInfoPem());
        var sha256 = SHA256.HashData("LANDEVIO package"u8);
        var signature = Convert.ToBase64String(releaseKey.SignHash(sha256, DSASignatureFormat.Rfc3279DerSequence));
        if (tampered)
            sha256[0] ^= 1;

        Assert.Equal(valid, ReleaseSignatureVerifier.Verify(sha256, signature));
    }

    [Fact]
    public void MachineFingerprintIsTheSameSha256HexOnEveryCall()
    {
        var fingerprint = MachineFingerprint.GetOrCreate();

        Assert.Matches("^[0-9a-f]{64}$", fingerprint);
        Assert.Equal(fingerprint, MachineFingerprint.GetOrCreate());
    }
}
