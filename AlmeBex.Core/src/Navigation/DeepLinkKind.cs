namespace AlmeBex.Core.Navigation;

/// <summary>The app screens a push link can name; <see cref="NotRecognized"/> for a link the app routes no other way.</summary>
public enum DeepLinkKind
{
    NotRecognized,
    Settings,
    Progress,
    Stickers,
    Book,
}
