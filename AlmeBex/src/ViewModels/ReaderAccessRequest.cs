/*
 * Carries a reader's id and name together as one immutable request.
 */
using System;

namespace AlmeBex.ViewModels;

public sealed record ReaderAccessRequest(Guid ReaderId, string ReaderName);
