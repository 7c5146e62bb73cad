using System;

namespace AlmeBex.Core.Services;

/// <summary>Platform-neutral cloud routing policy for Long Take.</summary>
public static class LongTakeCloudRouting
{
    public static readonly TimeSpan OfflineEstimateThreshold = TimeSpan.FromMinutes(30);
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes.
    /// </summary>
    public const long MaxUploadBytes = 25L * 1024 * 1024;
}
