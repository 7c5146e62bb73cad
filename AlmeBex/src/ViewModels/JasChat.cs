using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml.Media.Imaging;

namespace AlmeBex.ViewModels;

public enum JasAttachmentState
{
    Pending,
    Uploading,
    Uploaded,
    Failed,
}

/// <summary>Where reading a reply aloud stands.</summary>
public enum SpokenAnswerState
{
    Idle,
    Generating,
    Playing,
}

/// <summary>A file picked for an Ask Jas turn.</summary>
public sealed partial class JasAttachment : ObservableObject
{
    public JasAttachment(string filePath, long size)
    {
        FilePath = filePath;
        Size = size;
        _thumbnail = new(() => Path.GetExtension(filePath).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp"
            ? new BitmapImage(new Uri(filePath))
            : null);
    }

    private readonly Lazy<BitmapImage?> _thumbnail;

    public string FilePath { get; }

    public string FileName => Path.GetFileName(FilePath);

    public long Size { get; }

    /// <summary>A picture attachment's picture, made once when first shown; other files have none.</summary>
    public BitmapImage? Thumbnail => _thumbnail.Value;

    [ObservableProperty] private JasAttachmentState state;

    /// <summary>Why the last upload failed, as the pending chip shows it.</summary>
    [ObservableProperty] private string? lastError;
}

/// <summary>One message in the Ask Jas chat.</summary>
public sealed partial class JasChatBubble : ObservableObject
{
    private JasChatBubble(string role, string text)
    {
        Role = role;
        Text = text;
    }

    public static JasChatBubble FromUser(string text, IEnumerable<JasAttachment>? attachments = null)
    {
        var bubble = new JasChatBubble("user", text);
        foreach (var attachment in attachments ?? []) bubble.AttachmentHistory.Add(attachment);
        return bubble;
    }

    public static JasChatBubble FromAssistant(string text) => new("assistant", text);

    /// <summary>"user" or "assistant".</summary>
    public string Role { get; }

    public string Text { get; }

    public bool IsUser => Role == "user";

    /// <summary>The files sent with this turn.</summary>
    public ObservableCollection<JasAttachment> AttachmentHistory { get; } = new();

    /// <summary>True once the turn was taken back into the input box.</summary>
    [ObservableProperty] private bool isWithdrawn;

    [ObservableProperty] private SpokenAnswerState spokenState;

    /// <summary>The key of the reply's speech request while it is being made.</summary>
    [ObservableProperty] private string? audioPath;

    public void MarkWithdrawn() => IsWithdrawn = true;
}

/// <summary>One past conversation in the history list.</summary>
public sealed partial class JasConversationItem : ObservableObject
{
    public JasConversationItem(string conversationId, string title, DateTimeOffset? lastMessageAt, string preview)
    {
        ConversationId = conversationId;
        Title = title;
        LastMessageAt = lastMessageAt;
        Preview = preview;
    }

    public string ConversationId { get; }

    [ObservableProperty] private string title;

    public DateTimeOffset? LastMessageAt { get; }

    public string Preview { get; }

    [ObservableProperty] private bool isActive;
}
