namespace AlmeBex.Services;

/// <summary>The permissions listening can need.</summary>
[Flags]
public enum ListenPermissions
{
    None = 0,
    Microphone = 1,
    /// <summary>The platform's speech recognition.</summary>
    Speech = 2,
}

public enum ListenPermissionOutcome
{
    Granted,
    Denied,
}

/// <summary>A platform permission's state.</summary>
public enum ListenPermissionStatus
{
    NotDetermined,
    Granted,
    Denied,
}

/// <summary>Checks the microphone (and speech) permissions before a listen starts.</summary>
public interface IListenPermissionGate
{
    /// <summary>True when the microphone is already granted, so listening needs no prompt.</summary>
    bool IsConfirmed { get; }

    Task<ListenPermissionOutcome> EnsureListenPermissionsAsync(ListenPermissions needed, CancellationToken ct = default);

    /// <summary>The microphone check made before a listen session is acquired.</summary>
    Task<ListenPermissionOutcome> TryPermitListenAsync(CancellationToken ct = default);
}

/// <summary>The platform's own permission states.</summary>
public interface IListenPermissionPlatform
{
    ListenPermissionStatus MicrophoneStatus { get; }
    ListenPermissionStatus SpeechStatus { get; }
}
