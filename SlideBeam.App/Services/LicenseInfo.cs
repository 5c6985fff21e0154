/*
 * Carries a license check result in init-only properties: validity, key, company, optional label
 * and expiry text, and an error message.
 */
using System.Security.Cryptography;
using SlideBeam.Core.Branding;

namespace SlideBeam.App.Services;

public sealed class LicenseInfo
{
    public bool Valid { get; init; }
    public string Key { get; init; } = "";
    public string Company { get; init; } = "";
    public string? Label { get; init; }
    public string? Expires { get; init; }
    public string Error { get; init; } = "";
}
