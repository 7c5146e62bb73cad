namespace AlmeBex.Core.Telemetry;

/// <summary>Why a trial or paywall route was offered.</summary>
public static class TrialReasons
{
    public const string WantToShare = "wants_to_share";
    public const string WantToCast = "wants_to_cast";
    public const string ReadMoreIntoSystem = "read_more_into_system";
    public const string WaitingForAuthority = "waiting_for_authority";
}
