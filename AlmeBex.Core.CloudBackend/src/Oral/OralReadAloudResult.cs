using System;
using AlmeBex.Core.Services;

namespace AlmeBex.Core.CloudBackend.Oral
{
    /// <summary>
    /// What <see cref="OralReadAloudSaver"/> returns: the saved session's id and the read's score.
    /// </summary>
    public sealed record OralReadAloudResult(Guid SessionId, ReadingScoreSummary Score);
}
