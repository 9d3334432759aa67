/*
 * Defines the update request and offer messages and the checks applied to an offered installer:
 * version syntax and comparison, installer file name, SHA-256 hex string and size limit.
 * ValidPackage combines the checks on an offer, and IsNewer compares two version strings.
 */
using System;
using System.Linq;

namespace ObveLia.Updates;

public sealed class ZalnorioUpdateRequest
{
    public string LicenseKey { get; set; } = "";
    public string Hwid { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed class ZalnorioUpdateOffer
{
    public bool UpdateAvailable { get; set; }
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long SizeBytes { get; set; }
    public string Notes { get; set; } = "";
}

public static class ZalnorioUpdateProtocol
{
    /// <summary>
    /// Sets a 1 GiB (1,073,741,824 bytes) upper bound on the offered installer.
    /// </summary>
    public const long MaxSetupBytes = 1024L * 1024 * 1024;

    public static bool TryVersion(string? text, out Version value)
    {
        value = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(text) || text.Length > 48) return false;
        string[] parts = text.Split('.');
        if (parts.Length is < 3 or > 4) return false;
        foreach (string part in parts)
        {
            if (part.Length == 0) return false;
            foreach (char ch in part) if (ch is < '0' or > '9') return false;
        }
        if (!Version.TryParse(text, out Version? parsed)) return false;
        value = new Version(parsed.Major, parsed.Minor, parsed.Build, Math.Max(0, parsed.Revision));
        return true;
    }

    /// <summary>
    /// Returns false when either string fails to parse. The comparison is numeric, so 1.10.0 is
    /// newer than 1.9.5.
    /// </summary>
    public static bool IsNewer(string? candidate, string? installed) =>
        TryVersion(candidate, out Version availableValue)
        && TryVersion(installed, out Version installedValue)
        && availableValue > installedValue;

    /// <summary>
    /// Requires up to 160 characters of ASCII letters, digits, underscore, hyphen and dot, not
    /// starting with a dot and ending in .exe or .msi in any case, so no path separators, colons or
    /// spaces can appear.
    /// </summary>
    public static bool SafeSetupName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 160 || name[0] == '.') return false;
        foreach (char ch in name)
            if (!((ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9')
                  || ch is '_' or '-' or '.')) return false;
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case, which is the length of a SHA-256 digest.
    /// </summary>
    public static bool ValidHash(string? hash) =>
        hash is not null && hash.Length == 64 && hash.All(ch =>
            ch is >= '0' and <= '9' || ch is >= 'A' and <= 'F' || ch is >= 'a' and <= 'f');

    /// <summary>
    /// UpdateAvailable and Notes are not checked.
    /// </summary>
    public static bool ValidPackage(ZalnorioUpdateOffer offer) =>
        TryVersion(offer.Version, out _) && SafeSetupName(offer.FileName)
        && ValidHash(offer.Sha256) && offer.SizeBytes > 0 && offer.SizeBytes <= MaxSetupBytes;
}
