/*
 * Generic cache holding one snapshot of a reference type, with a load count and a lock object.
 */
namespace AlmeBex.Core.Voice;

public sealed class VoiceListCache<TSnapshot>
    where TSnapshot : class
{
    private readonly object @lock = new();
    private TSnapshot? snapshot;
    private int loads;

    public int Loads { get; private set; }

    public bool IsLoaded { get; }
}
