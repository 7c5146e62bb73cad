using System.Collections.Generic;

namespace AlmeBex.Core.Navigation;

/// <summary>A parsed almebex:// deep link: the target plus its query parameters.</summary>
public sealed record DeepLink(
    DeepLinkTarget Target,
    IReadOnlyDictionary<string, string> Parameters)
{
    /// <summary>The screen kind the link names: a book link (almebex://book/...) is a
    /// <see cref="DeepLinkKind.Book"/>; the other targets have no kind.</summary>
    public DeepLinkKind Kind => Target == DeepLinkTarget.AssignmentOverview ? DeepLinkKind.Book : DeepLinkKind.NotRecognized;

    /// <summary>The id the link carries in its "id" parameter; null when it has none.</summary>
    public string? Id => Parameters.GetValueOrDefault("id");
}
