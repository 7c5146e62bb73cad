using System.Collections.Generic;

namespace AlmeBex.Core.Navigation;

/// <summary>A parsed almebex:// deep link: the target plus its query parameters.</summary>
public sealed record DeepLink(
    DeepLinkTarget Target,
    IReadOnlyDictionary<string, string> Parameters);
