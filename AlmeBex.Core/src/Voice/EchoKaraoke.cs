namespace AlmeBex.Core.Voice;

/// <summary>
/// The karaoke styling used while speech is echoed back.
/// </summary>
public static class EchoKaraoke
{
    public const int CharByChar = 1;

    /// <summary>
    /// The style to show, and the one that was in use before the echo.
    /// </summary>
    public readonly record struct Result(int StyleIndex, int? StyleBeforeEcho);
}
