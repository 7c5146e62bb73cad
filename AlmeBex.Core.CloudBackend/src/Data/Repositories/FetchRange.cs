namespace AlmeBex.Core.CloudBackend.Data.Repositories;

/// <summary>
/// Inclusive fetch range derived from <see cref="Offset" /> and <see cref="Take" />.
/// </summary>
public readonly record struct FetchRange(int Offset, int Take)
{
	/// <summary>Inclusive lower bound — equal to <see cref="Offset" />.</summary>
	public int From => Offset;

	/// <summary>Inclusive upper bound — <c>Offset + Take - 1</c>.</summary>
	public int To => Offset + Take - 1;
}
