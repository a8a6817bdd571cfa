using System.Security.Cryptography;
using System.Text;

namespace LandeVio.Launcher.WinUI;

/// <summary>
/// The SHA-256 hex fingerprint of this Windows installation (its MachineGuid), sent beside the
/// device id. The device id lives in a file that a reinstall removes; the fingerprint is derived
/// again the same way, so the server recognises a reinstall on the same PC and it takes no new
/// device slot.
/// </summary>
public static class MachineFingerprint
{
    public static string GetOrCreate()
    {
        // Without a MachineGuid (not Windows, or the key unreadable) the computer name stands in.
        var machineGuid = OperatingSystem.IsWindows()
            ? Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
            : null;
        var source = "LANDEVIO|" + (string.IsNullOrWhiteSpace(machineGuid) ? Environment.MachineName : machineGuid.Trim());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
    }
}
