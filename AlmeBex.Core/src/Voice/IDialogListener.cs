namespace AlmeBex.Core.Voice;

/// <summary>Opens one listening session per spoken turn.</summary>
public interface IDialogListener
{
    Task<IDialogListenSession> AcquireListenSessionAsync(CancellationToken ct = default);
}
