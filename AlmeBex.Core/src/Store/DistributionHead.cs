namespace AlmeBex.Core.Store;

/// <summary>Which download of the app is running; each offers trials and purchases its own way.</summary>
public enum DistributionHead
{
    /// <summary>The direct download (website handoff for plans).</summary>
    Zenkit,
}
