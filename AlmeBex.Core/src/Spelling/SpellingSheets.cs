namespace AlmeBex.Core.Spelling;

/// <summary>
/// Pure recognition and discovery for the user-editable dictation sheets in the spelling folder.
/// Every file name behavior lives here so the coordinator and its tests share one truth.
/// </summary>
public static class SpellingSheets
{
}
