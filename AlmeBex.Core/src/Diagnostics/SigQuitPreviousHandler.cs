namespace AlmeBex.Core.Diagnostics;

/// <summary>The SIGQUIT handler that was in place before the forwarder.</summary>
public sealed record SigQuitPreviousHandler(nint Address, bool WasDefault, bool WasIgnored);
