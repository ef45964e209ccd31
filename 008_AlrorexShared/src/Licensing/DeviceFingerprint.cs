/*
 * Derives a per-device identifier. It joins a fixed prefix, the Windows MachineGuid and the OS and
 * process architecture facts with '|', then SHA-256 hashes that string to lowercase hex. When not
 * on Windows, or when the GUID is missing, a placeholder takes the GUID's place. The machine name
 * is returned separately as a display label.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Alrorex.Shared.Licensing;

/// <summary>
/// Stable, non-reversible device fingerprint. Windows MachineGuid is hashed
/// together with architecture facts, so the identifier never leaves the device raw.
/// </summary>
public sealed record DeviceFingerprint(string Hash, int Version, string DisplayName)
{
    public const int CurrentVersion = 1;

    public static DeviceFingerprint Read()
    {
        var hardwareIdentity = "unavailable";
        if (OperatingSystem.IsWindows())
        {
            using var cryptography = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value keeps the placeholder, and the hash then depends
            // only on the architecture facts.
            hardwareIdentity = cryptography?.GetValue("MachineGuid") as string ?? hardwareIdentity;
        }

        // Trimming and upper-casing the GUID keeps the hash stable across case or whitespace
        // differences; changing the prefix, order or any part yields a different hash for every
        // device, and CurrentVersion labels this layout.
        var raw = string.Join('|',
            "alrorex-hwid-v1",
            hardwareIdentity.Trim().ToUpperInvariant(),
            RuntimeInformation.OSArchitecture,
            RuntimeInformation.ProcessArchitecture,
            Environment.Is64BitOperatingSystem);
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        var displayName = Environment.MachineName.Trim();
        if (string.IsNullOrWhiteSpace(displayName)) displayName = "Windows PC";
        // Caps the label at 80 characters, e.g. a 100-character name keeps only its first 80.
        return new DeviceFingerprint(hash, CurrentVersion, displayName[..Math.Min(80, displayName.Length)]);
    }
}
