using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DaltaNex.Services.Licensing;

/// <summary>
/// A stable identifier for THIS device, derived from the OS-assigned random
/// MachineGuid (Registry HKLM\SOFTWARE\Microsoft\Cryptography).
/// Prefixed "sd1:"; the random fallback id is prefixed "r1:".
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Filled on first read and reused for the rest of the process, so the registry and the licence
    /// file are read at most once per run.
    /// </summary>
    private static string? _cached;

    /// <summary>Stable per machine. Falls back to a random id persisted in the licence state
    /// if the MachineGuid is unavailable.</summary>
    public static string DeviceId
    {
        get
        {
            if (_cached is not null) return _cached;
            var guid = ReadMachineGuid();
            // The id is the first 32 hex characters of SHA-256 over "tsd:" plus the MachineGuid,
            // so the raw GUID never leaves this class and the same machine always yields the same
            // value.
            if (guid is not null) return _cached = "sd1:" + Hex32("tsd:" + guid);
            var state = LicenseStore.Load();
            // A fallback id is generated once and written to the licence file, so later runs reuse
            // it instead of presenting a new device each time.
            if (string.IsNullOrEmpty(state.FallbackDeviceId))
            {
                state.FallbackDeviceId = "r1:" +
                    Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                LicenseStore.Save(state);
            }
            // If the save failed, the random id lives only in this process's cache and a later run
            // will generate another one.
            return _cached = state.FallbackDeviceId!;
        }
    }

    /// <summary>The PC's computer name (e.g. DESKTOP-x7a2fg). Falls back to a neutral label
    /// if the name can't be read (never throws).</summary>
    public static string DeviceLabel
    {
        get
        {
            try
            {
                var name = Environment.MachineName;
                // An empty machine name is treated like an unreadable one.
                return name is { Length: > 0 } ? name : "this PC";
            }
            catch
            {
                return "this PC";
            }
        }
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process still reads the same
            // MachineGuid as a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid") as string;
            // Values shorter than 8 characters are rejected and the id falls back to a random one.
            return guid is not null && guid.Length >= 8 ? guid.Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    private static string Hex32(string s)
    {
        var b = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        // 32 hex characters keep 128 bits of the 256-bit hash.
        return Convert.ToHexString(b)[..32].ToLowerInvariant();
    }
}
