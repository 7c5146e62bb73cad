using AlmeBex.Core.CloudBackend.Models;

namespace AlmeBex.ViewModels;

public sealed class OralSessionVm(OralSession session)
{
    public OralSession Session { get; } = session;

    /// <summary>
    /// Reads Session's instructions on each access rather than storing its own copy.
    /// </summary>
    public string Label => Session.Instructions;
}
