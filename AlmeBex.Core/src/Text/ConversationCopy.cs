namespace AlmeBex.Core.Text;

/// <summary>
/// Copying a conversation as text.
/// </summary>
public static class ConversationCopy
{
}
