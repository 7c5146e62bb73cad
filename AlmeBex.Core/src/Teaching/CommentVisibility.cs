/*
 * Holds who may read a reader comment and the audience presets offered when writing one. A
 * GuardianLens author gets four teacher options, and every other kind, null included, gets five
 * family options. Each option pairs a key string with a CommentAudience of three flags. Label
 * turns the key's last segment into display words. The eight Seen keys have suffixes that follow
 * the combinations of those three flags.
 */
namespace AlmeBex.Core.Teaching;

/// <summary>
/// Kind decides how Id is read, and only a Page kind exposes Id through Chapter.
/// </summary>
public readonly record struct CommentAnchor(
    CommentAnchorKind Kind,
    Guid Id)
{
    /// <summary>The page a page-anchored comment is about; null for one about a whole session or book.</summary>
    public Guid? Chapter => Kind == CommentAnchorKind.Page ? Id : null;
}

public readonly record struct CommentAudience(
    bool Reader,
    bool Parents,
    bool Teachers)
{
    /// <summary>
    /// default leaves all three flags false, so nobody but the author is in the audience.
    /// </summary>
    public static CommentAudience AuthorOnly { get; } = default;
}

public sealed record CommentVisibilityOption(
    string LabelKey,
    CommentAudience Audience)
{
    /// <summary>The key as words: "ReaderComments_Audience_ReaderAndMe" reads "Reader and me".</summary>
    public string Label
    {
        get
        {
            // Keeps the text after the last '_': "ReaderComments_Audience_ParentsOnly" gives
            // "ParentsOnly". With no underscore, LastIndexOf returns -1, the slice starts at 0,
            // and the whole key is used.
            var name = LabelKey[(LabelKey.LastIndexOf('_') + 1)..];
            // Inserts a space at each lower-to-upper boundary and then lower-cases, so
            // "ParentsOnly" becomes "parents only". Runs of capitals or digits get no space.
            var words = System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
            // Capitalizes only the first letter ("Parents only"). A key ending in '_' leaves an
            // empty segment, which is returned as is rather than indexing words[0].
            return words.Length == 0 ? words : char.ToUpperInvariant(words[0]) + words[1..];
        }
    }
}

public static class CommentVisibility
{
    /// <summary>Only an account whose kind is known (signed in and resolved) may comment.</summary>
    public static bool CanComment(CloudBackend.Models.CommentAuthorKind? kind) => kind is not null;

    /// <summary>The audience choices: a classroom (guardian-lens) author picks among the teacher
    /// presets, everyone else among the family ones.</summary>
    public static IReadOnlyList<CommentVisibilityOption> Presets(CloudBackend.Models.CommentAuthorKind? kind) =>
        kind == CloudBackend.Models.CommentAuthorKind.GuardianLens ? s_teacherOptions : s_familyOptions;

    public const string TeacherOnlyKey = "ReaderComments_Audience_OnlyMe";
    public const string TeacherReaderKey = "ReaderComments_Audience_ReaderAndMe";
    public const string TeacherParentsKey = "ReaderComments_Audience_ParentsAndMe";
    public const string TeacherEveryoneKey = "ReaderComments_Audience_ReaderParentsAndMe";
    /// <summary>
    /// Same string as TeacherOnlyKey, so both lists show the same label for author-only.
    /// </summary>
    public const string FamilyOnlyMeKey = "ReaderComments_Audience_OnlyMe";
    public const string FamilyParentsKey = "ReaderComments_Audience_ParentsOnly";
    public const string FamilyReaderKey = "ReaderComments_Audience_ReaderAndParents";
    public const string FamilyTeachersKey = "ReaderComments_Audience_TeachersAndParents";
    public const string FamilyEveryoneKey = "ReaderComments_Audience_ReaderTeachersAndParents";
    public const string SeenAuthorOnlyKey = "ReaderComments_Seen_AuthorOnly";
    public const string SeenReaderKey = "ReaderComments_Seen_Reader";
    public const string SeenParentsKey = "ReaderComments_Seen_Parents";
    public const string SeenReaderParentsKey = "ReaderComments_Seen_ReaderParents";
    public const string SeenTeachersKey = "ReaderComments_Seen_Teachers";
    public const string SeenReaderTeachersKey = "ReaderComments_Seen_ReaderTeachers";
    public const string SeenParentsTeachersKey = "ReaderComments_Seen_ParentsTeachers";
    public const string SeenAllKey = "ReaderComments_Seen_All";

    /// <summary>
    /// Every teacher preset leaves Teachers false.
    /// </summary>
    private static readonly IReadOnlyList<CommentVisibilityOption> s_teacherOptions =
    [
        new(TeacherOnlyKey, CommentAudience.AuthorOnly),
        new(TeacherReaderKey, new CommentAudience(Reader: true, Parents: false, Teachers: false)),
        new(TeacherParentsKey, new CommentAudience(Reader: false, Parents: true, Teachers: false)),
        new(TeacherEveryoneKey, new CommentAudience(Reader: true, Parents: true, Teachers: false))
    ];

    /// <summary>
    /// Every family preset except the author-only one includes Parents; Reader and Teachers widen
    /// the audience from there.
    /// </summary>
    private static readonly IReadOnlyList<CommentVisibilityOption> s_familyOptions =
    [
        new(FamilyOnlyMeKey, CommentAudience.AuthorOnly),
        new(FamilyParentsKey, new CommentAudience(Reader: false, Parents: true, Teachers: false)),
        new(FamilyReaderKey, new CommentAudience(Reader: true, Parents: true, Teachers: false)),
        new(FamilyTeachersKey, new CommentAudience(Reader: false, Parents: true, Teachers: true)),
        new(FamilyEveryoneKey, new CommentAudience(Reader: true, Parents: true, Teachers: true))
    ];
}

public readonly record struct ReaderChoice(
    Guid Id,
    string DisplayName,
    bool IsGranted,
    bool IsReader,
    string? Caption = null);

public sealed record LessonOption(
    int? SectionIndex,
    string Label);
