namespace AlmeBex.ViewModels;

/// <summary>One word list (or spelling set) in a report picker.</summary>
public sealed record ListOption(Guid BookId, string Title)
{
    public override string ToString() => Title;
}
