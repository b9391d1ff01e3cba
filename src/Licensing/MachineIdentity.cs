using System.Security.Cryptography;
using Microsoft.Win32;

namespace LfExport.Licensing;

/// <summary>
/// A code computed from the machine's OS id, so a license file written for one machine does
/// not start on another. It is a guard against copying a licensed file onto an unlicensed
/// seat, not DRM: the id is only stable while the machine keeps its OS identity, and on a
/// Windows VM it changes when the VM is rebuilt. A seat change is therefore a new license file
/// from LorroTro (the operator prints the id from the status command), not an error.
/// </summary>
/// <remarks>
/// The raw OS id is only ever hashed (with a domain separator); it is never logged or shown.
/// </remarks>
public static class MachineIdentity
{
    private static readonly Lazy<string> Cached = new(Compute);

    /// <summary>The 20-hex-digit code for display, e.g. "3F9A-0C12-77B4-99E1-2B08".</summary>
    public static string Get() => Cached.Value;

    private static string Compute()
    {
        // Trimmed and lower-cased so the same OS id with different case or a trailing newline
        // gives the same code.
        var raw = ReadRaw().Trim().ToLowerInvariant();
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("LorroTro.LfExport.Machine|" + raw));
        var hex = Convert.ToHexString(bytes, 0, 10); // 20 hex chars (80 bits of guard), not for keys
        // Example: "3F9A0C1277B499E12B08" becomes "3F9A-0C12-77B4-99E1-2B08" (upper case, as
        // ToHexString returns it).
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }

    private static string ReadRaw()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same value as
                // a 64-bit one.
                using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var subKey = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (subKey?.GetValue("MachineGuid") is string guid && !string.IsNullOrWhiteSpace(guid))
                {
                    return guid;
                }
            }
            else
            {
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        var id = File.ReadAllText(path).Trim();
                        if (id.Length > 0)
                        {
                            return id;
                        }
                    }
                }
            }
        }
        catch
        {
            // Fall through: a weaker identity is still a usable guard.
        }
        // Used when no OS id can be read or reading throws; this code changes if the machine is
        // renamed.
        return Environment.MachineName;
    }
}
