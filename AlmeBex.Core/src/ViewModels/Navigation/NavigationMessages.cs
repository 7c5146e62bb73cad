namespace AlmeBex.Core.ViewModels.Navigation;

/// <summary>A page to open by its route name: "Library" opens the LibraryPage.</summary>
public sealed record NavigationRequest(string Route, object? Parameter = null);

/// <summary>A hosted page asks the shell to open another page.</summary>
public sealed record PageNavigationRequestedMessage(NavigationRequest Request);

/// <summary>A hosted page has been shown.</summary>
public sealed record PageNavigatedMessage(Type Page);

/// <summary>Open a book for reading; <paramref name="ContinuePosition"/> resumes where the reader stopped.</summary>
public sealed record OpenBookMessage(Guid BookId, bool ContinuePosition = false);
