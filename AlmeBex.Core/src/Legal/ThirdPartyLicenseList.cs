using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AlmeBex.Core.Legal;

/// <summary>
/// Holds the entries of the embedded third-party licence manifest.
/// An unavailable list carries no entries so the dependent surfaces render a safe empty state.
/// </summary>
public sealed class ThirdPartyLicenseList
{
    /// <summary>Logical resource name of the embedded third-party licence manifest.</summary>
    public const string ResourceName = "Velbelor.ThirdPartyLicenses.json";

    private readonly IReadOnlyList<ThirdPartyLicenseEntry> _entries;
    /// <summary>
    /// Kept apart from the entries so a manifest that was read but lists nothing can be told apart
    /// from one that could not be read.
    /// </summary>
    private readonly bool _isAvailable;

    /// <summary>
    /// Private, so every instance is built inside this class; Unavailable pairs an empty array with
    /// a false flag.
    /// </summary>
    private ThirdPartyLicenseList(IReadOnlyList<ThirdPartyLicenseEntry> entries, bool isAvailable)
    {
        _entries = entries;
        _isAvailable = isAvailable;
    }

    /// <summary>The licence entries; empty when the manifest is unavailable.</summary>
    public IReadOnlyList<ThirdPartyLicenseEntry> Entries => _entries;

    /// <summary>Whether the manifest was successfully read.</summary>
    public bool IsAvailable => _isAvailable;

    /// <summary>The empty value handed out when the manifest cannot be read.</summary>
    public static ThirdPartyLicenseList Unavailable { get; } =
        new ThirdPartyLicenseList(Array.Empty<ThirdPartyLicenseEntry>(), isAvailable: false);
}
