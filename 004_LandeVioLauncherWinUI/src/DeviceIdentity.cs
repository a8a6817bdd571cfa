namespace LandeVio.Launcher.WinUI;

public static class DeviceIdentity
{
    private static readonly string PathValue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "device-id.txt");
    public static string GetOrCreate()
    {
        // Trim drops surrounding whitespace or a trailing newline, so an edited file still gives
        // the same ID.
        if (File.Exists(PathValue)) return File.ReadAllText(PathValue).Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
        // 16 random bytes become 32 lowercase hex characters, so the ID is always "win-" plus 32
        // characters, 36 in total. The file is written once, and every later call returns the
        // stored value.
        var value = "win-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        File.WriteAllText(PathValue, value);
        return value;
    }
}
