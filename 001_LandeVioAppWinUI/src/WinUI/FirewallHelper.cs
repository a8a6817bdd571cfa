using System.Diagnostics;

namespace LandeVio.App.WinUI;

/// <summary>
/// The Windows firewall rule that lets phones reach the scanner bridge: TCP 51337 and UDP 51338
/// inbound, both under one rule name, set up through netsh.
/// </summary>
internal static class FirewallHelper
{
    private const string RuleName = "LANDEVIO Scanner";

    private static readonly string[] AddRuleArguments =
    {
        $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport=51337",
        $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=UDP localport=51338"
    };

    private static string MarkerPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "firewall-provisioned.txt");

    /// <summary>
    /// True once the rule has been seen in place on this computer; that is remembered, so later
    /// starts skip the netsh checks.
    /// </summary>
    public static async Task<bool> EnsureProvisionedOnceAsync()
    {
        if (File.Exists(MarkerPath)) return true;
        if (!RuleExists()) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
        await File.WriteAllTextAsync(MarkerPath, DateTimeOffset.UtcNow.ToString("O"));
        return true;
    }

    public static bool RuleExists() => RunNetsh($"advfirewall firewall show rule name=\"{RuleName}\"") == 0;

    /// <summary>Adds the rule without asking; this works only when the till runs as administrator.</summary>
    public static bool TryAddRuleSilently() => AddRuleArguments.All(arguments => RunNetsh(arguments) == 0);

    /// <summary>Adds the rule through the Windows elevation prompt; false when it is refused.</summary>
    public static async Task<bool> AddRuleElevatedAsync()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + string.Join(" && ", AddRuleArguments.Select(arguments => "netsh " + arguments)),
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process is null) return false;
            await process.WaitForExitAsync();
            return process.ExitCode == 0 && await EnsureProvisionedOnceAsync();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static int RunNetsh(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        if (process is null) return -1;
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        return process.WaitForExit(10_000) ? process.ExitCode : -1;
    }
}
