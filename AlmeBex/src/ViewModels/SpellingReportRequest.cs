/*
 * Holds the IDs for a spelling report request; book and session IDs default to null when omitted.
 */
using System;

namespace AlmeBex.ViewModels;

public sealed record SpellingReportRequest(
    Guid ReaderId,
    Guid? BookId = null,
    Guid? SessionId = null);
