namespace AlmeBex.Controls;

/// <summary>An item of a wrapping layout that can force a line break.</summary>
public interface IWrapLineBreak
{
    bool IsWrapLineBreak { get; }
}
