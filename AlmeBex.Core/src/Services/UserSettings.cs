/*
 * Holds a fixed table of interface texts, and T returns the text for a key, or the key itself when
 * the table lacks it.
 */
namespace AlmeBex.Core.Services;

/// <summary>The user's interface texts, looked up by key.</summary>
public sealed class UserSettings
{
    /// <summary>
    /// With the ordinal comparer, keys match only exactly, case included. Placeholders such as {0}
    /// and {day} stay in the text for callers to fill, since T does no formatting.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["Copy/Label"] = "Copy",
        ["Copy/Accessibility"] = "Copy",
        ["Copy/Accessibility/HelpText"] = "Copies this text to the clipboard",
        ["Common/Copied"] = "Copied",
        ["TextBox_ClearTextName"] = "Clear text",
        ["A11y/DateField"] = "Date {day}",
        ["spelling.photo_instruction"] = "Take a photo of the written sheet (up to 3 photos).",
        ["spelling.audio_seconds"] = "{0} seconds a word",
        ["spelling.speed_slow"] = "Slow",
        ["spelling.time_time"] = "{0} time",
        ["spelling.time_times"] = "{0} times",
        ["spelling.click_when_written"] = "then tap Next",
        ["spelling.write_instruction"] = "Write each word {0}, {1}.",
    };

    /// <summary>The text for <paramref name="key"/>; an unknown key comes back as itself.</summary>
    public static string T(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}
