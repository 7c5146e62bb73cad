/*
 * Names the Share staging folder and a one-day retention span.
 */
using System;

namespace AlmeBex.Core.Sharing;

public static class ShareStaging
{
    public const string FolderName = "Share";

    public static readonly TimeSpan Retention = TimeSpan.FromDays(1);
}
