using System;

namespace AlmeBex.ViewModels;

/// <summary>
/// The closing of a teaching session, as the parent report needs it. The reader name
/// and book title are captured here and threaded through rather than re-queried.
/// </summary>
public sealed record ListeningSessionReportRequest(
    Guid SessionId,
    Guid ReaderId,
    string ReaderName,
    string BookTitle);
