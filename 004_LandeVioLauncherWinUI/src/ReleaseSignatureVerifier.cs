using System.Security.Cryptography;

namespace LandeVio.Launcher.WinUI;

/// <summary>
/// Checks an update package's ECDSA signature (base64, DER or raw r|s) over the SHA-256 of the
/// file against the release key's public half, Assets\update-signing-key.pem beside the launcher.
/// Without that file every package is refused.
/// </summary>
public static class ReleaseSignatureVerifier
{
    public static string PublicKeyPath => Path.Combine(AppContext.BaseDirectory, "Assets", "update-signing-key.pem");

    public static bool Verify(byte[] sha256, string signature)
    {
        if (!File.Exists(PublicKeyPath))
            throw new FileNotFoundException("Ключ подписи обновлений не найден.", PublicKeyPath);

        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(PublicKeyPath));
        var bytes = Convert.FromBase64String(signature);
        return key.VerifyHash(sha256, bytes, DSASignatureFormat.Rfc3279DerSequence)
               || key.VerifyHash(sha256, bytes, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
