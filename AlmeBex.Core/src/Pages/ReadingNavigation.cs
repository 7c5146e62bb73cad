using System.Reflection;

namespace AlmeBex.Core.Pages;

/// <summary>Opens the reading screen on a book.</summary>
public sealed record ReadingNavigation(Guid BookId);

/// <summary>Opens the reading screen with an action that a handler, built from <see cref="RuntimeCtor"/>, runs against its view model.</summary>
public sealed record OpenReadingNavigation(ConstructorInfo RuntimeCtor, object Action);
