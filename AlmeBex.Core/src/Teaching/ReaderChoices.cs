namespace AlmeBex.Core.Teaching;

/// <summary>
/// The composer's reader dropdown, as pure data.
/// </summary>
public static class ReaderChoices
{
}
