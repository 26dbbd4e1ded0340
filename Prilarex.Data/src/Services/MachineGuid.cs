using Microsoft.Win32;
using System.Security;

namespace Prilarex.Data.Services;

/// <summary>Windows' own address for this Windows install: a random string generated when Windows was
/// set up, stored under <c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>. It changes when a PC is
/// re-imaged, not when its network name (<c>Environment.MachineName</c>) is renamed.</summary>
public static class MachineGuid
{
    /// Null where the key is unreadable or the OS is not Windows.
    public static string? Read()
    {
        // The registry lookup below exists only on Windows, so any other OS answers null before
        // touching it.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Opened from the 64-bit base key so that a 32-bit process reads the same MachineGuid
            // value that a 64-bit process would.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // RegistryView.Registry64, not the default: a 32-bit process on a 64-bit Windows would otherwise read the
            // WOW6432Node view of the registry, whose Cryptography key has no MachineGuid.
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }
}
