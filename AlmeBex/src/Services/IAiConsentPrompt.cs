using Microsoft.UI.Xaml;
using AlmeBex.Core.Ai;

namespace AlmeBex.Services;

/// <summary>The on-device AI consent dialogs, one at a time.</summary>
public interface IAiConsentPrompt
{
    /// <summary>Explains the purpose and asks for consent when it is needed; true to proceed.</summary>
    Task<bool> EnsureConsentAsync(AiPurpose purpose, XamlRoot? xamlRoot, CancellationToken ct = default);

    /// <summary>Proceeds at once when consent is settled, else asks as <see cref="EnsureConsentAsync"/>.</summary>
    Task<bool> ProceedIfReadyAsync(AiPurpose purpose, XamlRoot? xamlRoot, CancellationToken ct = default);

    /// <summary>The explicit Settings offer to enable on-device AI; true when it was enabled.</summary>
    Task<bool> OfferEnableAsync(XamlRoot? xamlRoot, CancellationToken ct = default);
}

internal enum AiExplainDialogResult
{
    Enable,
    OpenSettings,
    NotNow,
}

internal enum AiOfferDialogResult
{
    EnableBoth,
    NotNow,
}
