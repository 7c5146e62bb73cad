namespace AlmeBex.Core.CloudBackend.Models;

/// <summary>Review state of a book or page edit request.</summary>
public enum EditRequestStatus
{
    Pending,
    Approved,
    Rejected,
}

/// <summary>State of a reader access grant (<c>reader_access_grants.status</c>).</summary>
public enum ReaderAccessGrantStatus
{
    Pending,
    Active,
    Revoked,
    Denied,
    Withdrawn,
}

/// <summary>Which side asked for a reader access grant.</summary>
public enum ReaderAccessGrantInitiator
{
    Family,
    Teacher,
}

/// <summary>How a reading session was recorded.</summary>
public enum SessionMode
{
    ReadAloud,
    PostHoc,
}

/// <summary>State of a reading session.</summary>
public enum SessionStatus
{
    InProgress,
    Completed,
}

/// <summary>Who wrote a reader comment.</summary>
public enum CommentAuthorKind
{
    Learner,
    GuardianLens,
}

/// <summary>Platform a push token belongs to (<c>device_tokens.platform</c>).</summary>
public enum DevicePlatform
{
    Unknown,
    Ios,
    Android,
}

/// <summary>What one spelling submission holds.</summary>
public enum SpellingSubmissionKind
{
    Handwriting,
    Typed,
}

/// <summary>How firmly a spelling mark was read.</summary>
public enum SpellingConfidence
{
    Confident,
    EstimatedFromOcr,
}

/// <summary>The child's answer to one pre-writing criterion.</summary>
public enum CompositionCriterionState
{
    Yes,
    No,
    NotSure,
}

/// <summary>What kind of issue a composition finding names.</summary>
public enum CompositionFindingCategory
{
    WrongCharacter,
    Grammar,
    Description,
}

/// <summary>How firm a composition finding's match is.</summary>
public enum CompositionFindingConfidence
{
    Low,
    High,
}

/// <summary>How surely a school spelling word was read from the photo.</summary>
public enum SchoolSpellingConfidence
{
    Low,
    Medium,
    High,
}

/// <summary>Where a school spelling result's entries came from.</summary>
public enum SchoolSpellingEntrySource
{
    Manual,
    Edited,
    Ocr,
}

/// <summary>Marks a model property the server fills and the client never writes.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ServerOnlyPropertyAttribute : Attribute;
