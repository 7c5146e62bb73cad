namespace AlmeBex.Core.Legal;

/// <summary>One third-party project's legal entry, sourced from the licence manifest.</summary>
public sealed record ThirdPartyLicenseEntry(
    string Name,
    string Version,
    string License,
    string LicenseUrl,
    string Copyright,
    string Authors,
    string ProjectUrl,
    string Notice,
    string LicenseText,
    string NoticeText,
    bool ProvidedByDevice = false);
