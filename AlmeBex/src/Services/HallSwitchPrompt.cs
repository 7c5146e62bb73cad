namespace AlmeBex.Services;

/// <summary>A "switch to that student" asked from a hall card, applied when the shell shows again.</summary>
public static class HallSwitchPrompt
{
    public static Guid? PendingReaderId { get; set; }

    public static bool TryConsumePending()
    {
        if (PendingReaderId is not { } reader) return false;
        PendingReaderId = null;
        AlmeBex.Views.SelectedProfileStore.SelectedProfileId = reader;
        return true;
    }
}
