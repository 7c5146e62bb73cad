namespace AlmeBex.Core.Voice;

/// <summary>Speaks the dialog's lines.</summary>
public interface IDialogSpeaker
{
    bool IsAvailable { get; }

    void Stop();
}
