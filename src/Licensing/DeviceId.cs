using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NorriTo.Licensing;

/// <summary>
/// Stable, non-reversible per-machine identifier: <c>hex(SHA256("NorriTo.device.v1:" + MachineGuid))</c>.
/// Reads <c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c> (64-bit view) and falls back to the machine name
/// when the GUID can't be read.
/// </summary>
public static class DeviceId
{
    private const string Salt = "NorriTo.device.v1";

    public static string FromMachineGuid(string machineGuid)
    {
        // Normalising first keeps the id stable across case or whitespace differences in the
        // stored GUID.
        var normalized = machineGuid.Trim().ToLowerInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{Salt}:{normalized}"));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string Get()
    {
        string? guid = null;
        try
        {
            // The 64-bit view is forced so a 32-bit process reads the same key as a 64-bit one
            // instead of the redirected node.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // fall through to the fallback identifier below
        }

        // The prefix keeps a fallback from colliding with a real GUID; the id then changes if the
        // machine is renamed.
        if (string.IsNullOrWhiteSpace(guid))
        {
            guid = "fallback:" + Environment.MachineName;
        }

        return FromMachineGuid(guid);
    }
}
