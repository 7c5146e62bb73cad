using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

public sealed class OralSessionVm(OralSession session)
{
    public OralSession Session { get; } = session;

    /// <summary>
    /// Reads the session's book or video title on each access rather than storing its own copy.
    /// </summary>
    public string Label => Session.BookTitleSnapshot ?? Session.VideoTitleSnapshot ?? Session.StartedAt.ToString("d");
}
