using System.Text.Json.Serialization;

namespace DaltaNex.Services.Licensing;

/// <summary>
/// The persisted licensing state for this device: the user-entered key, the device secret,
/// the offline-grace token and the fallback device id. Stored as <c>license.json</c> in the
/// app data folder.
/// </summary>
public sealed class LicenseState
{
    /// <summary>The licence key, DPAPI(CurrentUser)-protected, base64. Null when no key here.</summary>
    [JsonPropertyName("key_p")] public string? KeyProtected { get; set; }

    /// <summary>The device secret, protected like the key.</summary>
    [JsonPropertyName("secret_p")] public string? SecretProtected { get; set; }

    /// <summary>Only set when <see cref="DeviceIdentity.DeviceId"/> had to fall back to a random id
    /// (no readable MachineGuid).</summary>
    [JsonPropertyName("device_id")] public string? FallbackDeviceId { get; set; }

    /// <summary>The grace token, HMAC-sealed with the device secret and DPAPI-protected, base64.</summary>
    [JsonPropertyName("grace_p")] public string? GraceProtected { get; set; }

    /// <summary>
    /// Kept as a string so a bad value in the file can't make the whole file fail to load.
    /// </summary>
    [JsonPropertyName("cooldown_until")] public string? CooldownUntil { get; set; }

    /// <summary>The server's last reason code for this licence.</summary>
    [JsonPropertyName("last_reason")] public string? LastKeyReason { get; set; }

    /// <summary>The key of an earlier subscription this PC replaced, protected like the key.</summary>
    [JsonPropertyName("prev_key_p")] public string? PrevSubKeyProtected { get; set; }

    /// <summary>Which plan <see cref="PrevSubKeyProtected"/> was.</summary>
    [JsonPropertyName("prev_plan")] public string? PrevSubPlan { get; set; }

    /// <summary>
    /// Renaming any JSON name here makes existing files load with that field empty.
    /// </summary>
    [JsonPropertyName("released")] public bool Released { get; set; }
}
